/*
 * Keeps one running copy per session through a named mutex, and lets other processes signal that
 * copy through two named auto-reset events. A second launch finds the mutex already owned, sets
 * the show event so the first copy comes forward, and returns null. The owner registers
 * thread-pool waits that call the show or exit callback each time its event is set. RequestExit
 * lets another process close the owner and then wait for it to release the mutex.
 */
namespace GarroRo.Platform;

using System;
using System.Runtime.Versioning;
using System.Threading;

[SupportedOSPlatform("windows")]
internal sealed class SingleInstance : IDisposable
{
    private const string MutexName = "Local\\GarroRo.SingleInstance.v1";
    private const string ShowEventName = "Local\\GarroRo.Show.v1";
    private const string ExitEventName = "Local\\GarroRo.Exit.v1";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _exit;
    private readonly RegisteredWaitHandle _showRegistration;
    private readonly RegisteredWaitHandle _exitRegistration;

    private SingleInstance(Mutex mutex, EventWaitHandle show, EventWaitHandle exit, Action onShowRequested, Action onExitRequested)
    {
        _mutex = mutex;
        _show = show;
        _exit = exit;
        // The callbacks run on thread-pool threads, not the UI thread. Passing false for
        // execute-once keeps each wait armed for repeated signals.
        _showRegistration = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => onShowRequested(), null, Timeout.Infinite, false);
        _exitRegistration = ThreadPool.RegisterWaitForSingleObject(_exit, (_, _) => onExitRequested(), null, Timeout.Infinite, false);
    }

    public static SingleInstance? TryAcquire(Action onShowRequested, Action onExitRequested)
    {
        // owner is true only when this call created the mutex, which also grants initial
        // ownership.
        var mutex = new Mutex(true, MutexName, out var owner);
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        if (!owner)
        {
            show.Set();
            show.Dispose();
            mutex.Dispose();
            return null;
        }
        var exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        return new SingleInstance(mutex, show, exit, onShowRequested, onExitRequested);
    }

    public static bool RequestExit(TimeSpan timeout)
    {
        // No exit event means no owner is running, which counts as success.
        if (!EventWaitHandle.TryOpenExisting(ExitEventName, out var exit)) return true;
        using (exit) exit.Set();
        if (!Mutex.TryOpenExisting(MutexName, out var mutex)) return true;
        using (mutex)
        {
            // An abandoned mutex still grants ownership, so an owner that died without releasing
            // counts as having exited.
            try { if (!mutex.WaitOne(timeout)) return false; }
            catch (AbandonedMutexException) { }
            // The mutex is released at once, because the caller only needs to know that the owner
            // let go.
            mutex.ReleaseMutex();
            return true;
        }
    }

    public void Dispose()
    {
        _showRegistration.Unregister(null);
        _exitRegistration.Unregister(null);
        _show.Dispose();
        _exit.Dispose();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // for example when Dispose runs on a different thread than TryAcquire.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
