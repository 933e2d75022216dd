using System.Net;
using Jaltatec.Core.Finance;
using Xunit;

namespace Jaltatec.Tests.Services;

public sealed class YahooFinanceServiceTests
{
    private const string Chart = """
        {"chart":{"result":[{"meta":{"currency":"BRL","symbol":"PETR4.SA","longName":"Petrobras","instrumentType":"EQUITY",
          "regularMarketPrice":38.5,"previousClose":35.0,"chartPreviousClose":30.0,"regularMarketDayHigh":39,"regularMarketDayLow":37,
          "regularMarketVolume":1200000,"fiftyTwoWeekHigh":42,"fiftyTwoWeekLow":30,"regularMarketTime":1735787045},
          "timestamp":[1735787000,1735787300,1735787600],"indicators":{"quote":[{"close":[38.1,null,38.5]}]}}],"error":null}}
        """;

    [Fact]
    public async Task QuotesSearchAndWatchlistAsTheWidgetUsesThem()
    {
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/v8/finance/chart/PETR4.SA" => StubHandler.Json(Chart),
            "/v1/finance/search" => StubHandler.Json("""{"quotes":[{"symbol":"btc-usd","shortname":"Bitcoin USD","quoteType":"CRYPTOCURRENCY","exchDisp":"CCC"}]}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        // As the coordinator creates it; the handler answers in place of Yahoo.
        var service = new YahooFinanceService(new HttpClient(handler));

        var day = await service.GetQuoteAsync(" petr4.sa ", FinanceRange.Day, default);
        Assert.Equal(("PETR4.SA", "Petrobras", FinanceAssetKind.Stock, 35.0), (day.Symbol, day.Name, day.Kind, day.PreviousClose));
        Assert.Equal(10, day.ChangePercent, 6);
        Assert.Equal([38.1, 38.5], day.Points.Select(p => p.Price));
        Assert.Contains("range=1d", handler.Requests[0].Request.RequestUri!.Query);

        // Longer ranges compare with the close before the range.
        var month = await service.GetQuoteAsync("PETR4.SA", FinanceRange.Month, default);
        Assert.Equal(30.0, month.PreviousClose);
        Assert.Contains("range=1mo", handler.Requests[1].Request.RequestUri!.Query);

        var found = Assert.Single(await service.SearchAsync("bitcoin", default));
        Assert.Equal(new FinanceSearchResult("BTC-USD", "Bitcoin USD", FinanceAssetKind.Crypto, "CCC"), found);

        using var folder = new TempFolder();
        var store = new JsonFinanceWatchlistStore(Path.Combine(folder.Path, JsonFinanceWatchlistStore.FileName));
        store.Save([new FinanceWatchItem("PETR4.SA", "Petrobras"), new FinanceWatchItem("btc-usd")]);
        Assert.Equal(["PETR4.SA", "BTC-USD"], store.Load().Select(item => item.Symbol));
    }

    [Fact]
    public async Task FailuresCarryTheCodesTheWidgetSortsBy()
    {
        static async Task<FinanceServiceException> Failure(HttpResponseMessage answer) =>
            await Assert.ThrowsAsync<FinanceServiceException>(() =>
                new YahooFinanceService(new HttpClient(new StubHandler(_ => answer)), "http://127.0.0.1:9")
                    .GetQuoteAsync("NOPE", FinanceRange.Day, default));

        var unknown = await Failure(StubHandler.Json(
            """{"chart":{"result":null,"error":{"code":"Not Found","description":"No data found, symbol may be delisted"}}}""",
            HttpStatusCode.NotFound));
        Assert.Equal("symbol", unknown.Code);

        var limited = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90));
        var rate = await Failure(limited);
        Assert.Equal(("rate", TimeSpan.FromSeconds(90)), (rate.Code, rate.RetryAfter));

        // A malformed answer is neither an unknown symbol nor a rate limit: the widget shows offline.
        Assert.Equal("invalid", (await Failure(StubHandler.Json("{\"chart\":"))).Code);
        Assert.Equal("http", (await Failure(new HttpResponseMessage(HttpStatusCode.BadGateway))).Code);
        Assert.Null(FinanceWatchlist.NormalizeSymbol("no spaces"));
    }
}
