/*
 * Immutable records for watched symbols, timestamped prices and a quote with its price history.
 * The quote derives its change from Price and PreviousClose.
 */
namespace Jaltatec.Core.Finance;

public sealed record FinanceWatchItem(string Symbol, string? Name = null);

public sealed record FinancePoint(DateTimeOffset Time, double Price);

public sealed record FinanceQuote(
    string Symbol,
    string Name,
    string Currency,
    FinanceAssetKind Kind,
    double Price,
    double PreviousClose,
    double? DayHigh,
    double? DayLow,
    double? Volume,
    double? YearHigh,
    double? YearLow,
    IReadOnlyList<FinancePoint> Points,
    DateTimeOffset UpdatedAt)
{
    public double Change => Price - PreviousClose;
    /// <summary>
    /// A PreviousClose of 0 yields 0 instead of dividing by zero. For example, Price 105 and
    /// PreviousClose 100 give a Change of 5 and 5 percent.
    /// </summary>
    public double ChangePercent => PreviousClose == 0 ? 0 : Change / PreviousClose * 100d;
}
