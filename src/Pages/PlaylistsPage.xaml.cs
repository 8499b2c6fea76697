using System.Windows.Controls;

namespace SmartTube.Windows.Pages;

/// <summary>Saved playlists grid (empty state until playlists exist).</summary>
public partial class PlaylistsPage : Page
{
    /// <summary>Creates the playlists page.</summary>
    public PlaylistsPage()
    {
        // Content lives only in the XAML: a fixed empty message.
        InitializeComponent();
    }
}
