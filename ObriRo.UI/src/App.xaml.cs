using System.Reflection;
using System.Windows;
using NLog;
using ObriRo.Analytics;
using ObriRo.UI.Stores;
using ObriRo.UI.ViewModels;

namespace ObriRo.UI;

/// <summary>
/// The program's start: creates the stores and the shell, opens the first step and shows the
/// main window.
/// </summary>
public partial class App : Application
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        s_logger.Info($"Starting the migration utility, version {version}");
        AnalyticsSender.SetMigrationToolVersion(version);

        var navigationStore = new NavigationStore();
        var globalStateStore = new GlobalStateStore();
        // The shell subscribes to navigation in its constructor, and that subscription runs each
        // step's OnEnter, so it is created before the first step is navigated to.
        var mainViewModel = new MainViewModel(navigationStore, globalStateStore);
        navigationStore.Navigate(new StartupViewModel(navigationStore, globalStateStore));

        MainWindow = new MainWindow
        {
            DataContext = mainViewModel
        };
        MainWindow.Show();
    }
}
