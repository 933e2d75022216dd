using System.Threading;

namespace Jaltatec.Windows.Lifecycle;

/// <summary>
/// Prevents multiple instances of Jaltatec running simultaneously via a named Win32 mutex.
/// The mutex is kept alive for the lifetime of the process via <see cref="IDisposable"/>.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private Mutex? _mutex;
    private bool _ownsMutex;

    public SingleInstance(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Attempts to acquire the single-instance mutex.
    /// Returns <c>true</c> if this process is the first instance; <c>false</c> if another is already running.
    /// </summary>
    public bool TryAcquire()
    {
        // Repeat calls return the first result instead of opening a second mutex handle.
        if (_mutex is not null)
            return _ownsMutex;

        // Not initially owned; WaitOne(0) then tests ownership without blocking and returns false
        // at once if another process holds it.
        _mutex = new Mutex(false, _name);
        try
        {
            _ownsMutex = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // Previous owner exited without releasing — treat as acquired.
            _ownsMutex = true;
        }
        return _ownsMutex;
    }

    public void Release()
    {
        if (!_ownsMutex || _mutex is null) return;
        // ReleaseMutex must run on the thread that acquired the mutex, otherwise it throws.
        _mutex.ReleaseMutex();
        _ownsMutex = false;
    }

    public void Dispose()
    {
        Release();
        _mutex?.Dispose();
        _mutex = null;
    }
}
