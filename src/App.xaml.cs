using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CynoTra.Infrastructure;
using CynoTra.Services;
using CynoTra.Storage;

namespace CynoTra;

/// <summary>
/// The composition root: creates the services in the order their constructors need, and tears
/// them down in reverse on exit.
/// </summary>
public partial class App : Application
{
    private SingleInstanceGuard? _guard;
    private SqliteClipRepository? _repository;
    private GripPetGrowthService? _gripPetGrowth;
    private ForegroundTrackerService? _foregroundTracker;
    private ClipboardCoordinatorService? _clipboardCoordinator;
    private ScreenshotCacheService? _screenshotCache;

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
        LocalizationBridge.Initialize(settingsStore.Current.Language);
        ThemeBridge.Initialize(settingsStore.Current.Theme);
        var library = new ClipLibraryService(_repository, settingsStore);
        // The catalog and the growth profiles share one folder.
        var petsDirectory = Path.Combine(DataDirectory, "pets");
        var gripPetCatalog = new GripPetCatalogService(petsDirectory);
        _gripPetGrowth = new GripPetGrowthService(petsDirectory);
        // MainWindow starts both with its window handle; the start only creates them.
        _foregroundTracker = new ForegroundTrackerService(library, settingsStore);
        _clipboardCoordinator = new ClipboardCoordinatorService(library, _foregroundTracker, settingsStore);
        _screenshotCache = new ScreenshotCacheService(Path.Combine(DataDirectory, "screenshots"));
    }

    /// <summary>
    /// Runs on the guard's listener thread, so UI work is marshalled to the dispatcher.
    /// </summary>
    private void OnWakeSignal()
    {
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogger.LogError("Dispatcher.UnhandledException", e.Exception);
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _gripPetGrowth?.Flush();
        // Unhooks the WinEvent hook on this UI thread, which installed it.
        _foregroundTracker?.Dispose();
        _repository?.Dispose();
        // The guard releases its mutex on the thread that acquired it: this UI thread.
        _guard?.Dispose();
        base.OnExit(e);
    }
}
