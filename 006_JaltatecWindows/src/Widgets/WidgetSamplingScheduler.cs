namespace Jaltatec.Windows.Widgets;

/// <summary>
/// One timer for every sampling widget. Entries carry their own interval, so a widget
/// polling at 250 ms and one polling at 30 s share the process without coupling.
/// Callbacks fire for every entry whose slot has arrived.
/// </summary>
internal sealed class WidgetSamplingScheduler {
  public static WidgetSamplingScheduler Shared { get; } = new();

  /// <summary>
  /// Due times are matched against "now + this" rather than "now", so entries that are
  /// only a few milliseconds apart — two widgets polling at 1 s, started a heartbeat
  /// before each other — share one tick instead of waking the process back to back twice.
  /// </summary>
  private const int AlignmentWindowMs = 50;

  private sealed class Entry {
    public Entry(Action callback, long intervalMs, long nextDueMs) {
      Callback = callback;
      IntervalMs = intervalMs;
      NextDueMs = nextDueMs;
    }

    public Action Callback { get; }

    public long IntervalMs { get; }

    public long NextDueMs { get; set; }
  }

  private readonly object _gate = new();
  private readonly object _dispatchGate = new();
  /// <summary>
  /// Keyed by reference, so each widget instance holds at most one entry, and rescheduling replaces
  /// it.
  /// </summary>
  private readonly Dictionary<object, Entry> _entries = new(ReferenceEqualityComparer.Instance);
  private readonly List<Action> _callbacks = new();
  private readonly Timer _timer;

  private WidgetSamplingScheduler() {
    _timer = new Timer(static state => ((WidgetSamplingScheduler)state!).Dispatch(), this, Timeout.Infinite, Timeout.Infinite);
  }

  /// <summary>
  /// Registers <paramref name="callback"/> under <paramref name="key"/> at
  /// <paramref name="interval"/>, firing it immediately: a widget that just became held
  /// wants a fresh reading now, not an interval from now.
  /// </summary>
  public void Schedule(object key, Action callback, TimeSpan interval) {
    lock (_gate) {
      // Sub-millisecond intervals round up to 1 ms, so a due time always moves forward after
      // firing.
      var intervalMs = Math.Max(1, (long)interval.TotalMilliseconds);
      // Due immediately; the timer is then kicked to fire at once.
      _entries[key] = new Entry(callback, intervalMs, Environment.TickCount64);
      _ = _timer.Change(0, Timeout.Infinite);
    }
  }

  public void Unschedule(object key) {
    lock (_gate) {
      _ = _entries.Remove(key);
      ArmNextTimer();
    }
  }

  private void Dispatch() {
    // A previous batch is still running; it re-arms the timer when it finishes.
    if (!Monitor.TryEnter(_dispatchGate)) {
      return;
    }

    try {
      lock (_gate) {
        var now = Environment.TickCount64;
        foreach (var entry in _entries.Values) {
          // Example: with now at 1000, an entry due at 1030 fires in this batch, but one due at
          // 1060 waits.
          if (entry.NextDueMs <= now + AlignmentWindowMs) {
            _callbacks.Add(entry.Callback);
            // The next slot is measured from now, not from the missed due time, so a late batch
            // never fires catch-up bursts.
            entry.NextDueMs = now + entry.IntervalMs;
          }
        }
      }

      // Callbacks run outside _gate, so Schedule and Unschedule from other threads do not wait on
      // sampling.
      foreach (var callback in _callbacks) {
        try {
          callback();
        } catch {
          // A sampling callback swallows its own failures; this only shields the batch.
        }
      }
    } finally {
      // A Schedule that arrived mid-batch found the dispatch gate taken. Its entry is due now, so
      // this re-arm fires at once.
      lock (_gate) {
        _callbacks.Clear();
        Monitor.Exit(_dispatchGate);
        ArmNextTimer();
      }
    }
  }

  private void ArmNextTimer() {
    if (_entries.Count == 0) {
      _ = _timer.Change(Timeout.Infinite, Timeout.Infinite);
      return;
    }

    var earliest = long.MaxValue;
    foreach (var entry in _entries.Values) {
      earliest = Math.Min(earliest, entry.NextDueMs);
    }

    var millisecondsUntilFirst = earliest - Environment.TickCount64;
    // Overdue entries fire immediately. The clamp keeps the wait within Timer.Change's int range.
    var due = millisecondsUntilFirst <= 0
        ? 0
        : (int)Math.Clamp(millisecondsUntilFirst, 1, int.MaxValue);
    _ = _timer.Change(due, Timeout.Infinite);
  }
}
