namespace Jaltatec.Core.Models;

/// <summary>
/// Point-in-time view of the break reminder. <see cref="IsBreakDue"/> turns true once the
/// active time reaches the interval.
/// </summary>
/// <remarks>
/// <see cref="ActiveSeconds"/> only accumulates while the user is active, so the timer pauses
/// while the user is idle and resumes where it left off. <see cref="IsAway"/> reports that the
/// user has been idle long enough for the timer to pause.
/// </remarks>
public sealed record BreakReminderSnapshot(
    bool IsAvailable,
    int ActiveSeconds,
    int IntervalSeconds,
    int IdleSeconds,
    bool IsBreakDue,
    bool IsAway)
{
    /// <summary>Seconds left before the next break is due, never negative.</summary>
    public int RemainingSeconds => Math.Max(0, IntervalSeconds - ActiveSeconds);

    /// <summary>Fraction of the interval elapsed, clamped to 0–1, for a progress bar.</summary>
    public double Progress => IntervalSeconds > 0
        ? Math.Clamp(ActiveSeconds / (double)IntervalSeconds, 0, 1)
        : 0;
}
