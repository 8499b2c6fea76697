/*
 * Builds the home feed in stages on first load. First come local sections for continue watching,
 * recent history and favourites. Next come recent uploads from subscribed channels, only when an
 * account is signed in. Last come the recommended videos from the YouTube service. Selecting any
 * card passes the video and the list it came from, as a playlist, to the caller's launcher
 * delegate. Subscription cards carry a new badge until the video is marked seen in settings. A
 * failure in that section just hides it, while a failed recommendation load shows an error box.
 */
using SmartTube.Windows.Controls;
using SmartTube.Windows.Core.Interfaces;
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SmartTube.Windows.Pages;

/// <summary>Home feed of YouTube recommendations as a video grid.</summary>
public partial class HomePage : Page
{
    private readonly IYouTubeService _youTubeService;
    private readonly LibraryService _libraryService;
    private readonly YouTubeAccountService _accountService;
    private readonly SettingsService _settings;
    /// <summary>
    /// Set on the first Loaded so later Loaded events, raised whenever the page is shown again,
    /// don't reload and rebuild the feed.
    /// </summary>
    private bool _loaded;

    private readonly Action<Video, IReadOnlyList<Video>> _openVideo;
    private IReadOnlyList<Video> _videos = Array.Empty<Video>();

    /// <summary>Creates a page with the given YouTube service and video launcher.</summary>
    public HomePage(IYouTubeService youTubeService, LibraryService libraryService, YouTubeAccountService accountService, SettingsService settings, Action<Video, IReadOnlyList<Video>> openVideo)
    {
        InitializeComponent();
        _youTubeService = youTubeService ?? throw new ArgumentNullException(nameof(youTubeService));
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _accountService = accountService ?? throw new ArgumentNullException(nameof(accountService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _openVideo = openVideo ?? throw new ArgumentNullException(nameof(openVideo));
        Loaded += HomePage_Loaded;
    }

    private async void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        LoadLibrarySections();
        // Awaited before the recommendations so the subscription section fills first; its
        // exceptions are caught inside and don't stop the recommendation load.
        await LoadSubscriptionUploadsAsync();
        StatusText.Text = "Loading recommended videos...";
        VideosPanel.Children.Clear();
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the panel and status updates
            // below need.
            var videos = await _youTubeService.GetHomeVideosAsync().ConfigureAwait(true);
            _videos = videos.ToList();
            // The full recommendation list serves as both the cards and their playlist;
            // showProgress false skips progress lookups.
            AddCards(VideosPanel, _videos, _videos, false);
            StatusText.Text = $"{videos.Count} recommended videos";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to load recommended videos.";
            MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadSubscriptionUploadsAsync()
    {
        SubscriptionUploadsPanel.Children.Clear();
        SubscriptionUploadsSection.Visibility = Visibility.Collapsed;
        if (!_accountService.IsSignedIn)
        {
            return;
        }

        try
        {
            SubscriptionStatusText.Text = "Loading recent uploads...";
            var channels = await _accountService.GetSubscriptionsAsync().ConfigureAwait(true);
            if (channels.Count == 0)
            {
                return;
            }

            var feed = (await _accountService.GetSubscriptionsFeedAsync(channels, 12, 8).ConfigureAwait(true)).ToList();
            if (feed.Count == 0)
            {
                return;
            }

            SubscriptionUploadsSection.Visibility = Visibility.Visible;
            // Counts uploads not yet marked seen; for example 10 uploads with 3 seen gives "10
            // recent uploads • 7 new".
            var unseen = feed.Count(v => !_settings.IsSubscriptionVideoSeen(v.Id));
            SubscriptionStatusText.Text = unseen == 0
                ? $"{feed.Count} recent uploads • all viewed"
                : $"{feed.Count} recent uploads • {unseen} new";

            foreach (var video in feed)
            {
                var card = new VideoCard();
                card.SetVideo(video);
                card.SetNewBadge(!_settings.IsSubscriptionVideoSeen(video.Id));
                card.VideoSelected += (_, selected) =>
                {
                    // Marking seen before opening keeps the badge off for this video on later
                    // loads; the status count isn't recomputed until the next load.
                    _settings.MarkSubscriptionVideoSeen(selected.Id);
                    card.SetNewBadge(false);
                    _openVideo(selected, feed);
                };
                SubscriptionUploadsPanel.Children.Add(card);
            }
        }
        catch
        {
            // Any exception hides the whole section without a message, including cards already
            // added before the failure.
            SubscriptionUploadsSection.Visibility = Visibility.Collapsed;
        }
    }

    private void LoadLibrarySections()
    {
        var history = _libraryService.History.ToList();
        var favs = _libraryService.Favorites.ToList();
        // Keeps the first four history entries whose progress is strictly between 0 and 0.95; for
        // example 0.5 qualifies, while 0.97 counts as finished and 0 as unstarted.
        var continueWatching = history
            .Where(v => { var p = _libraryService.GetProgress(v.Id); return p != null && p.Fraction > 0.0 && p.Fraction < 0.95; })
            .Take(4)
            .ToList();
        var recent = history.Take(4).ToList();
        var favourites = favs.Take(4).ToList();
        // Each section passes the full history or favourites list as the playlist, not just the
        // four cards shown.
        PopulateSection(ContinueSection, ContinuePanel, continueWatching, history, showProgress: true);
        PopulateSection(RecentSection, RecentPanel, recent, history, showProgress: true);
        PopulateSection(FavoritesSection, FavoritesPanel, favourites, favs, showProgress: true);
    }

    private void PopulateSection(FrameworkElement section, Panel panel, IReadOnlyList<Video> items, IReadOnlyList<Video> playlist, bool showProgress)
    {
        panel.Children.Clear();
        // An empty section is collapsed so its header never appears without cards.
        section.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (items.Count > 0)
        {
            AddCards(panel, items, playlist, showProgress);
        }
    }

    /// <summary>Adds video cards to a panel, optionally with watch progress.</summary>
    private void AddCards(Panel panel, IEnumerable<Video> items, IReadOnlyList<Video> playlist, bool showProgress)
    {
        foreach (var video in items)
        {
            var card = new VideoCard();
            card.SetVideo(video);
            if (showProgress)
            {
                var progress = _libraryService.GetProgress(video.Id);
                if (progress != null)
                {
                    card.SetWatchProgress(progress.Fraction);
                }
            }

            // The handler captures the playlist passed in, so cards in different sections open
            // with different lists.
            card.VideoSelected += (_, selected) => _openVideo(selected, playlist);
            panel.Children.Add(card);
        }
    }
}
