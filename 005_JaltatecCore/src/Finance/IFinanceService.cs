namespace Jaltatec.Core.Finance;

/// <summary>Quotes and symbol search for the finance widget.</summary>
public interface IFinanceService
{
    Task<FinanceQuote> GetQuoteAsync(string symbol, FinanceRange range, CancellationToken ct);

    Task<IReadOnlyList<FinanceSearchResult>> SearchAsync(string query, CancellationToken ct);
}

public enum FinanceAssetKind
{
    Stock,
    Crypto,
    Forex,
    Other,
}

/// <summary>Chart range of a quote's points.</summary>
public enum FinanceRange
{
    Day,
    Week,
    Month,
    Year,
}

public sealed record FinanceSearchResult(string Symbol, string Name, FinanceAssetKind Kind, string? Exchange);
