/*
 * Turns uptime snapshots into display state. UptimeProjection reads an UptimePayload from a ready
 * WidgetSnapshot, formats the duration through UptimeFormatter into compact and detailed
 * Portuguese text, and returns either a new UptimeState or the current instance unchanged.
 * Negative durations are floored to zero before formatting.
 */
using System.Globalization;

namespace Jaltatec.Core.Models;

public sealed record UptimeState(
    bool IsAvailable,
    TimeSpan Uptime,
    DateTimeOffset BootTime,
    string CompactText,
    string DetailText,
    string WindowsVersion)
{
    /// <summary>
    /// Empty is unavailable and uses dash placeholders, so the first ready snapshot always produces
    /// a new state in Project.
    /// </summary>
    public static UptimeState Empty { get; } = new(false, TimeSpan.Zero, default, "—", "—", "");
}

public static class UptimeFormatter
{
    public static string FormatCompact(TimeSpan uptime)
    {
        uptime = uptime < TimeSpan.Zero ? TimeSpan.Zero : uptime;

        // Shows the two largest units, dropping seconds: 1 day 5 hours 12 minutes gives "1d 5h",
        // and 45 minutes gives "45m".
        return uptime.Days > 0
            ? FormattableString.Invariant($"{uptime.Days}d {uptime.Hours}h")
            : uptime.Hours > 0
                ? FormattableString.Invariant($"{uptime.Hours}h {uptime.Minutes}m")
                : FormattableString.Invariant($"{uptime.Minutes}m");
    }

    public static string FormatDetail(TimeSpan uptime)
    {
        uptime = uptime < TimeSpan.Zero ? TimeSpan.Zero : uptime;
        var parts = new List<string>(3);

        if (uptime.Days > 0)
        {
            parts.Add(FormatUnit(uptime.Days, "dia", "dias"));
        }

        if (uptime.Hours > 0)
        {
            parts.Add(FormatUnit(uptime.Hours, "hora", "horas"));
        }

        // Minutes are added when nonzero or when no other unit was, so zero uptime gives "0
        // minutos" and not an empty string, while 2 days 0 hours 0 minutes gives just "2 dias".
        if (uptime.Minutes > 0 || parts.Count == 0)
        {
            parts.Add(FormatUnit(uptime.Minutes, "minuto", "minutos"));
        }

        return string.Join(", ", parts);
    }

    private static string FormatUnit(int value, string singular, string plural) =>
        value.ToString(CultureInfo.InvariantCulture) + " " + (value == 1 ? singular : plural);
}

public sealed record UptimePayload(
    long UptimeMilliseconds,
    DateTimeOffset BootTimeUtc,
    string WindowsVersion);

public static class UptimeProjection
{
    public static UptimeState Project(global::Jaltatec.Widgets.Abstractions.WidgetSnapshot snapshot, UptimeState current)
    {
        // A status other than Ready, or a payload that cannot be read, keeps the previous state.
        if (snapshot.Status != global::Jaltatec.Widgets.Abstractions.WidgetStatus.Ready
            || snapshot.ReadPayload<UptimePayload>() is not { } payload)
        {
            return current;
        }

        var uptime = TimeSpan.FromMilliseconds(Math.Max(0, payload.UptimeMilliseconds));
        var compact = UptimeFormatter.FormatCompact(uptime);
        var detail = UptimeFormatter.FormatDetail(uptime);

        // Returns the same instance while both texts match, so a new record appears only when the
        // displayed minute changes; a different BootTime or WindowsVersion alone does not replace
        // the state.
        if (current.IsAvailable
            && compact == current.CompactText
            && detail == current.DetailText)
        {
            return current;
        }

        return new UptimeState(
            IsAvailable: true,
            Uptime: uptime,
            BootTime: payload.BootTimeUtc.ToLocalTime(),
            CompactText: compact,
            DetailText: detail,
            WindowsVersion: payload.WindowsVersion);
    }
}
