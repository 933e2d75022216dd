using System.Globalization;

namespace Jaltatec.Core.AiUsage;

/// <summary>Pure formatting helpers for the AI usage widget — no IO.</summary>
public static class AiUsageFormatting
{
    /// <summary>Clamps a percentage to 0–100; non-finite values become 0.</summary>
    public static int ClampPercent(double value)
    {
        return double.IsFinite(value) ? (int)Math.Clamp(Math.Round(value), 0, 100) : 0;
    }

    /// <summary>Pace of a window from the remaining time to reset, length of the window and how much of it is used.</summary>
    public static AiPaceInfo ComputePace(double usedPercent, double? resetAfterSeconds, double? windowSeconds)
    {
        // A missing or non-positive reset time or window gives no pace.
        if (resetAfterSeconds is not > 0 || windowSeconds is not > 0)
        {
            return new AiPaceInfo(AiPaceKind.None, 0, LastsToReset: true);
        }

        var elapsed = windowSeconds.Value - resetAfterSeconds.Value;
        // A reset further away than the window length leaves no elapsed time to measure.
        if (elapsed <= 0)
        {
            return new AiPaceInfo(AiPaceKind.None, 0, LastsToReset: true);
        }

        var elapsedRatio = Math.Clamp(elapsed / windowSeconds.Value, 0.0, 1.0);
        // Below 3% of the window elapsed, no pace is reported, since dividing by so small a ratio
        // would swing wildly.
        if (elapsedRatio < 0.03)
        {
            return new AiPaceInfo(AiPaceKind.None, 0, LastsToReset: true);
        }

        var pacePercent = elapsedRatio * 100.0;
        // With a window of 18000 s and reset after 12600 s, elapsed is 5400 s, ratio 0.3 and pace
        // 30. Used 42 gives delta 12 (Ahead), and 42 / 0.3 = 140 > 100, so LastsToReset is false.
        var delta = (int)Math.Round(usedPercent - pacePercent);
        var lastsToReset = usedPercent / elapsedRatio <= 100.0;
        // Within ±4 points counts as on track. Exactly -5 is Behind and exactly 5 is Ahead.
        var kind = delta <= -5 ? AiPaceKind.Behind : delta >= 5 ? AiPaceKind.Ahead : AiPaceKind.OnTrack;
        return new AiPaceInfo(kind, delta, lastsToReset);
    }

    /// <summary>Formats a remaining duration as <c>45m</c>, <c>2h 15m</c>, <c>3d 4h</c>. Empty when unknown.</summary>
    public static string FormatResetDuration(double? seconds)
    {
        if (seconds is not { } value || !double.IsFinite(value) || value <= 0)
        {
            return string.Empty;
        }

        // Rounds to whole minutes with a minimum of 1, so 20 s shows "1m". 90061 s gives 1501 min,
        // shown as "1d 1h", with minutes dropped once days appear.
        var totalMinutes = (int)Math.Max(1, Math.Round(value / 60.0));
        var days = totalMinutes / 1440;
        var hours = (totalMinutes % 1440) / 60;
        var minutes = totalMinutes % 60;
        if (days > 0)
        {
            return hours > 0 ? $"{days}d {hours}h" : $"{days}d";
        }

        if (hours > 0)
        {
            return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
        }

        return $"{minutes}m";
    }

    /// <summary>Compact token count: <c>340</c>, <c>12.4K</c>, <c>1.2M</c>, <c>3.4B</c>.</summary>
    public static string FormatCompactTokens(long tokens)
    {
        // One decimal with a trailing zero dropped: 12400 becomes "12.4K" and 2000000 becomes
        // "2M".
        if (tokens >= 1_000_000_000)
        {
            return (tokens / 1_000_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "B";
        }

        if (tokens >= 1_000_000)
        {
            return (tokens / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        }

        if (tokens >= 1_000)
        {
            return (tokens / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";
        }

        return tokens.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always uses a dot and two places, so 3.456 becomes "$3.46".
    /// </summary>
    public static string FormatUsd(double amount) => "$" + amount.ToString("0.00", CultureInfo.InvariantCulture);
}
