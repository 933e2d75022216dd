/*
 * Formats byte counts by dividing by 1024 up to terabytes. GB and TB keep one decimal and smaller
 * units show whole numbers, so 1600 bytes shows as 2 KB.
 */
namespace Jaltatec.Core.Models;

public static class ByteFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string Format(
        ulong bytes,
        System.Globalization.CultureInfo? culture = null)
    {
        culture ??= System.Globalization.CultureInfo.CurrentCulture;
        double value = bytes;
        int u = 0;
        while (value >= 1024 && u < Units.Length - 1) { value /= 1024; u++; }
        var decimals = u >= 3 ? "0.0" : "0";
        return value.ToString(decimals, culture) + " " + Units[u];
    }
}
