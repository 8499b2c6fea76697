using SmartTube.Windows.Controls;
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SmartTube.Windows.Pages;

/// <summary>Subscribed channels with groups, pins and new-upload counts, and a channel's uploads.</summary>
public partial class SubscriptionsPage : Page
{
    /// <summary>The filter entry for every channel; SettingsService never stores it as a group.</summary>
    private const string AllGroups = "All";
    private readonly YouTubeAccountService _accountService;
    private readonly SettingsService _settings;
    private readonly Action<Video, IReadOnlyList<Video>> _openVideo;
    /// <summary>Guards against a repeat Loaded, such as coming back from a video.</summary>
    private bool _loaded;
    /// <summary>
    /// Set while the code itself fills the lists and combo boxes, so their selection handlers do
    /// nothing.
    /// </summary>
    private bool _updating;
    private List<YouTubeChannel> _channels = [];
    private YouTubeChannel? _channel;

    public SubscriptionsPage(YouTubeAccountService accountService, SettingsService settings, Action<Video, IReadOnlyList<Video>> openVideo)
    {
        InitializeComponent();
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _openVideo = openVideo ?? throw new ArgumentNullException(nameof(openVideo));
        Loaded += SubscriptionsPage_Loaded;
    }

    private async void SubscriptionsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        await LoadChannelsAsync();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        StatusText.Text = "Finish signing in in your browser...";
        try
        {
            await _accountService.SignInAsync().ConfigureAwait(true);
            await LoadChannelsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to sign in.";
            MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async Task LoadChannelsAsync()
    {
        var signedIn = _accountService.IsSignedIn;
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        if (!signedIn)
        {
            StatusText.Text = string.Empty;
            return;
        }

        StatusText.Text = "Loading subscriptions...";
        try
        {
            var channels = await _accountService.GetSubscriptionsAsync().ConfigureAwait(true);
            _channels = channels.Select(c => c with { IsPinned = _settings.IsSubscriptionChannelPinned(c.Id) }).ToList();
            StatusText.Text = $"{_channels.Count} subscriptions";
            ContentGrid.Visibility = Visibility.Visible;
            RefreshGroups(AllGroups);
            // The last channel opened is selected again while it is still subscribed.
            ShowChannels(_settings.LastSubscriptionChannelId);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to load subscriptions.";
            MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Fills both group boxes with "All" and the stored groups, and chooses the filter.</summary>
    private void RefreshGroups(string filter)
    {
        var groups = new[] { AllGroups }.Concat(_settings.SubscriptionGroups).ToList();
        _updating = true;
        GroupFilterComboBox.ItemsSource = groups;
        GroupFilterComboBox.SelectedItem = groups.FirstOrDefault(g => g.Equals(filter, StringComparison.OrdinalIgnoreCase)) ?? AllGroups;
        ChannelGroupComboBox.ItemsSource = groups;
        _updating = false;
        DeleteGroupButton.IsEnabled = !AllGroups.Equals(GroupFilterComboBox.SelectedItem);
    }

    /// <summary>
    /// Lists the channels of the chosen group, pinned first and then by title, and selects the one
    /// with selectId, else the first.
    /// </summary>
    private void ShowChannels(string? selectId)
    {
        var group = GroupFilterComboBox.SelectedItem as string ?? AllGroups;
        var shown = _channels
            .Where(c => group == AllGroups || _settings.GetSubscriptionChannelGroup(c.Id).Equals(group, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.IsPinned)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _updating = true;
        ChannelsList.ItemsSource = shown;
        ChannelsList.SelectedItem = shown.FirstOrDefault(c => c.Id == selectId) ?? shown.FirstOrDefault();
        _updating = false;
        _ = SelectChannelAsync(ChannelsList.SelectedItem as YouTubeChannel);
    }

    /// <summary>
    /// Records are replaced, not changed, and equality compares every value, so the new record is
    /// found again by Id.
    /// </summary>
    private void UpdateChannel(string channelId, Func<YouTubeChannel, YouTubeChannel> change)
    {
        var index = _channels.FindIndex(c => c.Id == channelId);
        if (index < 0)
        {
            return;
        }

        _channels[index] = change(_channels[index]);
        ShowChannels(_channel?.Id);
    }

    private void ChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating)
        {
            _ = SelectChannelAsync(ChannelsList.SelectedItem as YouTubeChannel);
        }
    }

    /// <summary>
    /// Shows the channel's actions; its uploads are loaded only when another channel was selected
    /// before, not when the same channel comes back as a new record.
    /// </summary>
    private async Task SelectChannelAsync(YouTubeChannel? channel)
    {
        var sameChannel = channel != null && channel.Id == _channel?.Id;
        _channel = channel;
        ChannelActions.Visibility = channel == null ? Visibility.Collapsed : Visibility.Visible;
        if (channel == null)
        {
            VideosPanel.Children.Clear();
            ChannelStatusText.Text = string.Empty;
            return;
        }

        ChannelTitleText.Text = channel.Title;
        PinButton.Content = channel.IsPinned ? "Unpin" : "Pin";
        var channelGroup = _settings.GetSubscriptionChannelGroup(channel.Id);
        _updating = true;
        ChannelGroupComboBox.SelectedItem = ChannelGroupComboBox.Items.OfType<string>()
            .FirstOrDefault(g => g.Equals(channelGroup, StringComparison.OrdinalIgnoreCase)) ?? AllGroups;
        _updating = false;
        if (!sameChannel)
        {
            await LoadChannelVideosAsync(channel);
        }
    }

    private async Task LoadChannelVideosAsync(YouTubeChannel channel)
    {
        _settings.LastSubscriptionChannelId = channel.Id;
        VideosPanel.Children.Clear();
        ChannelStatusText.Text = "Loading uploads...";
        try
        {
            var videos = (await _accountService.GetChannelVideosAsync(channel, 24).ConfigureAwait(true)).ToList();
            // Another channel chosen while this one loaded keeps its own uploads.
            if (_channel?.Id != channel.Id)
            {
                return;
            }

            foreach (var video in videos)
            {
                var card = new VideoCard();
                card.SetVideo(video);
                card.SetNewBadge(!_settings.IsSubscriptionVideoSeen(video.Id));
                card.VideoSelected += (_, selected) =>
                {
                    // Marked and counted before opening, so the page is up to date on coming back.
                    _settings.MarkSubscriptionVideoSeen(selected.Id);
                    card.SetNewBadge(false);
                    UpdateChannel(channel.Id, c => c with { NewCount = CountUnseen(videos) });
                    _openVideo(selected, videos);
                };
                VideosPanel.Children.Add(card);
            }

            ChannelStatusText.Text = videos.Count == 0 ? "No uploads yet." : $"{videos.Count} latest uploads";
            UpdateChannel(channel.Id, c => c with { NewCount = CountUnseen(videos) });
        }
        catch (Exception ex)
        {
            ChannelStatusText.Text = "Unable to load uploads.";
            MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private int CountUnseen(IEnumerable<Video> videos) => videos.Count(v => !_settings.IsSubscriptionVideoSeen(v.Id));

    private void GroupFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating)
        {
            return;
        }

        DeleteGroupButton.IsEnabled = !AllGroups.Equals(GroupFilterComboBox.SelectedItem);
        ShowChannels(_channel?.Id);
    }

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        _settings.AddSubscriptionGroup(NewGroupBox.Text);
        NewGroupBox.Clear();
        RefreshGroups(GroupFilterComboBox.SelectedItem as string ?? AllGroups);
        // Refilling the group chooser clears its selection, so the channel's group is shown again.
        _ = SelectChannelAsync(_channel);
    }

    private void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        if (GroupFilterComboBox.SelectedItem is not string group || group == AllGroups)
        {
            return;
        }

        // Deleting the group also frees its channels, so the list goes back to All.
        _settings.DeleteSubscriptionGroup(group);
        RefreshGroups(AllGroups);
        ShowChannels(_channel?.Id);
    }

    private void ChannelGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _channel == null || ChannelGroupComboBox.SelectedItem is not string group)
        {
            return;
        }

        // "All" removes the channel from its group.
        _settings.SetSubscriptionChannelGroup(_channel.Id, group);
        ShowChannels(_channel.Id);
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (_channel == null)
        {
            return;
        }

        _settings.ToggleSubscriptionChannelPinned(_channel.Id);
        UpdateChannel(_channel.Id, c => c with { IsPinned = _settings.IsSubscriptionChannelPinned(c.Id) });
    }

    private void MarkAllSeen_Click(object sender, RoutedEventArgs e)
    {
        if (_channel == null)
        {
            return;
        }

        var cards = VideosPanel.Children.OfType<VideoCard>().ToList();
        _settings.MarkSubscriptionVideosSeen(cards.Select(card => card.Video!.Id));
        foreach (var card in cards)
        {
            card.SetNewBadge(false);
        }

        UpdateChannel(_channel.Id, c => c with { NewCount = 0 });
    }
}
