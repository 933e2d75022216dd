namespace Jaltatec.Core.Models;

/// <summary>
/// Accumulates active screen time toward the next break, pausing while the user is away.
/// </summary>
/// <remarks>
/// Three regimes keyed off idle seconds:
/// <list type="bullet">
///   <item><description>Active (below <see cref="PauseIdleSeconds"/>): seconds count toward the break.</description></item>
///   <item><description>Paused (past pause, short of reset): the timer stops but keeps its place, so a lock or a long meeting freezes the countdown rather than restarting it.</description></item>
///   <item><description>Away (past <see cref="ResetIdleSeconds"/>): the absence is treated as a break already taken, so the countdown and any snooze start afresh.</description></item>
/// </list>
/// </remarks>
public sealed class BreakReminderTracker
{
    public const int PauseIdleSeconds = 60;
    public const int ResetIdleSeconds = 180;

    private DateTimeOffset? _lastTick;
    private int _activeSeconds;
    /// <summary>
    /// 45 × 60 = 2700 seconds. PauseIdleSeconds acts as the seconds-per-minute factor here and in
    /// IntervalMinutes and Snooze.
    /// </summary>
    private int _intervalSeconds = 45 * PauseIdleSeconds;
    private int _snoozeSeconds;

    /// <summary>Interval in minutes, clamped to 5–240 to match the settings control.</summary>
    public int IntervalMinutes
    {
        get => _intervalSeconds / PauseIdleSeconds;
        // For example, 300 is clamped to 240 minutes, which is 14400 seconds.
        set => _intervalSeconds = Math.Clamp(value, 5, 240) * PauseIdleSeconds;
    }

    /// <summary>
    /// Advances the accumulator by the wall time since the previous call and returns a snapshot
    /// against the supplied idle reading.
    /// </summary>
    public BreakReminderSnapshot Update(IdleState idle, DateTimeOffset now)
    {
        if (!idle.IsAvailable)
        {
            // Moving the last tick forward means the stretch with no idle reading is never
            // credited later.
            _lastTick = now;
            return new BreakReminderSnapshot(false, _activeSeconds, EffectiveIntervalSeconds, 0, false, false);
        }

        if (idle.Seconds >= ResetIdleSeconds)
        {
            _activeSeconds = 0;
            _snoozeSeconds = 0;
            _lastTick = now;
            // The snooze was just cleared, so the plain interval equals the effective one.
            return new BreakReminderSnapshot(true, 0, _intervalSeconds, idle.Seconds, false, true);
        }

        // Skip the stretch while paused (the first tick after a lock, say, which would otherwise
        // credit the whole locked interval to the break). Cap the credited gap so a PC that
        // resumes from standby doesn't dump hours of active time into a single snapshot.
        if (_lastTick is { } last)
        {
            // A gap of zero or less, as after a clock moving back, credits nothing. A gap over 120
            // s also credits nothing at all; it is not cut down to 120.
            var gap = (int)Math.Round((now - last).TotalSeconds);
            if (gap is > 0 and <= 120 && idle.Seconds < PauseIdleSeconds)
            {
                _activeSeconds += gap;
            }
        }

        // The last tick always moves forward, even when nothing was credited, so a paused stretch
        // is dropped rather than saved up.
        _lastTick = now;

        var interval = EffectiveIntervalSeconds;
        return new BreakReminderSnapshot(
            true,
            _activeSeconds,
            interval,
            idle.Seconds,
            IsBreakDue: _activeSeconds >= interval,
            IsAway: idle.Seconds >= PauseIdleSeconds);
    }

    /// <summary>Starts the countdown afresh, as after taking a break.</summary>
    public void Reset(DateTimeOffset now)
    {
        _activeSeconds = 0;
        _snoozeSeconds = 0;
        _lastTick = now;
    }

    /// <summary>
    /// Postpones the reminder by 1 to 60 minutes.
    /// </summary>
    /// <remarks>
    /// Mid-interval the snooze is added directly, so "10 minutes" buys 10 more minutes of work.
    /// Once the break is already due we can't rewind activity seconds that already passed — the
    /// snooze is instead expressed as an extension of the interval, which makes
    /// <see cref="BreakReminderSnapshot.RemainingSeconds"/> count down the snooze length from now.
    /// </remarks>
    public void Snooze(int minutes, DateTimeOffset now)
    {
        // The minutes are clamped to 1–60, so 10 minutes becomes 600 seconds.
        var seconds = Math.Clamp(minutes, 1, PauseIdleSeconds) * PauseIdleSeconds;
        var interval = EffectiveIntervalSeconds;
        if (_activeSeconds >= interval)
        {
            // This replaces any earlier snooze. Example: interval 2700, active 2800, 10 minutes
            // gives 2800 − 2700 + 600 = 700, an effective interval of 3400 and 600 s remaining.
            _snoozeSeconds = _activeSeconds - _intervalSeconds + seconds;
        }
        else
        {
            // Repeated snoozes mid-interval stack.
            _snoozeSeconds += seconds;
        }

        _lastTick = now;
    }

    /// <summary>User interval plus any outstanding snooze, the number the tile actually counts down.</summary>
    private int EffectiveIntervalSeconds => _intervalSeconds + _snoozeSeconds;
}
