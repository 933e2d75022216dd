using System.Net;
using System.Text;
using Jaltatec.Core.AiUsage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Jaltatec.Tests.Services;

public sealed class AiUsageServiceTests : IDisposable
{
    private readonly TempFolder _home = new();

    public void Dispose() => _home.Dispose();

    private static string Jwt(string payloadJson) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    private void SignInEverywhere()
    {
        _home.File(".codex/auth.json", $$$"""{"tokens":{"access_token":"codex-token","account_id":"acc-1","id_token":"{{{Jwt("""{"email":"dev@example.org"}""")}}}"}}""");
        _home.File(".claude/.credentials.json", """{"claudeAiOauth":{"accessToken":"claude-token","subscriptionType":"max"}}""");
        var now = DateTimeOffset.UtcNow.ToString("O");
        _home.File(".claude/projects/p/session.jsonl",
            "{\"timestamp\":\"" + now + "\",\"requestId\":\"r1\",\"message\":{\"id\":\"m1\",\"usage\":{\"input_tokens\":100,\"output_tokens\":50}}}\n");
        var database = _home.File(".config/Cursor/User/globalStorage/state.vscdb");
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE ItemTable (key TEXT UNIQUE ON CONFLICT REPLACE, value BLOB); "
            + "INSERT INTO ItemTable VALUES ('cursorAuth/accessToken', $token), ('cursorAuth/cachedEmail', 'c@example.org');";
        command.Parameters.AddWithValue("$token", Jwt("""{"sub":"auth0|user_9"}"""));
        command.ExecuteNonQuery();
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request) => request.RequestUri!.AbsolutePath switch
    {
        "/backend-api/wham/usage" => StubHandler.Json("""{"plan_type":"plus","rate_limit":{"primary_window":{"used_percent":42,"reset_after_seconds":600,"limit_window_seconds":18000}}}"""),
        "/api/oauth/usage" => StubHandler.Json("""{"five_hour":{"utilization":10},"seven_day":{"utilization":55}}"""),
        "/api/usage-summary" => StubHandler.Json("""{"membershipType":"pro","individualUsage":{"plan":{"used":50,"limit":200}}}"""),
        "/copilot_internal/user" => StubHandler.Json("""{"copilot_plan":"individual","quota_snapshots":{"premium_interactions":{"percent_remaining":80}}}"""),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound)
    };

    [Fact]
    public async Task EachSignedInProviderIsFetchedAndParsedWithLocalTokenCounts()
    {
        SignInEverywhere();
        var handler = new StubHandler(Answer);
        // As the coordinator creates it (HttpClient and the GitHub token reader), with the home
        // folder of this test.
        var service = new AiUsageService(new HttpClient(handler), () => "gh-token", homeDirectory: _home.Path);
        var extra = new AiAccount { Provider = "codex", Label = "Work", Home = Path.Combine(_home.Path, ".codex-work") };

        var snapshot = await service.FetchAllAsync(["codex", "claude", "cursor", "copilot", "nope"], [extra]);

        Assert.Equal(["claude", "codex", "copilot", "cursor"], snapshot.Providers.Keys.Order());
        var codex = snapshot.Providers["codex"];
        Assert.True(codex.Ok);
        Assert.Equal((42.0, "dev@example.org", "Plus"), (codex.PrimaryWindow!.UsedPercent, codex.Account, codex.Plan));
        Assert.Equal([".codex", "Work"], codex.Accounts!.Select(a => a.Label));
        Assert.False(codex.Accounts![1].Snapshot.Ok);

        var claude = snapshot.Providers["claude"];
        Assert.Equal([10.0, 55.0], claude.Windows.Select(w => w.UsedPercent));
        Assert.Equal("Max", claude.Plan);
        Assert.Equal(150, claude.Cost!.TodayTokens);

        Assert.Equal((25.0, "Pro", "c@example.org"), (snapshot.Providers["cursor"].PrimaryWindow!.UsedPercent, snapshot.Providers["cursor"].Plan, snapshot.Providers["cursor"].Account));
        Assert.Equal(20.0, snapshot.Providers["copilot"].PrimaryWindow!.UsedPercent);

        var codexRequest = handler.Requests.Single(r => r.Request.RequestUri!.AbsolutePath == "/backend-api/wham/usage").Request;
        Assert.Equal(("chatgpt.com", "codex-token"), (codexRequest.RequestUri!.Host, codexRequest.Headers.Authorization!.Parameter));
        Assert.Contains("user_9%3A%3A", handler.Requests.Single(r => r.Request.RequestUri!.AbsolutePath == "/api/usage-summary").Request.Headers.GetValues("Cookie").Single());
        Assert.Equal("gh-token", handler.Requests.Single(r => r.Request.RequestUri!.Host == "api.github.com").Request.Headers.Authorization!.Parameter);
    }

    [Fact]
    public async Task FailuresBecomeErrorSnapshotsNotExceptions()
    {
        SignInEverywhere();
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/backend-api/wham/usage" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            "/api/oauth/usage" => StubHandler.Json("{\"five_hour\":"),
            _ => throw new HttpRequestException("offline")
        });
        var service = new AiUsageService(new HttpClient(handler), () => null, "http://127.0.0.1:9", _home.Path);

        var snapshot = await service.FetchAllAsync(["codex", "claude", "gemini", "cursor"]);

        Assert.All(snapshot.Providers.Values, provider => Assert.False(provider.Ok));
        Assert.Contains("sign in", snapshot.Providers["codex"].ErrorMessage);
        Assert.Contains("could not be read", snapshot.Providers["claude"].ErrorMessage);
        Assert.Contains("oauth_creds.json", snapshot.Providers["gemini"].ErrorMessage);
        Assert.Contains("could not be reached", snapshot.Providers["cursor"].ErrorMessage);
        Assert.All(handler.Requests, r => Assert.Equal("127.0.0.1", r.Request.RequestUri!.Host));
    }
}
