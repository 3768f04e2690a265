using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CynoTra.Infrastructure;
using CynoTra.Services;
using CynoTra.Storage;
using CynoTra.Views;
using CynoTra.Views.Controllers;

namespace CynoTra;

/// <summary>
/// The composition root: creates the services in the order their constructors need, shows the
/// panel, and tears everything down in reverse on quit.
/// </summary>
public partial class App : Application
{
    private SingleInstanceGuard? _guard;
    private SqliteClipRepository? _repository;
    private ForegroundTrackerService? _foregroundTracker;
    private TrayIconController? _tray;
    private MainWindow? _mainWindow;
    private bool _hasQuit;

    /// <summary>
    /// %LOCALAPPDATA%\CynoTra: the database, and the pets and screenshot cache folders beside it.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynoTra");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLogger.LogError("AppDomain.UnhandledException", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLogger.LogError("TaskScheduler.UnobservedTaskException", args.Exception);
            args.SetObserved();
        };

        // A second start wakes the first and leaves before touching the database.
        _guard = new SingleInstanceGuard();
        if (!_guard.TryAcquire(OnWakeSignal))
        {
            _guard.Dispose();
            _guard = null;
            Shutdown();
            return;
        }

        // Initialize creates the settings table that the store loads from at once.
        _repository = new SqliteClipRepository(Path.Combine(DataDirectory, "CynoTra.db"));
        _repository.Initialize();
        var settingsStore = new AppSettingsStore(_repository);
        // Both before any window: windows resolve texts and brushes as dynamic resources.
        LocalizationBridge.Initialize(settingsStore.Current.Language);
        ThemeBridge.Initialize(settingsStore.Current.Theme);
        var library = new ClipLibraryService(_repository, settingsStore);
        var screenshotCache = new ScreenshotCacheService(Path.Combine(DataDirectory, "screenshots"));
        // The catalog and the growth profiles share one folder.
        var petsDirectory = Path.Combine(DataDirectory, "pets");
        var gripPetCatalog = new GripPetCatalogService(petsDirectory);
        var gripPetGrowth = new GripPetGrowthService(petsDirectory);
        // MainWindow starts both with its window handle; the start only creates them.
        _foregroundTracker = new ForegroundTrackerService(library, settingsStore);
        var clipboardCoordinator = new ClipboardCoordinatorService(library, _foregroundTracker, settingsStore);
        var windowPinService = new WindowPinService(settingsStore);
        var appIconCoordinator = new AppIconCoordinator(gripPetCatalog, gripPetGrowth, settingsStore);

        _mainWindow = new MainWindow(library, settingsStore, _foregroundTracker, clipboardCoordinator,
            windowPinService, screenshotCache, gripPetCatalog, gripPetGrowth, appIconCoordinator);
        _tray = new TrayIconController(_mainWindow, clipboardCoordinator, settingsStore, library, Quit);
        // Sets the saved icon on the tray and on every open window.
        appIconCoordinator.AttachTrayController(_tray);
        MainWindow = _mainWindow;
        // SourceInitialized starts the clipboard listener, the foreground hook, the hotkey and
        // window pinning.
        _mainWindow.Show();
        SessionEnding += (_, _) => Quit();
    }

    /// <summary>
    /// A second start's signal. It arrives on the guard's listener thread, so it is marshalled to
    /// the dispatcher.
    /// </summary>
    private void OnWakeSignal()
    {
        Dispatcher.BeginInvoke(() => _mainWindow?.ShowAndExpand());
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogger.LogError("Dispatcher.UnhandledException", e.Exception);
        e.Handled = true;
    }

    /// <summary>
    /// The exit sequence (tray Quit, logoff, shutdown). The real close of the panel disposes its
    /// controllers (window pins are dropped there when UnpinWindowsOnExit is on, and pet growth is
    /// flushed) and saves the geometry, so the repository closes after it; the guard goes last, on
    /// this thread that took it.
    /// </summary>
    private void Quit()
    {
        if (_hasQuit) return;
        _hasQuit = true;
        _mainWindow?.ForceClose();
        // Unhooks the WinEvent hook on this UI thread, which installed it.
        _foregroundTracker?.Dispose();
        _tray?.Dispose();
        _repository?.Dispose();
        _guard?.Dispose();
        Shutdown();
    }
}
