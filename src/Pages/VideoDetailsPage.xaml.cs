/*
 * Shows one video from a playlist with its metadata, a favorite toggle and an embedded WebView2
 * player, and keeps the page's WPF controls in step with a script player page served from a local
 * asset folder. Commands go out as JavaScript calls on window.smartTube through
 * ExecutePlayerScriptAsync. The player reports back through JSON web messages, which
 * Player_WebMessageReceived turns into control updates, saved progress, a resume offer and
 * auto-advance. Playlist moves, Back and unloading all save the last known position and reset or
 * stop the player. Fullscreen is shared with MainWindow, whose IsPlayerFullscreen flag decides
 * which layout and control-hiding rules apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Services;

namespace SmartTube.Windows.Pages
{
    public partial class VideoDetailsPage : Page
    {
        /// <summary>
        /// The video currently shown; it is replaced on every playlist move, so handlers read it at
        /// call time instead of keeping its Id.
        /// </summary>
        private Video _video;
        /// <summary>
        /// A private copy of the caller's list, so later changes to that list cannot shift
        /// _playlistIndex.
        /// </summary>
        private readonly IReadOnlyList<Video> _playlist;
        /// <summary>
        /// Position of _video in _playlist, or -1 when the video is not in it, which disables both
        /// Previous and Next.
        /// </summary>
        private int _playlistIndex;
        private readonly Action _goBack;
        private readonly LibraryService _libraryService;
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Hides the player controls three seconds after the last mouse move, handled key or player
        /// activity, but only while MainWindow is in player fullscreen.
        /// </summary>
        private readonly DispatcherTimer _controlsHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Clears the on-screen feedback text 900 ms after the latest ShowFeedback call.
        /// </summary>
        private readonly DispatcherTimer _feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        /// <summary>
        /// True once the WebView has been sent to the player page. It gates keyboard shortcuts,
        /// control handlers and StopPlayer, and ResetPlayerUi, ShowPlaybackFallback and StopPlayer
        /// clear it.
        /// </summary>
        private bool _playerStarted;
        private bool _isPlaying;
        private bool _isMuted;
        /// <summary>
        /// Set while code writes sliders or combo boxes from player state, so their change handlers
        /// return instead of sending the same value back to the player.
        /// </summary>
        private bool _updatingControls;
        /// <summary>
        /// Latest position and duration from the player's time messages; SaveCurrentProgress stores
        /// them when the page leaves the video.
        /// </summary>
        private double _lastKnownPosition;
        private double _lastKnownDuration;
        /// <summary>
        /// Position last written to the library; the time handler uses it to save at most once per
        /// 5 seconds of movement.
        /// </summary>
        private double _lastSavedPosition;
        /// <summary>
        /// Makes sure the resume prompt is offered only once per video, even if the player sends
        /// ready more than once.
        /// </summary>
        private bool _resumeHandledForCurrentVideo;

        /// <summary>
        /// Every argument must be non-null or an ArgumentNullException is thrown. _playlist,
        /// _playlistIndex and _libraryService must be set before PopulateVideo, which uses them to
        /// enable Previous and Next and to label the favorite button.
        /// </summary>
        public VideoDetailsPage(Video video, IReadOnlyList<Video> playlist, LibraryService libraryService, SettingsService settingsService, Action goBack)
        {
            InitializeComponent();

            _video = video ?? throw new ArgumentNullException(nameof(video));
            _playlist = playlist?.ToList() ?? throw new ArgumentNullException(nameof(playlist));
            // Matches on Id, so a video object that is not itself in the list still finds its
            // entry.
            _playlistIndex = FindVideoIndex(_video);
            _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _goBack = goBack ?? throw new ArgumentNullException(nameof(goBack));
            PopulateVideo();
            _controlsHideTimer.Tick += ControlsHideTimer_Tick;
            _feedbackTimer.Tick += FeedbackTimer_Tick;
            // Runs while _playerStarted is still false, so the selection and slider changes it
            // makes are not sent to any player.
            InitializePlayerOptions();
            MouseMove += VideoDetailsPage_MouseMove;
            Unloaded += VideoDetailsPage_Unloaded;
        }

        private void InitializePlayerOptions()
        {
            double[] speeds = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 };
            foreach (double speed in speeds)
            {
                SpeedComboBox.Items.Add(new ComboBoxItem
                {
                    Content = speed.ToString("0.##") + "×",
                    Tag = speed
                });
            }
            // Selects the entry within 0.001 of the saved default speed; a saved value not in the
            // list, such as 1.1, falls back to index 3, the 1.0 entry.
            SpeedComboBox.SelectedItem = SpeedComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => x.Tag is double d && Math.Abs(d - _settingsService.DefaultPlaybackSpeed) < 0.001)
                ?? SpeedComboBox.Items[3];
            VolumeSlider.Value = _settingsService.DefaultVolume;
            // Only Auto is offered until the player's ready message lists its qualities; the tag
            // default is also what QualityLabel shows as Auto.
            QualityComboBox.Items.Add(new ComboBoxItem { Content = "Auto", Tag = "default" });
            QualityComboBox.SelectedIndex = 0;
        }

        private void ShowFeedback(string text)
        {
            FeedbackText.Text = text;
            FeedbackOverlay.Visibility = Visibility.Visible;
            // Restarting the timer means rapid calls each keep the text for a full 900 ms after
            // the last one.
            _feedbackTimer.Stop();
            _feedbackTimer.Start();
        }

        private void FeedbackTimer_Tick(object sender, EventArgs e)
        {
            _feedbackTimer.Stop();
            FeedbackOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ordinal comparison of Ids, first match wins; returns -1 when no entry matches.
        /// </summary>
        private int FindVideoIndex(Video video)
        {
            for (int i = 0; i < _playlist.Count; i++)
            {
                if (string.Equals(_playlist[i].Id, video.Id, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Fills the text fields, navigation buttons and thumbnail for _video; player state is left
        /// to ResetPlayerUi.
        /// </summary>
        private void PopulateVideo()
        {
            TitleText.Text = _video.Title;
            ChannelText.Text = _video.ChannelName;
            DurationText.Text = FormatDuration(_video.Duration);
            // For example, 1,234,567 views with a publish date gives "1.2M views  •  " plus the
            // local short date in the current culture.
            MetadataText.Text = FormatViews(_video.ViewCount) + " views" +
                (_video.Published.HasValue ? "  •  " + _video.Published.Value.LocalDateTime.ToString("d") : string.Empty);
            VideoIdText.Text = "Video ID: " + _video.Id;
            PreviousButton.IsEnabled = _playlistIndex > 0;
            // With a single video, index 0 equals Count - 1, so Next is disabled too; index -1
            // disables both buttons.
            NextButton.IsEnabled = _playlistIndex >= 0 && _playlistIndex < _playlist.Count - 1;
            UpdateFavoriteButton();
            // Cleared first so an earlier video's thumbnail does not stay when the new one has no
            // URL or fails to load.
            PlayerImage.Source = null;
            if (!string.IsNullOrWhiteSpace(_video.ThumbnailUrl))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // A relative or malformed URL throws here, and the catch below leaves the
                    // image empty and shows a status message.
                    bitmap.UriSource = new Uri(_video.ThumbnailUrl, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    PlayerImage.Source = bitmap;
                }
                catch
                {
                    PlayerStatus.Text = "Preview unavailable";
                }
            }
        }

        private void UpdateFavoriteButton()
        {
            // The label always reflects the library's current state instead of a flag kept on the
            // page.
            bool isFavorite = _libraryService.IsFavorite(_video.Id);
            FavoriteButton.Content = isFavorite ? "♥  Remove Favorite" : "☆  Add to Favorites";
        }

        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            // The returned flag is read as the new state: true shows the Added message, false the
            // Removed message.
            bool isFavorite = _libraryService.ToggleFavorite(_video);
            UpdateFavoriteButton();
            ShowFeedback(isFavorite ? "♥  Added to Favorites" : "♡  Removed from Favorites");
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // While in fullscreen, the first Back only leaves fullscreen; a second Back leaves the
            // page.
            if (ExitFullscreenIfNeeded()) return;
            // Progress is saved before StopPlayer and before the page goes away; _goBack runs
            // last.
            SaveCurrentProgress();
            StopPlayer();
            _goBack();
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the page is not hosted in a MainWindow.
            if (Window.GetWindow(this) is MainWindow window)
            {
                if (window.IsPlayerFullscreen)
                {
                    window.ExitPlayerFullscreen();
                    ApplyNormalPlayerLayout();
                    FullscreenButton.Content = "⛶";
                    FullscreenButton.ToolTip = "Fullscreen (F or Esc to exit)";
                }
                else
                {
                    window.EnterPlayerFullscreen();
                    ApplyFullscreenPlayerLayout();
                    FullscreenButton.Content = "❐";
                    FullscreenButton.ToolTip = "Exit fullscreen (Esc)";
                }
            }
        }

        private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is checked before _playerStarted, so fullscreen can still be left after the
            // player has fallen back.
            if (e.Key == Key.Escape && ExitFullscreenIfNeeded())
            {
                e.Handled = true;
                return;
            }

            if (!_playerStarted) return;
            switch (e.Key)
            {
                case Key.F:
                    Fullscreen_Click(FullscreenButton, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Space:
                    PlayPause_Click(PlayPauseButton, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.M:
                    Mute_Click(MuteButton, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Left:
                    // Sent without awaiting, so the feedback shows at once while the script runs.
                    _ = ExecutePlayerScriptAsync("window.smartTube?.seekBy(-10)");
                    ShowFeedback("↶  10 seconds");
                    e.Handled = true;
                    break;
                case Key.Right:
                    _ = ExecutePlayerScriptAsync("window.smartTube?.seekBy(10)");
                    ShowFeedback("↷  10 seconds");
                    e.Handled = true;
                    break;
                case Key.Up:
                    _ = ExecutePlayerScriptAsync("window.smartTube?.volumeBy(5)");
                    ShowFeedback("🔊  Volume +5%");
                    e.Handled = true;
                    break;
                case Key.Down:
                    _ = ExecutePlayerScriptAsync("window.smartTube?.volumeBy(-5)");
                    ShowFeedback("🔉  Volume -5%");
                    e.Handled = true;
                    break;
            }
            // Only handled keys reveal the fullscreen controls; other keys, such as Tab, leave
            // them as they are.
            if (e.Handled) ShowFullscreenControls();
        }

        /// <summary>
        /// Returns true only when it actually left fullscreen, which lets callers treat Escape or
        /// Back as used up.
        /// </summary>
        private bool ExitFullscreenIfNeeded()
        {
            if (Window.GetWindow(this) is MainWindow window && window.IsPlayerFullscreen)
            {
                window.ExitPlayerFullscreen();
                ApplyNormalPlayerLayout();
                FullscreenButton.Content = "⛶";
                FullscreenButton.ToolTip = "Fullscreen (F or Esc to exit)";
                return true;
            }

            return false;
        }

        private void ApplyFullscreenPlayerLayout()
        {
            ContentGrid.Margin = new Thickness(0);
            BackButton.Visibility = Visibility.Collapsed;
            VideoInfoPanel.Visibility = Visibility.Collapsed;
            PlayerBorder.MaxWidth = double.PositiveInfinity;
            PlayerBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            PlayerBorder.CornerRadius = new CornerRadius(0);

            PlayerControls.MaxWidth = double.PositiveInfinity;
            PlayerControls.HorizontalAlignment = HorizontalAlignment.Stretch;
            PlayerControls.CornerRadius = new CornerRadius(0);
            // NaN makes the width automatic, so the controls grid stretches across the whole
            // window.
            ControlsGrid.Width = double.NaN;
            ControlsGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Sizing waits until Loaded priority so the layout pass after MainWindow enters
            // fullscreen has run; 50 is used when the controls have not been measured yet. A page
            // 1080 high with 56-high controls gives a 1024 surface, and the surface never goes
            // below 240.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                double controlsHeight = PlayerControls.ActualHeight > 0 ? PlayerControls.ActualHeight : 50;
                PlayerSurface.Height = Math.Max(240, ActualHeight - controlsHeight);
                PageScrollViewer.ScrollToTop();
                ShowFullscreenControls();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Restores the fixed windowed sizes, a 1100 maximum width and a 560-high surface, and
        /// stops the hide timer. The controls stay visible only when the player has started.
        /// </summary>
        private void ApplyNormalPlayerLayout()
        {
            ContentGrid.Margin = new Thickness(35);
            BackButton.Visibility = Visibility.Visible;
            VideoInfoPanel.Visibility = Visibility.Visible;
            PlayerBorder.MaxWidth = 1100;
            PlayerBorder.HorizontalAlignment = HorizontalAlignment.Left;
            PlayerBorder.CornerRadius = new CornerRadius(10);
            PlayerSurface.Height = 560;
            PlayerControls.MaxWidth = 1100;
            PlayerControls.HorizontalAlignment = HorizontalAlignment.Left;
            PlayerControls.CornerRadius = new CornerRadius(0, 0, 8, 8);
            ControlsGrid.Width = 1076;
            ControlsGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            _controlsHideTimer.Stop();
            PlayerControls.Visibility = _playerStarted ? Visibility.Visible : Visibility.Collapsed;
            PageScrollViewer.ScrollToTop();
        }

        private void VideoDetailsPage_MouseMove(object sender, MouseEventArgs e)
        {
            ShowFullscreenControls();
        }

        private void ShowFullscreenControls()
        {
            // Does nothing before the player starts or outside fullscreen, so windowed mode never
            // auto-hides the controls.
            if (!_playerStarted || !(Window.GetWindow(this) is MainWindow window) || !window.IsPlayerFullscreen)
            {
                return;
            }

            PlayerControls.Visibility = Visibility.Visible;
            double controlsHeight = PlayerControls.ActualHeight > 0 ? PlayerControls.ActualHeight : 50;
            PlayerSurface.Height = Math.Max(240, ActualHeight - controlsHeight);
            _controlsHideTimer.Stop();
            // Each call restarts the three-second countdown, so continued activity keeps the
            // controls on screen.
            _controlsHideTimer.Start();
        }

        private void ControlsHideTimer_Tick(object sender, EventArgs e)
        {
            _controlsHideTimer.Stop();
            // Rechecked on the tick because fullscreen may have ended while the countdown ran.
            if (Window.GetWindow(this) is MainWindow window && window.IsPlayerFullscreen)
            {
                PlayerControls.Visibility = Visibility.Collapsed;
                // With the controls hidden, the surface takes the whole page height.
                PlayerSurface.Height = Math.Max(240, ActualHeight);
            }
        }
        private async void Previous_Click(object sender, RoutedEventArgs e)
        {
            await MoveInPlaylistAsync(-1);
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            await MoveInPlaylistAsync(1);
        }

        /// <summary>
        /// Does nothing when the target index falls outside the playlist. wasStarted is captured
        /// before any change, so the next video starts by itself only if the previous one had been
        /// started.
        /// </summary>
        private async Task MoveInPlaylistAsync(int offset)
        {
            int nextIndex = _playlistIndex + offset;
            if (nextIndex < 0 || nextIndex >= _playlist.Count)
            {
                return;
            }

            bool wasStarted = _playerStarted;
            // Must run before _video is replaced, so the progress is stored under the old video's
            // Id.
            SaveCurrentProgress();
            _playlistIndex = nextIndex;
            _video = _playlist[_playlistIndex];
            // A new item that cannot play stops the old video, which would otherwise keep playing
            // hidden.
            if (!CanPlayVideo())
            {
                StopPlayer();
            }
            PopulateVideo();
            // Clears per-video state, including the resume flag and all positions, so the next
            // video's progress and resume offer start fresh; the WebView itself is not navigated
            // here.
            ResetPlayerUi();

            if (wasStarted && CanPlayVideo())
            {
                await StartPlayerAsync();
            }
        }

        private void ResetPlayerUi()
        {
            _playerStarted = false;
            _isPlaying = false;
            _isMuted = false;
            _lastKnownPosition = 0;
            _lastKnownDuration = 0;
            _lastSavedPosition = 0;
            _resumeHandledForCurrentVideo = false;
            PlayPauseButton.Content = "▶";
            MuteButton.Content = "🔊";
            SeekSlider.Value = 0;
            // At least 1 so a zero duration still gives the slider a range; the player's ready and
            // time messages replace it later.
            SeekSlider.Maximum = Math.Max(1, _video.Duration.TotalSeconds);
            CurrentTimeText.Text = "0:00";
            TotalTimeText.Text = FormatDuration(_video.Duration);
            PlayerStatus.Text = "Ready to play";
            BrowserButton.Visibility = Visibility.Collapsed;
            PlayerWebView.Visibility = Visibility.Collapsed;
            PlayerOverlay.Visibility = Visibility.Visible;
            DurationBorder.Visibility = Visibility.Visible;
            PlayerControls.Visibility = Visibility.Collapsed;
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            // Ids that are blank or start with sample, in any case, are never loaded into the
            // player.
            if (!CanPlayVideo())
            {
                PlayerStatus.Text = "Playback is unavailable for fallback sample videos.";
                return;
            }

            await StartPlayerAsync();
        }

        private async Task StartPlayerAsync()
        {
            // The Play button is enabled again only by ShowPlaybackFallback.
            PlayButton.IsEnabled = false;
            PlayerStatus.Text = "Starting player…";
            // History is recorded before the player is tried, so it is added even when starting
            // fails.
            _libraryService.AddToHistory(_video);
            try
            {
                await PlayerWebView.EnsureCoreWebView2Async();
                PlayerWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                PlayerWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // Removed and added again because this runs on every start and playlist move;
                // without it each handler would be attached, and each message handled, more than
                // once.
                PlayerWebView.CoreWebView2.NavigationCompleted -= Player_NavigationCompleted;
                PlayerWebView.CoreWebView2.NavigationCompleted += Player_NavigationCompleted;
                PlayerWebView.CoreWebView2.WebMessageReceived -= Player_WebMessageReceived;
                PlayerWebView.CoreWebView2.WebMessageReceived += Player_WebMessageReceived;

                string assetFolder = Path.Combine(AppContext.BaseDirectory, "PlayerAssets");
                PlayerWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "smarttube.local",
                    assetFolder,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // The Id is escaped so characters such as & or # cannot change the query string.
                string playerUrl = "https://smarttube.local/player.html?v=" + Uri.EscapeDataString(_video.Id);
                PlayerWebView.CoreWebView2.Navigate(playerUrl);

                // The UI switches as soon as navigation is requested; a failed load is handled
                // later by Player_NavigationCompleted.
                PlayerWebView.Visibility = Visibility.Visible;
                PlayerOverlay.Visibility = Visibility.Collapsed;
                DurationBorder.Visibility = Visibility.Collapsed;
                PlayerControls.Visibility = Visibility.Visible;
                _playerStarted = true;
            }
            catch (Exception ex)
            {
                // Reached when the WebView cannot be created or navigated; the Open in Browser
                // button stays available.
                ShowPlaybackFallback("Embedded player could not be started.");
                MessageBox.Show(
                    "SmartTube could not start the embedded player.\n\n" + ex.Message +
                    "\n\nYou can still open this video in your browser.",
                    "SmartTube Windows",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void Player_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only failures act here; a successful load waits for the page's ready message.
            if (!e.IsSuccess)
            {
                ShowPlaybackFallback($"Embedded playback failed ({e.WebErrorStatus}).");
            }
        }

        private void ShowPlaybackFallback(string status)
        {
            // Undoes the started state so shortcuts and control handlers stop sending scripts, and
            // shows the browser option.
            _playerStarted = false;
            PlayerWebView.Visibility = Visibility.Collapsed;
            PlayerOverlay.Visibility = Visibility.Visible;
            DurationBorder.Visibility = Visibility.Visible;
            PlayerStatus.Text = status;
            PlayButton.IsEnabled = true;
            BrowserButton.Visibility = Visibility.Visible;
            PlayerControls.Visibility = Visibility.Collapsed;
        }

        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // The choice comes from _isPlaying, which only the player's state messages set, so the
            // button icon changes when that message arrives rather than here.
            bool willPause = _isPlaying;
            await ExecutePlayerScriptAsync(willPause ? "window.smartTube?.pause()" : "window.smartTube?.play()");
            ShowFeedback(willPause ? "⏸  Paused" : "▶  Playing");
        }

        private async void Mute_Click(object sender, RoutedEventArgs e)
        {
            bool willUnmute = _isMuted;
            // Unlike play and pause, mute flips its flag and icon at once, before the script runs.
            _isMuted = !willUnmute;
            MuteButton.Content = _isMuted ? "🔇" : "🔊";
            await ExecutePlayerScriptAsync(willUnmute ? "window.smartTube?.unmute()" : "window.smartTube?.mute()");
            ShowFeedback(willUnmute ? "🔊  Unmuted" : "🔇  Muted");
        }

        private async void SpeedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls || !_playerStarted)
            {
                return;
            }

            if (SpeedComboBox.SelectedItem is ComboBoxItem item && item.Tag is double rate)
            {
                // Invariant culture keeps the JavaScript number valid under cultures that write a
                // decimal comma, giving 1.5 and not 1,5.
                await ExecutePlayerScriptAsync("window.smartTube?.rate(" + rate.ToString(CultureInfo.InvariantCulture) + ")");
                ShowFeedback($"Speed  {rate:0.##}×");
            }
        }

        private async void QualityComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls || !_playerStarted ||
                QualityComboBox.SelectedItem is not ComboBoxItem item ||
                item.Tag is not string quality)
            {
                return;
            }

            // Serializing the tag to JSON quotes and escapes it, so it arrives as a valid
            // JavaScript string literal.
            await ExecutePlayerScriptAsync("window.smartTube?.quality(" + JsonSerializer.Serialize(quality) + ")");
            ShowFeedback($"Quality  {item.Content}");
        }

        private async void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingControls || !_playerStarted)
            {
                return;
            }

            // The value is rounded to a whole number, so 37.6 is sent as 38.
            await ExecutePlayerScriptAsync($"window.smartTube?.volume({e.NewValue:0})");
        }

        /// <summary>
        /// Sent on mouse release, so a drag produces one seek at the final position instead of one
        /// per step.
        /// </summary>
        private async void SeekSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_playerStarted)
            {
                return;
            }

            await ExecutePlayerScriptAsync("window.smartTube?.seek(" + SeekSlider.Value.ToString(CultureInfo.InvariantCulture) + ")");
        }

        private async Task ExecutePlayerScriptAsync(string script)
        {
            // Commands sent before the WebView exists are dropped, and no caller gets the script's
            // result.
            if (PlayerWebView.CoreWebView2 == null)
            {
                return;
            }
            try
            {
                await PlayerWebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch
            {
                // The player UI may be replaced while a command is in flight.
            }
        }

        private async void Player_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // A message that is not a string, not JSON, or has no type makes the code throw,
                // and the outer catch ignores that message.
                using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
                var root = doc.RootElement;
                string type = root.GetProperty("type").GetString();

                if (type == "ready")
                {
                    // The flag covers the writes below, so slider and combo changes caused by the
                    // player are not sent back to it.
                    _updatingControls = true;
                    if (root.TryGetProperty("duration", out var duration))
                    {
                        SeekSlider.Maximum = Math.Max(1, duration.GetDouble());
                        TotalTimeText.Text = FormatPlayerTime(duration.GetDouble());
                    }
                    if (root.TryGetProperty("volume", out var volume))
                    {
                        VolumeSlider.Value = volume.GetDouble();
                    }
                    if (root.TryGetProperty("muted", out var muted))
                    {
                        _isMuted = muted.GetBoolean();
                    }

                    MuteButton.Content = _isMuted ? "🔇" : "🔊";
                    if (root.TryGetProperty("rate", out var rate))
                    {
                        double currentRate = rate.GetDouble();
                        foreach (var item in SpeedComboBox.Items.OfType<ComboBoxItem>())
                        {
                            if (item.Tag is double itemRate && Math.Abs(itemRate - currentRate) < 0.001)
                            {
                                SpeedComboBox.SelectedItem = item;
                                break;
                            }
                        }
                    }
                    if (root.TryGetProperty("qualities", out var qualities) && qualities.ValueKind == JsonValueKind.Array)
                    {
                        UpdateQualityOptions(qualities,
                            root.TryGetProperty("quality", out var q) ? q.GetString() : null);
                    }
                    _updatingControls = false;
                    // Runs after the flag is cleared and sets the saved default volume and speed,
                    // overriding the values the player just reported.
                    await ApplyPlaybackDefaultsAsync();
                    if (!_resumeHandledForCurrentVideo)
                    {
                        _resumeHandledForCurrentVideo = true;
                        // Posted to the dispatcher so the modal resume prompt opens after this
                        // handler has returned instead of inside the message callback.
                        Dispatcher.BeginInvoke(new Action(async () => await OfferResumeAsync()));
                    }
                }
                else if (type == "state" && root.TryGetProperty("state", out var stateElement))
                {
                    // The code treats 1 as playing and 0 as finished; any other value just shows
                    // the play icon.
                    int state = stateElement.GetInt32();
                    _isPlaying = state == 1;
                    PlayPauseButton.Content = _isPlaying ? "⏸" : "▶";

                    if (state == 0)
                    {
                        _libraryService.ClearProgress(_video.Id);
                        // The last position is dropped too, so a later SaveCurrentProgress does not store it again.
                        _lastKnownPosition = 0;
                        if (_settingsService.AutoAdvance && _playlistIndex >= 0 && _playlistIndex < _playlist.Count - 1)
                        {
                            // Posted so the move runs after this handler returns; the last video
                            // never advances.
                            Dispatcher.BeginInvoke(new Action(async () => await MoveInPlaylistAsync(1)));
                        }
                    }
                }
                else if (type == "rate" && root.TryGetProperty("rate", out var rateValue))
                {
                    ShowFeedback($"Speed  {rateValue.GetDouble():0.##}×");
                }
                else if (type == "quality" && root.TryGetProperty("quality", out var qualityValue))
                {
                    ShowFeedback("Quality  " + QualityLabel(qualityValue.GetString()));
                }
                else if (type == "time")
                {
                    _updatingControls = true;
                    double current = root.GetProperty("current").GetDouble();
                    double duration = root.GetProperty("duration").GetDouble();
                    SeekSlider.Maximum = Math.Max(1, duration);
                    // Clamped so a position reported past the duration cannot go beyond the
                    // slider's maximum.
                    SeekSlider.Value = Math.Min(current, SeekSlider.Maximum);
                    CurrentTimeText.Text = FormatPlayerTime(current);
                    TotalTimeText.Text = FormatPlayerTime(duration);

                    _lastKnownPosition = current;
                    _lastKnownDuration = duration;
                    // Positions under 10 seconds are never saved. With the last save at 30,
                    // messages at 32 and 34 skip the save and 35 saves; a jump back from 60 to 20
                    // also saves, since the difference is absolute.
                    if (current >= 10 && Math.Abs(current - _lastSavedPosition) >= 5)
                    {
                        _libraryService.SaveProgress(_video.Id, current, duration);
                        _lastSavedPosition = current;
                    }
                    _updatingControls = false;
                }
                else if (type == "activity")
                {
                    // Activity reported by the player page reveals the fullscreen controls just as
                    // mouse moves over the page do.
                    ShowFullscreenControls();
                }
                else if (type == "shortcut" && root.TryGetProperty("key", out var shortcutKey))
                {
                    // Keys forwarded by the player page run the same actions as
                    // Page_PreviewKeyDown; unknown keys do nothing but still reveal the controls.
                    switch (shortcutKey.GetString())
                    {
                        case "space":
                            PlayPause_Click(PlayPauseButton, new RoutedEventArgs());
                            break;
                        case "m":
                            Mute_Click(MuteButton, new RoutedEventArgs());
                            break;
                        case "f":
                            Fullscreen_Click(FullscreenButton, new RoutedEventArgs());
                            break;
                        case "left":
                            _ = ExecutePlayerScriptAsync("window.smartTube?.seekBy(-10)");
                            ShowFeedback("↶  10 seconds");
                            break;
                        case "right":
                            _ = ExecutePlayerScriptAsync("window.smartTube?.seekBy(10)");
                            ShowFeedback("↷  10 seconds");
                            break;
                        case "up":
                            _ = ExecutePlayerScriptAsync("window.smartTube?.volumeBy(5)");
                            ShowFeedback("🔊  Volume +5%");
                            break;
                        case "down":
                            _ = ExecutePlayerScriptAsync("window.smartTube?.volumeBy(-5)");
                            ShowFeedback("🔉  Volume -5%");
                            break;
                        case "escape":
                            ExitFullscreenIfNeeded();
                            break;
                    }
                    ShowFullscreenControls();
                }
                else if (type == "error")
                {
                    // Only the status text changes; the WebView stays visible.
                    PlayerStatus.Text = "YouTube reported a playback error.";
                }
            }
            catch
            {
                // Ignore malformed WebView messages.
            }
        }

        /// <summary>
        /// Both scripts are awaited before the controls change. If the default speed matches no
        /// list entry, the speed box keeps its current choice.
        /// </summary>
        private async Task ApplyPlaybackDefaultsAsync()
        {
            int volume = _settingsService.DefaultVolume;
            string rate = _settingsService.DefaultPlaybackSpeed.ToString(CultureInfo.InvariantCulture);
            await ExecutePlayerScriptAsync($"window.smartTube?.volume({volume})");
            await ExecutePlayerScriptAsync("window.smartTube?.rate(" + rate + ")");

            _updatingControls = true;
            VolumeSlider.Value = volume;
            var item = SpeedComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => x.Tag is double d && Math.Abs(d - _settingsService.DefaultPlaybackSpeed) < 0.001);
            if (item != null) SpeedComboBox.SelectedItem = item;
            _updatingControls = false;
        }

        private async Task OfferResumeAsync()
        {
            // Does nothing when resume is turned off, nothing is stored, the position is under 10
            // seconds, or the stored duration is not positive.
            if (!_settingsService.ResumePlayback) return;
            var progress = _libraryService.GetProgress(_video.Id);
            if (progress == null || progress.PositionSeconds < 10 || progress.DurationSeconds <= 0) return;

            // If a finished video is reopened, start it again.
            if (progress.PositionSeconds >= progress.DurationSeconds - 15 || progress.Fraction >= 0.95)
            {
                _libraryService.ClearProgress(_video.Id);
                return;
            }

            var result = MessageBox.Show(
                "Resume this video from " + FormatPlayerTime(progress.PositionSeconds) + "?" +
                "\n\nChoose No to start from the beginning.",
                "Resume video",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                await ExecutePlayerScriptAsync("window.smartTube?.seek(" + progress.PositionSeconds.ToString(CultureInfo.InvariantCulture) + ")");
                ShowFeedback("Resume  " + FormatPlayerTime(progress.PositionSeconds));
                // Setting both values makes the save throttle count from the resume point, and
                // leaving at once still saves it.
                _lastKnownPosition = progress.PositionSeconds;
                _lastSavedPosition = progress.PositionSeconds;
            }
            else
            {
                // Choosing No clears the stored progress and seeks to 0.
                _libraryService.ClearProgress(_video.Id);
                await ExecutePlayerScriptAsync("window.smartTube?.seek(0)");
            }
        }

        private void UpdateQualityOptions(JsonElement qualities, string currentQuality)
        {
            // Blank entries and duplicates are dropped before the list is rebuilt.
            var values = qualities.EnumerateArray()
                .Select(x => x.GetString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();
            // Only called while _updatingControls is set, so clearing and reselecting does not
            // send a quality command.
            QualityComboBox.Items.Clear();
            QualityComboBox.Items.Add(new ComboBoxItem { Content = "Auto", Tag = "default" });
            foreach (string value in values)
            {
                QualityComboBox.Items.Add(new ComboBoxItem
                {
                    Content = QualityLabel(value),
                    Tag = value
                });
            }

            // Matches the current quality case-insensitively and falls back to Auto, which is
            // always first; with no listed qualities the box is disabled.
            var selected = QualityComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => string.Equals(x.Tag as string, currentQuality, StringComparison.OrdinalIgnoreCase))
                ?? QualityComboBox.Items.OfType<ComboBoxItem>().First();
            QualityComboBox.SelectedItem = selected;
            QualityComboBox.IsEnabled = values.Count > 0;
        }

        private static string QualityLabel(string quality)
        {
            // Known codes get labels; empty or default shows Auto, and any other value, null
            // included, is returned unchanged.
            return quality switch
            {
                "highres" => "High res",
                "hd2160" => "2160p",
                "hd1440" => "1440p",
                "hd1080" => "1080p",
                "hd720" => "720p",
                "large" => "480p",
                "medium" => "360p",
                "small" => "240p",
                "tiny" => "144p",
                "default" or "" => "Auto",
                _ => quality
            };
        }

        private static string FormatPlayerTime(double seconds)
        {
            // Negative values are clamped to zero; 65 gives 1:05 and 3725 gives 1:02:05.
            TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss") : t.ToString("m\\:ss");
        }

        private void OpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            OpenInBrowser();
        }

        private void OpenInBrowser()
        {
            // Ids that cannot play open nothing, the same rule as the Play button.
            if (!CanPlayVideo())
            {
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; any failure
                // is shown in a message box.
                Process.Start(new ProcessStartInfo("https://www.youtube.com/watch?v=" + Uri.EscapeDataString(_video.Id))
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool CanPlayVideo()
        {
            // The Id must be non-blank and must not start with sample, compared without regard to
            // case.
            return !string.IsNullOrWhiteSpace(_video.Id) &&
                   !_video.Id.StartsWith("sample", StringComparison.OrdinalIgnoreCase);
        }

        private void VideoDetailsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Fullscreen is left before anything else so MainWindow is not left in player
            // fullscreen after the page is gone; progress is saved before the player stops.
            _controlsHideTimer.Stop();
            _feedbackTimer.Stop();
            ExitFullscreenIfNeeded();
            SaveCurrentProgress();
            StopPlayer();
        }

        private void SaveCurrentProgress()
        {
            // Saves only when a duration is known and the position is at least 10 seconds; after a
            // video finishes, the state handler has set the position to 0, so nothing is stored.
            if (_lastKnownDuration > 0 && _lastKnownPosition >= 10)
            {
                _libraryService.SaveProgress(_video.Id, _lastKnownPosition, _lastKnownDuration);
            }
        }

        private void StopPlayer()
        {
            // Does nothing before start or after a fallback, so a failed page stays as it is.
            if (!_playerStarted || PlayerWebView.CoreWebView2 == null)
            {
                return;
            }
            try
            {
                // Loading about:blank ends playback in the page; the flags are cleared only when
                // navigation did not throw.
                PlayerWebView.CoreWebView2.Navigate("about:blank");
                _playerStarted = false;
                _isPlaying = false;
            }
            catch
            {
                // Navigation failures during shutdown are not actionable for the user.
            }
        }

        private static string FormatDuration(TimeSpan value)
        {
            // Two minutes five seconds gives 2:05; one hour or more adds the hours field.
            return value.TotalHours >= 1 ? value.ToString("h\\:mm\\:ss") : value.ToString("m\\:ss");
        }

        private static string FormatViews(long views)
        {
            // One decimal place at most: 1,500 gives 1.5K and 2,000,000 gives 2M, since the
            // optional digit drops a zero; counts under 1,000 are shown in full.
            if (views >= 1000000000) return $"{views / 1000000000.0:0.#}B";
            if (views >= 1000000) return $"{views / 1000000.0:0.#}M";
            if (views >= 1000) return $"{views / 1000.0:0.#}K";
            return views.ToString("N0");
        }
    }
}
