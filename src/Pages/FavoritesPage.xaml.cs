/*
 * Shows the library's favourite videos as a grid of cards, rebuilt from the library service each
 * time the page loads. A card shows saved watch progress when the library has any for that video.
 * Selecting a card passes that video and the whole favourites snapshot to the launcher delegate
 * supplied by the caller.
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

/// <summary>Saved favourites as a video grid.</summary>
public partial class FavoritesPage : Page
{
    private readonly LibraryService _library;
    private readonly Action<Video, IReadOnlyList<Video>> _openVideo;

    /// <summary>Creates a page with the shared library service and video launcher.</summary>
    public FavoritesPage(LibraryService library, Action<Video, IReadOnlyList<Video>> openVideo)
    {
        InitializeComponent();
        _library = library;
        _openVideo = openVideo;
        // WPF raises Loaded each time the page enters the visual tree, so the grid is rebuilt on
        // every display and reflects current favourites.
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        VideosPanel.Children.Clear();
        // ToList takes one snapshot that every card's handler captures, so the launcher gets the
        // same list the cards were built from.
        var videos = _library.Favorites.ToList();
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
}
