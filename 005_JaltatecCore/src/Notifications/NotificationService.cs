using Jaltatec.Core.Models;

namespace Jaltatec.Core.Notifications;

/// <summary>
/// State of the machine at the moment a notification is posted. Either flag silences the toast
/// the same way Do Not Disturb does; the notification still reaches the history.
/// </summary>
public sealed record NotificationEnvironment(bool FocusAssistActive, bool FullscreenActive);

/// <summary>
/// Outcome of <see cref="NotificationService.Post"/>. Scripts receive the name in lower case
/// ("shown", "stored", "disabled"), or "rate-limited".
/// </summary>
public enum NotificationPostStatus
{
    /// <summary>Stored in the history and shown as a toast (or queued behind the visible ones).</summary>
    Shown,
    /// <summary>Stored in the history only: Do Not Disturb, focus assist or a fullscreen app kept the toast back.</summary>
    Stored,
    /// <summary>Dropped: notifications are off, or off for this source.</summary>
    Disabled,
    /// <summary>Dropped: the source posted more than <see cref="NotificationLimits.RatePerMinute"/> in a minute.</summary>
    RateLimited
}

/// <summary>
/// Keeps the notification history and the toasts on screen. Requests come from the app, the
/// reminders and script widgets; the settings and the environment are read fresh on every post.
/// The history is loaded from the store once and saved after each change. All members are safe
/// to call from any thread; events are raised outside the lock.
/// </summary>
public sealed class NotificationService : IDisposable
{
    private readonly INotificationStore _store;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<NotificationSettings> _settings;
    private readonly Func<NotificationEnvironment> _environment;
    private readonly object _gate = new();
    /// <summary>Newest first.</summary>
    private readonly List<JaltatecNotification> _history = new();
    /// <summary>Toasts waiting or on screen, in posting order.</summary>
    private readonly List<Toast> _toasts = new();
    private readonly Dictionary<string, Queue<DateTimeOffset>> _posts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _expiryTimer;
    private bool _disposed;

    public NotificationService(
        INotificationStore store,
        Func<DateTimeOffset> now,
        Func<NotificationSettings> settings,
        Func<NotificationEnvironment> environment)
    {
        _store = store;
        _now = now;
        _settings = settings;
        _environment = environment;
        _expiryTimer = new Timer(_ => OnExpiryTimer());
        _history.AddRange(store.Load().OrderByDescending(item => item.CreatedAt));
        Prune(_now());
    }

    /// <summary>Raised when the visible toasts change (new, replaced, expired, dismissed).</summary>
    public event Action? ToastsChanged;

    /// <summary>Raised when the history changes (post, read state, removal).</summary>
    public event Action? HistoryChanged;

    /// <summary>Raised for a shown toast whose request asked for sound, when the settings allow it.</summary>
    public event Action<JaltatecNotification>? SoundRequested;

    /// <summary>Raised by <see cref="Invoke"/> once <see cref="CanInvoke"/> accepted the action.</summary>
    public event Action<JaltatecNotification, NotificationAction>? ActionInvoked;

    /// <summary>
    /// Decides whether an action may run. Until the app assigns its own check, no action runs.
    /// </summary>
    public Func<JaltatecNotification, NotificationAction, bool> CanInvoke { get; set; } = static (_, _) => false;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<JaltatecNotification> History
    {
        get
        {
            lock (_gate)
            {
                return _history.ToArray();
            }
        }
    }

    /// <summary>
    /// The toasts on screen: high-priority ones first, then the newest, at most
    /// <see cref="NotificationSettings.MaxVisible"/>. Expired toasts leave when read.
    /// </summary>
    public IReadOnlyList<JaltatecNotification> VisibleToasts
    {
        get
        {
            var changed = false;
            IReadOnlyList<JaltatecNotification> visible;
            lock (_gate)
            {
                changed = ExpireToasts(_now());
                visible = CurrentVisible(_settings()).Select(toast => toast.Notification).ToArray();
            }

            if (changed)
            {
                ToastsChanged?.Invoke();
            }

            return visible;
        }
    }

