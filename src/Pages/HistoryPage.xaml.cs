/*
 * Shows the library's watch history as a grid of cards. The grid is rebuilt from the library
 * service each time the page loads and again after history is cleared. A card shows saved watch
 * progress when present, and selecting it hands that video and the whole history snapshot to the
 * caller's launcher delegate. Clearing only happens after a Yes in a confirmation box.
 */
using SmartTube.Windows.Controls;
using SmartTube.Windows.Core.Models;
using SmartTube.Windows.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SmartTube.Windows.Pages;

/// <summary>Watch history as a video grid, with a clear-all action.</summary>
public partial class HistoryPage : Page
{
    private readonly LibraryService _library;
    private readonly Action<Video, IReadOnlyList<Video>> _openVideo;

    /// <summary>Creates a page with the shared library service and video launcher.</summary>
    public HistoryPage(LibraryService library, Action<Video, IReadOnlyList<Video>> openVideo)
    {
        InitializeComponent();
        _library = library;
        _openVideo = openVideo;
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // Clearing first keeps a repeat Refresh, from a later load or from Clear_Click, from
        // appending duplicate cards.
        VideosPanel.Children.Clear();
        // The snapshot is captured by every card's handler as its playlist, so later history
        // changes don't alter what an existing card opens with.
        var videos = _library.History.ToList();
        EmptyText.Visibility = videos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var video in videos)
        {
            var card = new VideoCard();
            card.SetVideo(video);
            var progress = _library.GetProgress(video.Id);
            if (progress != null)
            {
                card.SetWatchProgress(progress.Fraction);
            }

            card.VideoSelected += (_, v) => _openVideo(v, videos);
            VideosPanel.Children.Add(card);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Clear all watch history?", "SmartTube Windows",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _library.ClearHistory();
            // Rebuilding from the emptied history removes every card and shows the empty-state
            // text.
            Refresh();
        }
    }
}
