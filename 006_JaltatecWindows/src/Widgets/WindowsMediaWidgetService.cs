using System;
using System.Threading;
using System.Threading.Tasks;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Windows.Media.Control;

namespace Jaltatec.Windows.Widgets;

/// <summary>Observes one current Windows session through the stable async WinRT projection API.</summary>
public sealed class WindowsMediaWidgetService : IMediaWidgetService, IDisposable
{
    private readonly ILogger _logger;
    private readonly System.Threading.Timer _timer;
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _attachedSession;
    private readonly object _sessionGate = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private volatile bool _disposed;
    private volatile bool _pollingEnabled;
    private volatile MediaState _state = MediaState.Empty;
    /// <summary>
    /// 0 or 1; a 1 means a refresh pass is still owed.
    /// </summary>
    private int _refreshPending;

    /// <summary>Creates a polling-disabled service; the host owns its lifetime.</summary>
    public WindowsMediaWidgetService(ILogger logger)
    {
        _logger = logger;
        // Both times are infinite, so the timer stays idle until polling is enabled.
        _timer = new(_ => RequestRefreshAsync(), null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public event Action<MediaState>? StateChanged;

    /// <inheritdoc />
    public MediaState GetCurrent() => _state;

    /// <inheritdoc />
    public void SetPollingEnabled(bool enabled)
    {
        lock (_sessionGate)
        {
            // Repeating the current value returns early, so the timer is not restarted.
            if (_disposed || _pollingEnabled == enabled) return;
            _pollingEnabled = enabled;
            // Backstop only: normal state changes are event-driven. Dispatching
            // the initial refresh lets rapid UI toggles coalesce instead of
            // running a synchronous WinRT refresh inline.
            _timer.Change(enabled ? TimeSpan.Zero : System.Threading.Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(30));
            // Only session subscriptions are dropped; manager events still arrive but QueueRefresh
            // ignores them while disabled.
            if (!enabled) SetAttachedSession(null);
        }
    }

    private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender, CurrentSessionChangedEventArgs args) => QueueRefresh();

    private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) => QueueRefresh();

