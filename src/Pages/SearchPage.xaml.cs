/*
 * Runs a YouTube search for the search box text, started by the button or by Enter, and shows the
 * results as a grid of cards. While a search runs, the button and box are disabled, so a second
 * search can't start. They are re-enabled and focus returns to the box whether the search succeeds
 * or fails. The latest result list is kept so a selected card opens with the whole result set as
 * its playlist.
 */
using SmartTube.Windows.Controls;
using SmartTube.Windows.Core.Interfaces;
using SmartTube.Windows.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartTube.Windows.Pages;

/// <summary>YouTube search as a video grid.</summary>
public partial class SearchPage : Page
{
    private readonly IYouTubeService _youTubeService;
    private readonly Action<Video, IReadOnlyList<Video>> _openVideo;

    /// <summary>
    /// Replaced on each successful search and read by the shared selection handler as the playlist
    /// for whichever result card is picked.
    /// </summary>
    private IReadOnlyList<Video> _videos = Array.Empty<Video>();

    /// <summary>Creates a page with the given YouTube service and video launcher.</summary>
    public SearchPage(IYouTubeService youTubeService, Action<Video, IReadOnlyList<Video>> openVideo)
    {
        InitializeComponent();
        _youTubeService = youTubeService ?? throw new ArgumentNullException(nameof(youTubeService));
        _openVideo = openVideo ?? throw new ArgumentNullException(nameof(openVideo));
        // Focusing on load lets the user type a query straight away.
        Loaded += (_, _) => SearchBox.Focus();
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        await RunSearchAsync();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled stops the key from being processed further by the box or its
        // parents.
        e.Handled = true;
        await RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        var query = SearchBox.Text.Trim();
        // An empty or whitespace-only query clears old results and never calls the service.
        if (string.IsNullOrWhiteSpace(query))
        {
            ResultsPanel.Children.Clear();
            SearchStatus.Text = "Enter something to search for.";
            SearchBox.Focus();
            return;
        }

        SearchButton.IsEnabled = false;
        SearchBox.IsEnabled = false;
        SearchStatus.Text = "Searching for \"" + query + "\"...";
        ResultsPanel.Children.Clear();

        try
        {
            var videos = await _youTubeService.SearchAsync(query).ConfigureAwait(true);
            // Stored before the cards are built, so a card picked as soon as it appears already
            // sees this result set.
            _videos = videos.ToList();
            foreach (var video in videos)
            {
                var card = new VideoCard();
                card.SetVideo(video);
                card.VideoSelected += VideoCard_VideoSelected;
                ResultsPanel.Children.Add(card);
            }

            // Picks wording by count: 0 gives "No videos found", 1 gives "1 video found", and 5
            // gives "5 videos found".
            SearchStatus.Text = videos.Count == 0
                ? "No videos found for \"" + query + "\"."
                : videos.Count == 1
                    ? "1 video found for \"" + query + "\"."
                    : $"{videos.Count} videos found for \"{query}\".";
        }
        catch (Exception ex)
        {
            SearchStatus.Text = "Unable to complete the search.";
            MessageBox.Show(ex.Message, "SmartTube Windows", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success or failure, so a thrown search never leaves the controls
            // disabled.
            SearchButton.IsEnabled = true;
            SearchBox.IsEnabled = true;
            SearchBox.Focus();
        }
    }

    private void VideoCard_VideoSelected(object sender, Video video)
    {
        _openVideo(video, _videos);
    }

    private static string FormatDuration(TimeSpan value)
    {
        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
    }
}