    public NotificationPostStatus Post(NotificationRequest request)
    {
        var settings = _settings();
        if (!settings.Enabled || !settings.IsSourceEnabled(request.SourceId))
        {
            return NotificationPostStatus.Disabled;
        }

        var now = _now();
        JaltatecNotification notification;
        bool toast;
        lock (_gate)
        {
            if (!TryCountPost(request.SourceId, now))
            {
                return NotificationPostStatus.RateLimited;
            }

            var environment = _environment();
            var quiet = settings.DoNotDisturb || environment.FocusAssistActive || environment.FullscreenActive;
            var breaksThrough = request.BypassDoNotDisturb
                || (request.Priority == NotificationPriority.High && settings.AllowHighPriority);
            toast = !quiet || breaksThrough;

            var durationMs = request.DurationMs ?? settings.DurationSeconds * 1000;
            notification = new JaltatecNotification
            {
                SourceId = request.SourceId,
                SourceName = request.SourceName,
                Key = request.Key,
                Title = request.Title,
                Body = request.Body,
                Icon = request.Icon,
                DurationMs = Math.Clamp(durationMs, 0, NotificationLimits.MaxDurationMs),
                Priority = request.Priority,
                Sound = request.Sound,
                Action = request.Action,
                Actions = request.Actions.Take(NotificationLimits.MaxActions).ToList(),
                CreatedAt = now,
            };

            // Same source and key: the earlier notification is replaced in place of a new entry,
            // keeping its id and raising its revision.
            var previous = request.Key is null
                ? -1
                : _history.FindIndex(item => item.Key == request.Key
                    && string.Equals(item.SourceId, request.SourceId, StringComparison.OrdinalIgnoreCase));
            if (previous >= 0)
            {
                var old = _history[previous];
                notification = notification with { Id = old.Id, Revision = old.Revision + 1 };
                _history.RemoveAt(previous);
                _toasts.RemoveAll(item => item.Notification.Id == old.Id);
            }

            _history.Insert(0, notification);
            Prune(now);
            // Toasts whose time ran out leave before the new one can push them out of view.
            ExpireToasts(now);
            if (toast)
            {
                _toasts.Add(new Toast(notification) { BypassesDoNotDisturb = request.BypassDoNotDisturb });
                ExpireToasts(now);
            }

            Save();
        }

        HistoryChanged?.Invoke();
        if (!toast)
        {
            return NotificationPostStatus.Stored;
        }

        ScheduleExpiry();
        ToastsChanged?.Invoke();
        if (request.Sound && settings.Sound && settings.IsSourceSoundEnabled(request.SourceId))
        {
            SoundRequested?.Invoke(notification);
        }

        return NotificationPostStatus.Shown;
    }

    /// <summary>Removes the notification a source posted under this key, from history and screen.</summary>
    public bool Retract(string sourceId, string key)
    {
        bool removed;
        lock (_gate)
        {
            removed = _history.RemoveAll(item => item.Key == key
                && string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase)) > 0;
            _toasts.RemoveAll(item => item.Notification.Key == key
                && string.Equals(item.Notification.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
            if (removed)
            {
                Save();
            }
        }

        if (removed)
        {
            HistoryChanged?.Invoke();
            ToastsChanged?.Invoke();
        }

        return removed;
    }

    /// <summary>
    /// Runs the default action (index −1) or button <paramref name="actionIndex"/>. Returns false
    /// when the notification or action does not exist or <see cref="CanInvoke"/> refuses it;
    /// otherwise the notification is marked read, its toast closes and ActionInvoked is raised.
    /// </summary>
    public bool Invoke(Guid id, int actionIndex)
    {
        JaltatecNotification? notification;
        lock (_gate)
        {
            notification = _history.FirstOrDefault(item => item.Id == id);
        }

        var action = notification is null
            ? null
            : actionIndex == -1
                ? notification.Action
                : actionIndex >= 0 && actionIndex < notification.Actions.Count
                    ? notification.Actions[actionIndex]
                    : null;
        if (notification is null || action is null || !CanInvoke(notification, action))
        {
            return false;
        }

        MarkRead(id);
        ActionInvoked?.Invoke(notification, action);
        return true;
    }

    /// <summary>Marks one notification read and closes its toast.</summary>
    public void MarkRead(Guid id)
    {
        Change(() =>
        {
            var index = _history.FindIndex(item => item.Id == id);
            if (index >= 0 && !_history[index].Read)
            {
                _history[index] = _history[index] with { Read = true };
            }

            _toasts.RemoveAll(item => item.Notification.Id == id);
            return index >= 0;
        });
    }

    /// <summary>Closes a toast; the notification stays unread in the history.</summary>
    public void DismissToast(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _toasts.RemoveAll(item => item.Notification.Id == id) > 0;
        }

        if (removed)
        {
            ToastsChanged?.Invoke();
        }
    }

    public void MarkAllRead()
    {
        Change(() =>
        {
            for (var i = 0; i < _history.Count; i++)
            {
                if (!_history[i].Read)
                {
                    _history[i] = _history[i] with { Read = true };
                }
            }

            _toasts.Clear();
            return true;
        });
    }

    public void Remove(Guid id)
    {
        Change(() =>
        {
            _toasts.RemoveAll(item => item.Notification.Id == id);
            return _history.RemoveAll(item => item.Id == id) > 0;
        });
    }

    public void Clear()
    {
        Change(() =>
        {
            _toasts.Clear();
            _history.Clear();
            return true;
        });
    }