    private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender, PlaybackInfoChangedEventArgs args) => QueueRefresh();

    private void QueueRefresh()
    {
        // A single background refresh is enough; coalescing bursts prevents
        // event floods from allocating overlapping WinRT work.
        if (_pollingEnabled && !_disposed && System.Threading.Interlocked.Exchange(ref _refreshPending, 1) == 0)
        {
            // The returned task is discarded; RefreshSessionAsync catches its own exceptions so
            // nothing escapes onto the thread pool.
            ThreadPool.QueueUserWorkItem(static service => _ = service.RefreshAsync(), this, preferLocal: false);
        }
    }

    private Task RequestRefreshAsync()
    {
        if (!_pollingEnabled || _disposed) return Task.CompletedTask;
        // Setting the flag guarantees at least one pass even when an event-driven refresh already
        // cleared it.
        System.Threading.Interlocked.Exchange(ref _refreshPending, 1);
        return RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Wait(0) never blocks: if another refresh holds the gate, this caller returns at once and
        // the holder's loop picks up the pending flag.
        while (_pollingEnabled && !_disposed && _refreshGate.Wait(0))
        {
            try
            {
                // Swapping the flag to 0 before each pass means an event arriving mid-refresh sets
                // it back to 1 and forces one more pass instead of being lost.
                while (_pollingEnabled && !_disposed && System.Threading.Interlocked.Exchange(ref _refreshPending, 0) != 0)
                {
                    await RefreshSessionAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                _refreshGate.Release();
            }
            // Events may arrive after the final coalesced loop iteration but before
            // the gate is released; run again so they are not lost.
            if (System.Threading.Volatile.Read(ref _refreshPending) == 0) return;
        }
    }

    private async Task RefreshSessionAsync()
    {
        try
        {
            var manager = await GetManagerAsync().ConfigureAwait(false);
            GlobalSystemMediaTransportControlsSession? session;
            lock (_sessionGate)
            {
                // A null manager here means Dispose ran while RequestAsync was pending.
                if (manager is null || !_pollingEnabled || _disposed) return;
                session = manager.GetCurrentSession();
                // Every call to SetAttachedSession holds _sessionGate, so _attachedSession is only
                // changed under that lock.
                SetAttachedSession(session);
            }

            var state = MediaState.Empty;
            if (session is not null)
            {
                var properties = await session.TryGetMediaPropertiesAsync();
                var playback = session.GetPlaybackInfo();
                var title = properties.Title ?? string.Empty;
                var artist = properties.Artist ?? string.Empty;
                state = new(true, title, artist,
                    playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                    true);
            }

            // Revalidate after the awaits before raising or caching; shutdown and
            // polling changes must not resurrect this background widget.
            if (_pollingEnabled && !_disposed && state != _state)
            {
                _state = state;
                StateChanged?.Invoke(state);
            }
        }
        catch (Exception ex)
        {
            // Any WinRT failure is logged rather than preventing the shell or
            // other dashboard widgets from refreshing.
            _logger.Debug($"Media session refresh unavailable: {ex.Message}");
        }
    }

    private async Task<GlobalSystemMediaTransportControlsSessionManager?> GetManagerAsync()
    {
        lock (_sessionGate) if (_disposed || _manager is not null) return _manager;
        // RequestAsync is awaited outside the lock because a lock cannot span an await; concurrent
        // callers may each request a manager, but only the first stored one is kept and
        // subscribed.
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        lock (_sessionGate)
        {
            if (_disposed) return null;
            if (_manager is null)
            {
                _manager = manager;
                try { manager.CurrentSessionChanged += OnCurrentSessionChanged; }
                catch (Exception ex) { _logger.Debug($"Could not subscribe to media session changes: {ex.Message}"); }
            }
            return _manager;
        }
    }

    /// <summary>Move property subscriptions when Windows replaces the current session.</summary>
    private void SetAttachedSession(GlobalSystemMediaTransportControlsSession? session)
    {
        // Equals also covers both being null; re-attaching the same session would otherwise add
        // duplicate handlers.
        if (Equals(_attachedSession, session)) return;
        var previous = _attachedSession;
        if (previous is not null)
        {
            // Clear first so re-entrant churn cannot unsubscribe the same old
            // session twice; detach through one guarded path (a throwing
            // unsubscribe must not orphan the second event).
            _attachedSession = null;
            DetachSession(previous);
        }
        if (session is null) return;
        try
        {
            session.MediaPropertiesChanged += OnMediaPropertiesChanged;
            session.PlaybackInfoChanged += OnPlaybackInfoChanged;
            // Recorded only after both subscriptions succeed; on failure DetachSession undoes
            // whichever one was added.
            _attachedSession = session;
        }
        catch (Exception ex)
        {
            DetachSession(session);
            _logger.Debug($"Could not subscribe to media updates: {ex.Message}");
        }
    }

    private void DetachSession(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            // The finally attempts the second unsubscribe even when the first throws.
            try { session.MediaPropertiesChanged -= OnMediaPropertiesChanged; }
            finally { session.PlaybackInfoChanged -= OnPlaybackInfoChanged; }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not unsubscribe from media updates: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(MediaCommand command)
    {
        try
        {
            var manager = await GetManagerAsync().ConfigureAwait(false);
            // The current session is queried fresh rather than using the attached one, so commands
            // also work while polling is disabled.
            var session = manager?.GetCurrentSession();
            if (session is not null)
            {
                switch (command)
                {
                    case MediaCommand.PlayPause:
                        // The toggle follows the session's own playback status, read fresh here.
                        if (session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) await session.TryPauseAsync();
                        else await session.TryPlayAsync();
                        break;
                    case MediaCommand.Play: await session.TryPlayAsync(); break;
                    case MediaCommand.Pause: await session.TryPauseAsync(); break;
                    case MediaCommand.Previous: await session.TrySkipPreviousAsync(); break;
                    case MediaCommand.Next: await session.TrySkipNextAsync(); break;
                }
                // Refreshes so the widget shows the command's effect without waiting for events;
                // this does nothing while polling is disabled.
                await RequestRefreshAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // One refusing media endpoint must not surface outside this widget.
            _logger.Error("Media command failed; other widgets remain active.", ex);
        }
    }

    /// <summary>Detaches the current session and WinRT event subscriptions.</summary>
    public void Dispose()
    {
        lock (_sessionGate)
        {
            if (_disposed) return;
            // Set first so in-flight refreshes and timer callbacks bail out at their checks.
            _disposed = true;
            _pollingEnabled = false;
            _timer.Dispose();
            SetAttachedSession(null);
            var manager = _manager;
            _manager = null;
            if (manager is not null)
            {
                try { manager.CurrentSessionChanged -= OnCurrentSessionChanged; }
                catch (Exception ex) { _logger.Debug($"Could not unsubscribe from media session changes: {ex.Message}"); }
            }
        }
    }
}
