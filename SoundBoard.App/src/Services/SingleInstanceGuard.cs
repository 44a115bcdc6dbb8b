/*
 * Tries once, without waiting, to take a named mutex so callers can learn through Acquired whether
 * another holder exists; Dispose gives it back.
 */
using System.Threading;

namespace SoundBoard.App.Services;

public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    public SingleInstanceGuard(string name)
    {
        _mutex = new Mutex(false, name);
        // An abandoned mutex is still granted to this waiter, so it counts as owned.
        try { _ownsMutex = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { _ownsMutex = true; }
    }

    public bool Acquired => _ownsMutex;
    public void Dispose()
    {
        // Mutex ownership belongs to a thread, so Dispose must run on the thread that acquired it.
        if (_ownsMutex) { _mutex.ReleaseMutex(); _ownsMutex = false; }
        _mutex.Dispose();
    }
}
