using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Jaltatec.Core.Finance;

/// <summary>
/// Quotes, charts and symbol search from Yahoo Finance's public chart and search endpoints
/// (<see cref="DefaultBaseUrl"/>, or <see cref="BaseUrlVariable"/> when set). Failures are
/// <see cref="FinanceServiceException"/>: "symbol" for an unknown symbol, "rate" for HTTP 429,
/// "network", "http" or "invalid" otherwise (the widget shows those as offline).
/// </summary>
public sealed class YahooFinanceService : IFinanceService
{
    public const string DefaultBaseUrl = "https://query1.finance.yahoo.com";
    public const string BaseUrlVariable = "JALTATEC_FINANCE_URL";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public YahooFinanceService(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        var fromEnv = Environment.GetEnvironmentVariable(BaseUrlVariable);
        // An explicit base URL wins over the variable. The trailing slash is removed so that paths
        // join with exactly one slash.
        _baseUrl = (baseUrl ?? (string.IsNullOrWhiteSpace(fromEnv) ? DefaultBaseUrl : fromEnv.Trim())).TrimEnd('/');
    }

    public async Task<FinanceQuote> GetQuoteAsync(string symbol, FinanceRange range, CancellationToken ct)
    {
        // Bad input fails as "symbol" before any request is made, so only that row fails.
        var normalized = FinanceWatchlist.NormalizeSymbol(symbol)
            ?? throw new FinanceServiceException("symbol", $"\"{symbol}\" is not a symbol.");
        // Day, with 5-minute points, is also what any unlisted range value gets.
        var (rangeText, interval) = range switch
        {
            FinanceRange.Week => ("5d", "30m"),
            FinanceRange.Month => ("1mo", "1d"),
            FinanceRange.Year => ("1y", "1wk"),
            _ => ("1d", "5m")
        };
        // Escaped because = and ^ in symbols are not plain URL path characters.
        using var document = await GetJsonAsync(
            $"v8/finance/chart/{Uri.EscapeDataString(normalized)}?range={rangeText}&interval={interval}&includePrePost=false",
            ct).ConfigureAwait(false);
        var chart = Property(document.RootElement, "chart");
        // An error object means an unknown symbol even when the status was a success.
        if (Property(chart, "error") is { ValueKind: JsonValueKind.Object } error)
        {
            throw new FinanceServiceException("symbol", Text(error, "description") ?? $"No data for {normalized}.");
        }

        if (Property(chart, "result") is not { ValueKind: JsonValueKind.Array } results
            || results.GetArrayLength() == 0
            || Property(results[0], "meta") is not { ValueKind: JsonValueKind.Object } meta)
        {
            throw new FinanceServiceException("invalid", "The chart answer has no result.");
        }

        var result = results[0];
        // A missing price counts as an unknown symbol, not as a malformed answer.
        var price = Number(meta, "regularMarketPrice")
            ?? throw new FinanceServiceException("symbol", $"No price for {normalized}.");
        // Over a day the change is against the last close; over longer ranges against the close
        // before the range began.
        var previous = (range == FinanceRange.Day ? Number(meta, "previousClose") : null)
            ?? Number(meta, "chartPreviousClose")
            ?? price;

        var points = new List<FinancePoint>();
        if (Property(result, "timestamp") is { ValueKind: JsonValueKind.Array } times
            && Property(result, "indicators") is { } indicators
            && Property(indicators, "quote") is { ValueKind: JsonValueKind.Array } quotes
            && quotes.GetArrayLength() > 0
            && Property(quotes[0], "close") is { ValueKind: JsonValueKind.Array } closes)
        {
            // Times and closes are paired by index, and entries beyond the shorter array are
            // ignored.
            var count = Math.Min(times.GetArrayLength(), closes.GetArrayLength());
            for (var i = 0; i < count; i++)
            {
                // Yahoo leaves null closes for intervals without trades.
                if (times[i].TryGetInt64(out var time) && closes[i].ValueKind == JsonValueKind.Number)
                {
                    points.Add(new FinancePoint(DateTimeOffset.FromUnixTimeSeconds(time), closes[i].GetDouble()));
                }
            }
        }

        // Names fall back from long to short to the symbol. Without a market time the quote is
        // stamped with the current time.
        return new FinanceQuote(
            Text(meta, "symbol") ?? normalized,
            Text(meta, "longName") ?? Text(meta, "shortName") ?? normalized,
            Text(meta, "currency") ?? string.Empty,
            Kind(Text(meta, "instrumentType")),
            price,
            previous,
            Number(meta, "regularMarketDayHigh"),
            Number(meta, "regularMarketDayLow"),
            Number(meta, "regularMarketVolume"),
            Number(meta, "fiftyTwoWeekHigh"),
            Number(meta, "fiftyTwoWeekLow"),
            points,
            Number(meta, "regularMarketTime") is { } updated
                ? DateTimeOffset.FromUnixTimeSeconds((long)updated)
                : DateTimeOffset.UtcNow);
    }

