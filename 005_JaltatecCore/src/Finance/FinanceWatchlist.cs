using System.Globalization;
using System.Text.RegularExpressions;

namespace Jaltatec.Core.Finance;

/// <summary>Symbol and number formatting shared by the finance widget, its popover and store.</summary>
public static partial class FinanceWatchlist
{
    /// <summary>
    /// Trimmed and upper-cased ticker ("petr4.sa" gives "PETR4.SA", "btc-usd" gives "BTC-USD",
    /// "eurusd=x" gives "EURUSD=X", "^bvsp" gives "^BVSP"); null when it is blank, longer than
    /// 24 characters or holds anything else than letters, digits and . - = ^.
    /// </summary>
    public static string? NormalizeSymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }

        var value = symbol.Trim().ToUpperInvariant();
        return SymbolPattern().IsMatch(value) ? value : null;
    }

    /// <summary>
    /// The price with the currency's symbol in the current culture's number format: two decimals,
    /// four below 1 (crypto and forex quotes), none of the currency when it is unknown.
    /// </summary>
    public static string FormatPrice(double price, string currency)
    {
        var decimals = Math.Abs(price) is > 0 and < 1 ? 4 : 2;
        var number = price.ToString("N" + decimals, CultureInfo.CurrentCulture);
        // Yahoo marks London quotes in pence as "GBp", which upper-casing would turn into pounds.
        if (currency?.Trim() is "GBp" or "GBX")
        {
            return number + "p";
        }

        var code = currency?.Trim().ToUpperInvariant() ?? string.Empty;
        return code switch
        {
            "" => number,
            "USD" => "$" + number,
            "BRL" => "R$ " + number,
            "EUR" => "€" + number,
            "GBP" => "£" + number,
            "JPY" => "¥" + number,
            _ => number + " " + code
        };
    }

    /// <summary>Signed, two decimals: 1.234 gives "+1.23%", -0.5 gives "-0.50%".</summary>
    public static string FormatPercent(double percent) =>
        (percent >= 0 ? "+" : string.Empty) + percent.ToString("N2", CultureInfo.CurrentCulture) + "%";

    /// <summary>Large counts with a suffix: 1 234 gives "1.2K", 5 600 000 "5.6M", 7.1e9 "7.1B".</summary>
    public static string FormatCompact(double value)
    {
        var magnitude = Math.Abs(value);
        var (scaled, suffix) = magnitude switch
        {
            >= 1e12 => (value / 1e12, "T"),
            >= 1e9 => (value / 1e9, "B"),
            >= 1e6 => (value / 1e6, "M"),
            >= 1e3 => (value / 1e3, "K"),
            _ => (value, string.Empty)
        };
        return scaled.ToString(suffix.Length == 0 ? "N0" : "0.#", CultureInfo.CurrentCulture) + suffix;
    }

    [GeneratedRegex("^[A-Z0-9.\\-=^]{1,24}$")]
    private static partial Regex SymbolPattern();
}
