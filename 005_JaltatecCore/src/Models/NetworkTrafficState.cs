/*
 * Models network throughput. TrafficBytes pairs download and upload counters and turns two
 * cumulative readings into per-second rates. RateFormatter scales byte rates into binary units, or
 * bit rates into decimal units, for display. NetworkTrafficState bundles current rates, totals, a
 * rate history and the chosen interface.
 */
namespace Jaltatec.Core.Models;

/// <summary>Cumulative bytes or 8-bit bytes per second.</summary>
public readonly record struct TrafficBytes(ulong Download, ulong Upload)
{
    /// <summary>
    /// Each direction is computed independently, so a wrap or reset on one side does not affect the
    /// other.
    /// </summary>
    public TrafficBytes DeltaSince(TrafficBytes previous) => new(
        Delta(previous.Download, Download),
        Delta(previous.Upload, Upload));

    public TrafficBytes Add(TrafficBytes other) => new(
        Download + other.Download,
        Upload + other.Upload);

    /// <summary>
    /// A zero or negative interval returns zero rates instead of dividing by it.
    /// </summary>
    public (double Download, double Upload) PerSecond(TimeSpan elapsed) =>
        elapsed <= TimeSpan.Zero
            ? (0, 0)
            : (Download / elapsed.TotalSeconds, Upload / elapsed.TotalSeconds);

    /// <summary>Rounds byte-rate components.</summary>
    public static TrafficBytes RoundRates(double download, double upload) =>
        new(RateFormatter.Round(download), RateFormatter.Round(upload));

    private static ulong Delta(ulong previous, ulong current)
    {
        if (current >= previous)
            return current - previous;

        // A drop is treated as wrap-around only when previous was within uint.MaxValue of the top
        // and current is small; for example, previous ulong.MaxValue - 5 and current 10 gives 16.
        // Any other drop, such as a counter reset, yields 0.
        const ulong threshold = ulong.MaxValue - uint.MaxValue;
        return previous >= threshold && current <= uint.MaxValue
                ? unchecked(ulong.MaxValue - previous + 1ul + current)
                : 0;
    }
}

public static class RateFormatter
{
    private static readonly string[] ByteUnits = ["B/s", "KB/s", "MB/s", "GB/s", "TB/s", "PB/s", "EB/s"];
    private static readonly string[] BitUnits = ["bit/s", "kbit/s", "Mbit/s", "Gbit/s", "Tbit/s", "Pbit/s", "Ebit/s"];

    internal static ulong Round(double value)
    {
        var (unit, _) = Scale(value, 1024, ByteUnits.Length);
        // The rounding step is a tenth of the value's binary unit, never under 10. For example,
        // 5000 scales to unit 1024 and step 102.4, rounding to 49 steps = 5017.6, which the cast
        // truncates to 5017. The upper bound is the largest double below 2^64, which keeps the
        // cast in range.
        var display = Math.Max(10d, unit / 10d);
        return (ulong)Math.Clamp(
            Math.Round(value / display) * display,
            0,
            Math.BitDecrement(ulong.MaxValue));
    }

    public static string Format(ulong bytesPerSecond, System.Globalization.CultureInfo? culture = null) =>
        FormatScaled(bytesPerSecond, 1024, ByteUnits, culture);

    public static string FormatBits(ulong bytesPerSecond, System.Globalization.CultureInfo? culture = null) =>
        FormatScaled(bytesPerSecond * 8d, 1000, BitUnits, culture);

    public static string Format(ulong bytesPerSecond, bool bits, System.Globalization.CultureInfo? culture = null) =>
        bits ? FormatBits(bytesPerSecond, culture) : Format(bytesPerSecond, culture);

    /// <summary>Formats a link speed (always decimal bits/second).</summary>
    public static string FormatLinkSpeed(long bitsPerSecond, System.Globalization.CultureInfo? culture = null)
    {
        // Zero or negative link speeds render as a dash.
        if (bitsPerSecond <= 0)
            return "—";
        return FormatScaled(bitsPerSecond, 1000, BitUnits, culture);
    }

    private static string FormatScaled(
        double value,
        int radix,
        string[] units,
        System.Globalization.CultureInfo? culture)
    {
        var (unit, u) = Scale(value, radix, units.Length);
        // The base unit shows whole numbers and larger units one decimal. If rounding reaches the
        // radix, as 1023.96 KB/s rounding to 1024 does, the result becomes 1 of the next unit.
        var scaled = Math.Round(value / unit, u == 0 ? 0 : 1);
        if (scaled >= radix && u < units.Length - 1)
        {
            scaled = 1;
            u++;
        }
        var decimals = u == 0 ? "0" : "0.#";
        return scaled.ToString(decimals, culture ?? System.Globalization.CultureInfo.CurrentCulture)
            + " " + units[u];
    }

    private static (double Unit, int Index) Scale(double value, int radix, int unitCount)
    {
        double unit = 1; int u = 0;
        while (value >= unit * radix && u < unitCount - 1) { unit *= radix; u++; }
        return (unit, u);
    }
}

public sealed record TrafficInterface(string Name, string Type, string IPv4, long LinkBitsPerSecond)
{
    /// <summary>No interface: blank names and no link speed, the starting point of a search.</summary>
    public static TrafficInterface None { get; } = new(string.Empty, string.Empty, string.Empty, 0);
}

public sealed record NetworkTrafficState(
    TrafficBytes Rates,
    TrafficBytes Totals,
    MetricSeries<TrafficBytes> History,
    TrafficInterface? ActiveInterface)
{
    public const int HistoryCapacity = 20;

    public static NetworkTrafficState Empty { get; } = new(
        default,
        default,
        MetricSeries<TrafficBytes>.Empty,
        null);
}