    /// <summary>
    /// Re-reads the settings: with notifications off every toast closes, a disabled source loses
    /// its toasts, and Do Not Disturb closes the toasts that could not break through it.
    /// </summary>
    public void SettingsChanged()
    {
        var settings = _settings();
        bool removed;
        lock (_gate)
        {
            removed = _toasts.RemoveAll(toast =>
                !settings.Enabled
                || !settings.IsSourceEnabled(toast.Notification.SourceId)
                || (settings.DoNotDisturb
                    && !(toast.Notification.Priority == NotificationPriority.High && settings.AllowHighPriority)
                    && !toast.BypassesDoNotDisturb)) > 0;
            removed |= ExpireToasts(_now());
        }

        ScheduleExpiry();
        if (removed)
        {
            ToastsChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        _expiryTimer.Dispose();
    }

    private void Change(Func<bool> change)
    {
        bool changed;
        lock (_gate)
        {
            changed = change();
            if (changed)
            {
                Save();
            }
        }

        if (changed)
        {
            HistoryChanged?.Invoke();
            ToastsChanged?.Invoke();
        }
    }

    /// <summary>Counts a post against the source's one-minute budget; false when it is spent.</summary>
    private bool TryCountPost(string sourceId, DateTimeOffset now)
    {
        if (!_posts.TryGetValue(sourceId, out var times))
        {
            times = new Queue<DateTimeOffset>();
            _posts[sourceId] = times;
        }

        while (times.Count > 0 && now - times.Peek() >= TimeSpan.FromMinutes(1))
        {
            times.Dequeue();
        }

        if (times.Count >= NotificationLimits.RatePerMinute)
        {
            return false;
        }

        times.Enqueue(now);
        return true;
    }

    /// <summary>Drops history past the retention and the count limit. Caller holds the lock.</summary>
    private void Prune(DateTimeOffset now)
    {
        _history.RemoveAll(item => now - item.CreatedAt > NotificationLimits.HistoryRetention);
        if (_history.Count > NotificationLimits.HistoryLimit)
        {
            _history.RemoveRange(NotificationLimits.HistoryLimit, _history.Count - NotificationLimits.HistoryLimit);
        }

        var kept = _history.Select(item => item.Id).ToHashSet();
        _toasts.RemoveAll(toast => !kept.Contains(toast.Notification.Id));
    }

    /// <summary>High priority first, then newest. Caller holds the lock.</summary>
    private IEnumerable<Toast> CurrentVisible(NotificationSettings settings) =>
        _toasts
            .OrderByDescending(toast => toast.Notification.Priority == NotificationPriority.High)
            .ThenByDescending(toast => toast.Sequence)
            .Take(Math.Max(1, settings.MaxVisible));

    /// <summary>
    /// Starts the clock of toasts that just became visible and removes those whose time ran out;
    /// a duration of 0 keeps a toast until it is closed. A toast pushed out of view by newer ones
    /// starts again when it returns. Caller holds the lock.
    /// </summary>
    private bool ExpireToasts(DateTimeOffset now)
    {
        var changed = false;
        while (true)
        {
            var expired = false;
            var visible = CurrentVisible(_settings()).ToList();
            foreach (var waiting in _toasts.Except(visible))
            {
                waiting.ShownAt = null;
            }

            foreach (var toast in visible)
            {
                toast.ShownAt ??= now;
                if (toast.Notification.DurationMs > 0
                    && now - toast.ShownAt.Value >= TimeSpan.FromMilliseconds(toast.Notification.DurationMs))
                {
                    _toasts.Remove(toast);
                    expired = true;
                }
            }

            if (!expired)
            {
                return changed;
            }

            // A toast that left makes room for a waiting one, whose clock starts now.
            changed = true;
        }
    }

    private void OnExpiryTimer()
    {
        bool changed;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            changed = ExpireToasts(_now());
        }

        ScheduleExpiry();
        if (changed)
        {
            ToastsChanged?.Invoke();
        }
    }

    /// <summary>Arms the timer for the next visible toast that runs out.</summary>
    private void ScheduleExpiry()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            var now = _now();
            var due = CurrentVisible(_settings())
                .Where(toast => toast.Notification.DurationMs > 0 && toast.ShownAt is not null)
                .Select(toast => toast.ShownAt!.Value + TimeSpan.FromMilliseconds(toast.Notification.DurationMs) - now)
                .DefaultIfEmpty(Timeout.InfiniteTimeSpan)
                .Min();
            _expiryTimer.Change(due == Timeout.InfiniteTimeSpan ? due : due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Persists the history; a failed write keeps the history in memory. Caller holds the lock.</summary>
    private void Save()
    {
        try
        {
            _store.Save(_history.ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The next change tries again.
        }
    }

    private sealed class Toast(JaltatecNotification notification)
    {
        private static long _next;

        public JaltatecNotification Notification { get; } = notification;
        /// <summary>Posting order; the newest toast shows first.</summary>
        public long Sequence { get; } = Interlocked.Increment(ref _next);
        public DateTimeOffset? ShownAt { get; set; }
        public bool BypassesDoNotDisturb { get; init; }
    }
}