    public async Task<IReadOnlyList<FinanceSearchResult>> SearchAsync(string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // A blank query returns empty without making a request.
            return [];
        }

        // Asks for at most 8 quotes and no news.
        using var document = await GetJsonAsync(
            $"v1/finance/search?q={Uri.EscapeDataString(query.Trim())}&quotesCount=8&newsCount=0",
            ct).ConfigureAwait(false);
        if (Property(document.RootElement, "quotes") is not { ValueKind: JsonValueKind.Array } quotes)
        {
            throw new FinanceServiceException("invalid", "The search answer has no quotes.");
        }

        var results = new List<FinanceSearchResult>();
        foreach (var quote in quotes.EnumerateArray())
        {
            // Symbols that NormalizeSymbol rejects are skipped, so every result can be stored in
            // the watchlist as it is.
            if (FinanceWatchlist.NormalizeSymbol(Text(quote, "symbol")) is not { } symbol)
            {
                continue;
            }

            results.Add(new FinanceSearchResult(
                symbol,
                Text(quote, "longname") ?? Text(quote, "shortname") ?? symbol,
                Kind(Text(quote, "quoteType")),
                Text(quote, "exchDisp") ?? Text(quote, "exchange")));
        }

        return results;
    }

    private async Task<JsonDocument> GetJsonAsync(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/{path}");
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Jaltatec", "1.0"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpResponseMessage response;
        try
        {
            // Cancellation and HttpClient timeouts are not caught here and reach the caller
            // unchanged.
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new FinanceServiceException("network", "Yahoo Finance could not be reached.", exception);
        }

        using (response)
        {
            // Checked before the body is read, so a 429 is "rate" whatever it contains. A
            // Retry-After date becomes the time left, which is negative once the date has passed.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new FinanceServiceException("rate", "Yahoo Finance is limiting requests.")
                {
                    RetryAfter = response.Headers.RetryAfter?.Delta
                        ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null)
                };
            }

            // The body is parsed even for failing statuses, because an error answer may still
            // carry chart.error.
            JsonDocument? document = null;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (JsonException exception) when (response.IsSuccessStatusCode)
            {
                throw new FinanceServiceException("invalid", "Yahoo Finance answered with something that is not JSON.", exception);
            }
            catch (JsonException)
            {
                // An error page without JSON is judged by its status below.
            }

            if (response.IsSuccessStatusCode)
            {
                // Never null here: for a success status, parsing either produced a document or
                // threw.
                return document!;
            }

            // The chart endpoint answers an unknown symbol with 404 and chart.error.
            using (document)
            {
                var error = document is null ? null : Property(Property(document.RootElement, "chart"), "error");
                if (response.StatusCode == HttpStatusCode.NotFound || error is { ValueKind: JsonValueKind.Object })
                {
                    throw new FinanceServiceException("symbol", error is { } e ? Text(e, "description") ?? "Unknown symbol." : "Unknown symbol.");
                }
            }

            // Every other failing status, with or without JSON, is "http".
            throw new FinanceServiceException("http", $"Yahoo Finance answered {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Case-insensitive. ETFs and mutual funds count as stocks, and missing or unknown types are
    /// Other.
    /// </summary>
    private static FinanceAssetKind Kind(string? type) => type?.ToUpperInvariant() switch
    {
        "EQUITY" or "ETF" or "MUTUALFUND" => FinanceAssetKind.Stock,
        "CRYPTOCURRENCY" => FinanceAssetKind.Crypto,
        "CURRENCY" => FinanceAssetKind.Forex,
        _ => FinanceAssetKind.Other
    };

    /// <summary>
    /// Null for a missing property or a non-object parent, so lookups can be chained without
    /// checks.
    /// </summary>
    private static JsonElement? Property(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property) ? property : null;

    /// <summary>
    /// Empty strings count as missing, so fallbacks such as longName to shortName move on.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value && value.GetString() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Values that are not finite count as missing.
    /// </summary>
    private static double? Number(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetDouble(out var number) && double.IsFinite(number)
            ? number
            : null;
}
