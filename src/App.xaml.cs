/*
 * Creates the four services once at startup and passes these same instances to the main window,
 * which becomes the application's main window and is then shown.
 */
using System.Windows;
using SmartTube.Windows.Core.Interfaces;
using SmartTube.Windows.Infrastructure;
using SmartTube.Windows.Services;

namespace SmartTube.Windows;

public partial class App : Application
{
    private IYouTubeService? _youTubeService;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _youTubeService = new YouTubeService();
        var library = new LibraryService();
        var settings = new SettingsService();
        var account = new YouTubeAccountService();

        var mainWindow = new MainWindow(_youTubeService, library, settings, account);
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
