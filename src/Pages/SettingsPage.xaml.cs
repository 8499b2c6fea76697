/*
 * Binds the page's controls to a SettingsService. The constructor fills the speed list and copies
 * each stored value into its control. After that, the change handlers write user edits straight
 * back to the service. The _loading flag stays true until the constructor ends, so handlers raised
 * by that first assignment do not write values back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SmartTube.Windows.Services;

namespace SmartTube.Windows.Pages;

/// <summary>
/// Settings page with playback and startup preferences.
/// </summary>
public partial class SettingsPage : Page
{
    private readonly SettingsService _settings;
    /// <summary>
    /// Cleared only as the constructor's last step, so any handler raised while controls are being
    /// filled leaves the settings untouched.
    /// </summary>
    private bool _loading = true;

    public SettingsPage(SettingsService settings)
    {
        InitializeComponent();
        _settings = settings;

        // Populate speed options
        var speeds = new[] { 0.25, 0.50, 0.75, 1.00, 1.25, 1.50, 1.75, 2.00 };
        foreach (var speed in speeds)
        {
            DefaultSpeedComboBox.Items.Add(new ComboBoxItem
            {
                Content = $"{speed:0.##}×",
                Tag = speed
            });
        }

        // Load current values
        DefaultVolumeSlider.Value = _settings.DefaultVolume;
        VolumeValueText.Text = $"{_settings.DefaultVolume}%";

        // Matches with a small tolerance instead of exact equality. A stored speed not in the
        // list, such as 1.1, finds no item and leaves the selection null.
        DefaultSpeedComboBox.SelectedItem = DefaultSpeedComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(x => x.Tag is double d && Math.Abs(d - _settings.DefaultPlaybackSpeed) < 0.001);

        AutoAdvanceCheckBox.IsChecked = _settings.AutoAdvance;
        ResumePlaybackCheckBox.IsChecked = _settings.ResumePlayback;

        // Compares tags ignoring case; a value with no matching item leaves nothing selected.
        StartupPageComboBox.SelectedItem = StartupPageComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag as string, _settings.StartupPage, StringComparison.OrdinalIgnoreCase));

        _loading = false;
    }

    private void DefaultVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Rounds to a whole percent, so 72.6 becomes 73.
        var vol = (int)Math.Round(e.NewValue);
        // The slider can raise this event during InitializeComponent, before VolumeValueText has
        // been assigned.
        if (VolumeValueText != null)
            VolumeValueText.Text = $"{vol}%";
        if (!_loading)
            _settings.DefaultVolume = vol;
    }

    private void DefaultSpeedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;

        if (DefaultSpeedComboBox.SelectedItem is ComboBoxItem item && item.Tag is double speed)
            _settings.DefaultPlaybackSpeed = speed;
    }

    private void AutoAdvance_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        // Comparing with true treats a null (indeterminate) IsChecked as false.
        _settings.AutoAdvance = AutoAdvanceCheckBox.IsChecked == true;
    }

    private void ResumePlayback_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        _settings.ResumePlayback = ResumePlaybackCheckBox.IsChecked == true;
    }

    private void StartupPageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
            return;

        if (StartupPageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string page)
            _settings.StartupPage = page;
    }
}
