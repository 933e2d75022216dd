using System.Security.Cryptography;
using System.Text.Json;
using Jaltatec.Core.GoogleAnalytics;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class GoogleAnalyticsTests
{
    /// <summary>
    /// Builds one report row in the Data API's JSON shape, with metric values written as strings.
    /// </summary>
    private static string Row(string[] dimensions, params long[] metrics) => JsonSerializer.Serialize(new
    {
        dimensionValues = dimensions.Select(value => new { value }),
        metricValues = metrics.Select(value => new { value = value.ToString() }),
    });

    /// <summary>
    /// The report order is: current and previous totals, the daily trend, top pages, then one
    /// single-metric row. Expected deltas are users 120 vs 100 = +20%, page views 900 vs 1000 =
    /// -10%, and sessions 200 vs 0 = 100.
    /// </summary>
    private static readonly string Report = $$"""
        { "reports": [
            { "rows": [ {{Row(["current"], 120, 200, 900)}}, {{Row(["previous"], 100, 0, 1000)}} ] },
            { "rows": [ {{Row(["20260429"], 40)}}, {{Row(["20260430"], 80)}} ] },
            { "rows": [ {{Row([""], 300)}}, {{Row(["/docs"], 120)}} ] },
            { "rows": [ {{Row([], 7)}} ] } ] }
        """;

    /// <summary>
    /// Each call makes a fresh 2048-bit key. token_uri points at the local server, so the JWT
    /// exchange lands there.
    /// </summary>
    private static string Account(LocalServer server) => JsonSerializer.Serialize(new
    {
        type = "service_account",
        client_email = "reader@project.iam.gserviceaccount.com",
        private_key = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
        token_uri = new Uri(server.BaseAddress, "token").ToString(),
    });

    [Fact]
    public async Task ReportIsFetchedWithAServiceAccountTokenAndSummarised()
    {
        using var server = new LocalServer((target, _) => target == "/token"
            ? (200, """{ "access_token": "tok-1", "expires_in": 3600 }""")
            : (200, Report));
        var service = new GoogleAnalyticsApiService(server.RedirectingClient());
        var account = Account(server);

        var result = await service.FetchReportAsync(account, "properties/123456", GoogleAnalyticsPeriod.Last7Days);
        await service.FetchReportAsync(account, "123456", GoogleAnalyticsPeriod.Last7Days);

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var report = result.Value;
        Assert.Equal(("123456", 120L, 20d, 200L, 100d, 900L, -10d), (report.PropertyId, report.Users,
            report.UsersDeltaPercent!.Value, report.Sessions, report.SessionsDeltaPercent!.Value, report.PageViews, report.PageViewsDeltaPercent!.Value));
        Assert.Equal(7, report.TodayUsers);
        Assert.Equal(["29/04", "30/04"], report.Trend.Select(point => point.Label));
        Assert.Equal(["/", "/docs"], report.TopPages.Select(page => page.Path));

        // One token exchange serves both reports; the JWT assertion goes to the token_uri.
        Assert.Equal(["/token", "/v1beta/properties/123456:batchRunReports", "/v1beta/properties/123456:batchRunReports"],
            server.Requests.Select(request => request.Target));
        // The token request is a form-encoded JWT bearer grant.
        Assert.StartsWith("grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Ajwt-bearer&assertion=", server.Requests[0].Body);
        Assert.Contains("\"name\":\"current\"", server.Requests[1].Body);
    }

    [Fact]
    public async Task FailuresComeBackAsErrorCodes()
    {
        // This token response has no expires_in.
        using var server = new LocalServer((target, _) => target == "/token"
            ? (200, """{ "access_token": "tok-1" }""")
            : target.EndsWith(":runRealtimeReport") ? (403, "{}") : (200, """{ "reports": [ {} ] }"""));
        var service = new GoogleAnalyticsApiService(server.RedirectingClient());
        var account = Account(server);

        // A non-numeric property id gives property.invalid. Account JSON without a key gives
        // auth.invalid_json. A 403 gives http.403. A report object with no rows gives parse.error.
        Assert.Equal("property.invalid", (await service.FetchRealtimeAsync(account, "abc")).ErrorCode);
        Assert.Equal("auth.invalid_json", (await service.FetchRealtimeAsync("{\"client_email\":\"x\"}", "1")).ErrorCode);
        Assert.Equal("http.403", (await service.TestConnectionAsync(account, "1")).ErrorCode);
        Assert.Equal("parse.error", (await service.FetchReportAsync(account, "1", GoogleAnalyticsPeriod.Today)).ErrorCode);
    }
}
