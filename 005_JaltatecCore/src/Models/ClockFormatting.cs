using System.Globalization;

namespace Jaltatec.Core.Models;

/// <summary>
/// Converts <see cref="ClockOptions"/> into the text the bar and the popover
/// show.
/// </summary>
public static class ClockFormatting
{
    public static string Time(DateTime date, ClockOptions options, CultureInfo culture)
    {
        var format = options.Use12HourTime
            ? (options.ShowSeconds ? "h:mm:ss tt" : "h:mm tt")
            : (options.ShowSeconds ? "HH:mm:ss" : "HH:mm");
        return date.ToString(format, culture);
    }

    public static bool IsValidCustomFormat(string format)
    {
        // Long or control-bearing formats are refused before formatting is tried. Any rejected
        // format makes Date fall back to "dd MMM".
        if (string.IsNullOrWhiteSpace(format)
            || format.Length > 80
            || format.Any(char.IsControl))
        {
            return false;
        }

        try
        {
            // A FormatException here is the only sign the pattern cannot be used. The output
            // itself is thrown away.
            DateTime.Today.ToString(format, CultureInfo.InvariantCulture);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string Date(DateTime date, ClockOptions options, CultureInfo culture)
    {
        var pattern = options.DatePreset switch
        {
            ClockDatePreset.Numeric => "dd/MM",
            ClockDatePreset.NumericWithYear => "dd/MM/yyyy",

            // Portuguese gets "d de MMMM" instead of the culture's month-day pattern.
            ClockDatePreset.Long when culture.TwoLetterISOLanguageName == "pt" => "d 'de' MMMM",
            ClockDatePreset.Long => culture.DateTimeFormat.MonthDayPattern,
            ClockDatePreset.Custom when IsValidCustomFormat(options.CustomDateFormat) => options.CustomDateFormat,
            _ => "dd MMM",
        };

        var text = date.ToString(pattern, culture);
        // A custom format decides on its own whether to show a weekday. Long gets the full name
        // followed by a comma, and every other preset gets the short name.
        if (options.ShowWeekday && options.DatePreset != ClockDatePreset.Custom)
        {
            var weekday = date.ToString(
                options.DatePreset == ClockDatePreset.Long ? "dddd" : "ddd",
                culture);
            text = options.DatePreset == ClockDatePreset.Long
                ? $"{weekday}, {text}"
                : $"{weekday} {text}";
        }

        return text;
    }

    /// <summary>
    /// The bar text. A legacy format, when supplied, takes precedence over
    /// the layout.
    /// </summary>
    public static string Bar(
        DateTime now,
        ClockOptions options,
        CultureInfo culture,
        string? legacyFormat = null)
    {
        string text;
        if (legacyFormat is not null)
        {
            text = now.ToString(legacyFormat, culture);
        }
        else
        {
            text = options.Layout switch
            {
                ClockLayout.Date => Date(now, options, culture),
                ClockLayout.Inline => $"{Time(now, options, culture)} · {Date(now, options, culture)}",
                ClockLayout.Stacked => $"{Time(now, options, culture)}\n{Date(now, options, culture)}",
                _ when options.ShowWeekday => $"{now.ToString("ddd", culture)} {Time(now, options, culture)}",
                _ => Time(now, options, culture),
            };
        }

        // Always two digits, so ISO week 5 reads "05".
        return options.ShowWeekNumber
            ? $"{text} · {Localization.Strings.Get("clock.weekPrefix")}" +
              $"{ISOWeek.GetWeekOfYear(now):00}"
            : text;
    }

    /// <summary>
    /// Whether the bar text changes within a minute and so needs a refresh
    /// every second; a custom date format is tested for seconds.
    /// </summary>
    public static bool BarShowsSeconds(ClockOptions options, CultureInfo culture) =>
        options.Layout != ClockLayout.Date
        && options.ShowSeconds
        || (options.Layout is ClockLayout.Date or ClockLayout.Inline or ClockLayout.Stacked
            && options.DatePreset == ClockDatePreset.Custom
            && IsValidCustomFormat(options.CustomDateFormat)
            && CustomDateShowsSeconds(options.CustomDateFormat, culture));

    /// <summary>
    /// A custom date format shows seconds when two readings a second apart
    /// differ there, which catches the seconds and fraction tokens.
    /// </summary>
    private static bool CustomDateShowsSeconds(string format, CultureInfo culture)
    {
        // The date is arbitrary. Adding 1.111 s moves 12.345 s to 13.456 s but stays within the
        // same minute, so only second and fraction tokens change the text.
        var first = new DateTime(2026, 11, 27, 18, 0, 12, 345, DateTimeKind.Local);
        return first.ToString(format, culture) != first.AddSeconds(1.111).ToString(format, culture);
    }

    /// <summary>
    /// Delay until just after the next minute boundary.
    /// </summary>
    public static TimeSpan UntilNextMinute(DateTime now) =>
        TimeSpan.FromTicks(
            TimeSpan.TicksPerMinute
            - now.Ticks % TimeSpan.TicksPerMinute)
        + TimeSpan.FromMilliseconds(50);
}
