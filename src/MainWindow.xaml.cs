/*
 * Hosts a navigation panel and a frame, builds a new page for each destination, and passes pages
 * the shared services plus a callback that opens a video. Player fullscreen hides the navigation
 * column and makes the window borderless and maximized. It saves the window's style, state and
 * resize mode so that exiting fullscreen can restore them.
 */
using System.Windows;
using System.Windows.Controls;
using SmartTube.Windows.Core.Interfaces;
using SmartTube.Windows.Pages;
using SmartTube.Windows.Services;

namespace SmartTube.Windows;

public partial class MainWindow : Window
{
    private readonly IYouTubeService _youTubeService;
    private readonly LibraryService _libraryService;
    private readonly SettingsService _settingsService;
    private readonly YouTubeAccountService _youTubeAccountService;
    private WindowStyle _savedWindowStyle;
    private WindowState _savedWindowState;
    private ResizeMode _savedResizeMode;
    private bool _isPlayerFullscreen;

    public bool IsPlayerFullscreen => _isPlayerFullscreen;

    public void EnterPlayerFullscreen()
    {
        // This guard stops a second call from overwriting the saved values with the fullscreen
        // ones, which would leave exit nothing real to restore.
        if (_isPlayerFullscreen)
            return;

        _savedWindowStyle = WindowStyle;
        _savedWindowState = WindowState;
        _savedResizeMode = ResizeMode;

        NavigationPanel.Visibility = Visibility.Collapsed;
        NavigationColumn.Width = new GridLength(0);

        // Style and resize mode are changed before maximizing so the maximized window covers the
        // whole screen without borders. A window that is already maximized is restored first, since
        // maximizing it again would change nothing and leave the taskbar showing.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Topmost = false;
        _isPlayerFullscreen = true;
    }

    public void ExitPlayerFullscreen()
    {
        if (!_isPlayerFullscreen)
            return;

        NavigationPanel.Visibility = Visibility.Visible;
        // The column gets a fixed width of 235 units back, not a value saved on entry.
        NavigationColumn.Width = new GridLength(235);

        // Style and resize mode are restored before the state, so a window saved as maximized gets
        // its borders back before it is maximized again.
        WindowStyle = _savedWindowStyle;
        ResizeMode = _savedResizeMode;
        WindowState = _savedWindowState;
        _isPlayerFullscreen = false;
    }

    public MainWindow(
        IYouTubeService youTubeService,
        LibraryService libraryService,
        SettingsService settingsService,
        YouTubeAccountService youTubeAccountService)
    {
        InitializeComponent();
        _youTubeService = youTubeService ?? throw new ArgumentNullException(nameof(youTubeService));
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _youTubeAccountService = youTubeAccountService ?? throw new ArgumentNullException(nameof(youTubeAccountService));
        // The first page comes from the saved startup page once the window has loaded.
        // SettingsService limits that value to Home, History, Favorites or Search.
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Navigate(_settingsService.StartupPage);
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        // Buttons carry their destination in Tag. Any other sender, or a Tag that is not a string,
        // is ignored.
        if (sender is Button button && button.Tag is string destination)
            Navigate(destination);
    }

    private void Navigate(string destination)
    {
        // Every call builds a fresh page. An unknown destination falls back to Home.
        Page page = destination switch
        {
            "Home" => new HomePage(_youTubeService, _libraryService, _youTubeAccountService, _settingsService, OpenVideo),
            "Search" => new SearchPage(_youTubeService, OpenVideo),
            "Subscriptions" => new SubscriptionsPage(_youTubeAccountService, _settingsService, OpenVideo),
            "History" => new HistoryPage(_libraryService, OpenVideo),
            "Favorites" => new FavoritesPage(_libraryService, OpenVideo),
            "Playlists" => new PlaylistsPage(),
            "Settings" => new SettingsPage(_settingsService),
            _ => new HomePage(_youTubeService, _libraryService, _youTubeAccountService, _settingsService, OpenVideo)
        };

        MainFrame.Navigate(page);
    }

    private void OpenVideo(Core.Models.Video video, IReadOnlyList<Core.Models.Video> playlist)
    {
        // This is captured before navigating, because Content then becomes the details page. The
        // back callback returns to this same page object, or to a new Home page if the frame was
        // empty.
        var previousPage = MainFrame.Content as Page;
        MainFrame.Navigate(new VideoDetailsPage(video, playlist, _libraryService, _settingsService, () =>
        {
            if (previousPage != null)
            {
                MainFrame.Navigate(previousPage);
            }
            else
            {
                Navigate("Home");
            }
        }));
    }
}
