using System;
using System.Threading;

namespace CynoTra.Infrastructure;

/// <summary>
/// Enforces a single running instance of 502clip using a named
/// mutex and a named event for signaling existing instances.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName       = @"Local\CynoTra_SingleInstance_Mutex_v1";
    private const string WakeEventName   = @"Local\CynoTra_ShowWindow_Event_v1";

    private Mutex?          _mutex;
    private EventWaitHandle? _wakeEvent;
    private CancellationTokenSource? _cts;
    private bool _ownsMutex;

    /// <summary>
    /// Attempts to acquire single-instance ownership.
    /// Returns true if this is the first (primary) instance.
    /// Returns false if another instance is already running.
    /// </summary>
    public bool TryAcquire(Action onWakeSignal)
    {
        // initiallyOwned only takes effect when createdNew is true; a later process gets a handle
        // without ownership.
        _mutex = new Mutex(initiallyOwned: true, name: MutexName, out bool createdNew);

        if (!createdNew)
        {
            // Another instance is already running — signal it to show.
            SignalExistingInstance();
            return false;
        }

        // Only an owner may release; ReleaseMutex must run on this same thread or it throws, which
        // Dispose swallows.
        _ownsMutex = true;

        // Create the wake event that subsequent instances will signal.
        _wakeEvent = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: WakeEventName);

        // Listen for wake signals on a background thread.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var thread = new Thread(() =>
        {
            // Index 0 is the wake event and index 1 is the cancellation handle, so cancelling ends
            // the wait.
            var handles = new[] { _wakeEvent, token.WaitHandle };
            while (!token.IsCancellationRequested)
            {
                int index = WaitHandle.WaitAny(handles);
                // The callback runs on this background thread, so UI work must be marshalled by
                // the caller.
                if (index == 0)
                    onWakeSignal();
                else
                    break;
            }
        })
        {
            IsBackground = true,
            Name = "CynoTra-SingleInstanceListener"
        };
        thread.Start();

        return true;
    }

    private static void SignalExistingInstance()
    {
        try
        {
            using var handle = EventWaitHandle.OpenExisting(WakeEventName);
            // Auto-reset: several launches signalling before the listener runs may produce a
            // single wake.
            handle.Set();
        }
        catch
        {
            // If the event doesn't exist yet the other instance may be starting up.
            // Nothing more we can do — fail silently.
        }
    }

    public void Dispose()
    {
        try
        {
            // Cancelling signals the token handle, which makes the listener loop exit.
            _cts?.Cancel();
            _wakeEvent?.Dispose();

            if (_ownsMutex)
            {
                _mutex?.ReleaseMutex();
                _ownsMutex = false;
            }

            _mutex?.Dispose();
        }
        catch { }
    }
}
