using System.Text.Json.Serialization;

namespace Jaltatec.Core.Models;

/// <summary>
/// Settings for the clock: its layout, the date preset, how the time is
/// written and the extra zones of the popover.
/// </summary>
public sealed record ClockOptions
{
    /// <summary>
    /// Defaults to the time alone, written HH:mm; FromLegacy returns these same defaults for any
    /// format it does not know.
    /// </summary>
    public ClockLayout Layout { get; init; } = ClockLayout.Time;

    public ClockDatePreset DatePreset { get; init; } = ClockDatePreset.NumericWithYear;

    /// <summary>DateTime.ToString format for the Custom preset.</summary>
    public string CustomDateFormat { get; init; } = "dd/MM/yyyy";

    /// <summary>Render the time with h:mm tt instead of HH:mm.</summary>
    public bool Use12HourTime { get; init; }

    /// <summary>
    /// Ignored by the Date layout, which renders no time. Elsewhere it makes BarShowsSeconds true,
    /// so the bar refreshes every second.
    /// </summary>
    public bool ShowSeconds { get; init; }

    /// <summary>Prefix the date with its weekday name.</summary>
    public bool ShowWeekday { get; init; }

    /// <summary>Append the ISO 8601 week number to the bar text.</summary>
    public bool ShowWeekNumber { get; init; }

    public bool UseSemibold { get; init; }

    public bool ShowIcon { get; init; }

    /// <summary>
    /// The only flag that defaults to true.
    /// </summary>
    public bool EnablePopover { get; init; } = true;

    /// <summary>Extra time zones shown in the popover.</summary>
    public string Zone1 { get; init; } = "";

    /// <summary>
    /// Blank entries, and duplicates that differ only in case, are dropped by TimeZoneIds, so an
    /// empty zone is never shown.
    /// </summary>
    public string Zone2 { get; init; } = "";

    public string Zone3 { get; init; } = "";

    /// <summary>
    /// Options that reproduce a legacy clock format string; an unknown
    /// format gets the defaults.
    /// </summary>
    public static ClockOptions FromLegacy(string format) => format switch
    {
        "HH:mm:ss" => new ClockOptions { ShowSeconds = true },
        "ddd HH:mm" => new ClockOptions { ShowWeekday = true },
        "dd/MM HH:mm" => new ClockOptions { Layout = ClockLayout.Inline, DatePreset = ClockDatePreset.Numeric },
        _ => new ClockOptions(),
    };

    /// <summary>
    /// The configured popover zones, distinct ignoring case and without blanks.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> TimeZoneIds => new[] { Zone1, Zone2, Zone3 }
        .OfType<string>()
        .Where(id => !string.IsNullOrWhiteSpace(id))
        .Distinct(StringComparer.OrdinalIgnoreCase);
}
