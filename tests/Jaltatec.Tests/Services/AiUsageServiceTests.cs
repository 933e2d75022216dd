using System.Net;
using System.Text;
using System.Text.Json;
using Jaltatec.Core.AiUsage;
using Jaltatec.Tests.Core;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Jaltatec.Tests.Services;

// The token scanner finds this computer's logs from HOME, CODEX_HOME and CLAUDE_CONFIG_DIR, which
// point at the test's folder while these tests run alone.
[Collection(CoreCollection.Name)]
public sealed class AiUsageServiceTests : IDisposable
{
    /// <summary>
    /// Values are kept as they were, null for unset ones, and put back in Dispose.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new[] { "HOME", "CODEX_HOME", "CLAUDE_CONFIG_DIR" }
        .ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly TempFolder _home = new();
    // The service's clock, in whole seconds so that absolute reset times give exact second counts.
    private readonly DateTimeOffset _now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    public AiUsageServiceTests()
    {
        Environment.SetEnvironmentVariable("HOME", _home.Path);
        // With both cleared, the default folders under the fake HOME are used.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", null);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        _home.Dispose();
    }

    /// <summary>
    /// The middle segment is base64url: padding stripped, and + and / swapped for - and _.
    /// </summary>
    private static string Jwt(string payloadJson) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Writes credentials for Codex, Claude and Cursor under the fake home. The Claude session log
    /// has 100 + 50 = 150 tokens today, asserted later as TodayTokens.
    /// </summary>
    private void SignInEverywhere()
    {
        _home.File(".codex/auth.json", $$$"""{"tokens":{"access_token":"codex-token","account_id":"acc-1","id_token":"{{{Jwt("""{"email":"dev@example.org"}""")}}}"}}""");
        _home.File(".claude/.credentials.json", """{"claudeAiOauth":{"accessToken":"claude-token","subscriptionType":"max"}}""");
        _home.File(".claude/projects/p/session.jsonl",
            "{\"timestamp\":\"" + _now.ToString("O") + "\",\"requestId\":\"r1\",\"message\":{\"id\":\"m1\",\"usage\":{\"input_tokens\":100,\"output_tokens\":50}}}\n");
        var database = _home.File(".config/Cursor/User/globalStorage/state.vscdb");
        // Pooling=False releases the file when the connection is disposed, so the temp folder can
        // be deleted.
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE ItemTable (key TEXT UNIQUE ON CONFLICT REPLACE, value BLOB); "
            + "INSERT INTO ItemTable VALUES ('cursorAuth/accessToken', $token), ('cursorAuth/cachedEmail', 'c@example.org');";
        // The subject "auth0|user_9" is expected back in the Cursor cookie as "user_9" followed by
        // "::" encoded.
        command.Parameters.AddWithValue("$token", Jwt("""{"sub":"auth0|user_9"}"""));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Routes on the path alone, so any host works. Unknown paths get 404.
    /// </summary>
    private HttpResponseMessage Answer(HttpRequestMessage request) => request.RequestUri!.AbsolutePath switch
    {
        "/backend-api/wham/usage" => StubHandler.Json($$"""
            { "plan_type": "pro_plus", "rate_limit": {
                "primary_window": { "used_percent": 42, "reset_after_seconds": 12600, "limit_window_seconds": 18000 },
                "secondary_window": { "used_percent": 130, "reset_at": {{_now.ToUnixTimeSeconds() + 86400}} } },
              "credits": { "unlimited": true } }
            """),
        "/api/oauth/usage" => StubHandler.Json($$"""
            { "five_hour": { "utilization": 10, "resets_at": "{{_now.AddHours(1):O}}" }, "seven_day": { "utilization": 55 },
              "extra_usage": { "is_enabled": true, "used_credits": 500, "monthly_limit": 2000 } }
            """),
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
        // folder and clock of this test.
        var service = new AiUsageService(new HttpClient(handler), () => "gh-token", homeDirectory: _home.Path, now: () => _now);
        // This account's folder does not exist, so its snapshot is expected to fail.
        var extra = new AiAccount { Provider = "codex", Label = "Work", Home = Path.Combine(_home.Path, ".codex-work") };

        // "nope" is not a provider and is left out of the result.
        var snapshot = await service.FetchAllAsync(["codex", "claude", "cursor", "copilot", "nope"], [extra]);

        Assert.Equal(["claude", "codex", "copilot", "cursor"], snapshot.Providers.Keys.Order());
        var codex = snapshot.Providers["codex"];
        Assert.True(codex.Ok);
        Assert.Equal((42.0, "dev@example.org", "Pro plus"), (codex.PrimaryWindow!.UsedPercent, codex.Account, codex.Plan));
        // The weekly window is capped at 100% and its absolute reset_at counted from now.
        Assert.Equal(["session", "weekly"], codex.Windows.Select(w => w.Key));
        // used_percent 130 is capped to 100. reset_at is now + 86400, which gives 86400 s left.
        Assert.Equal((100d, 86400d), (codex.Windows[1].UsedPercent, codex.Windows[1].ResetAfterSeconds!.Value));
        Assert.Equal(new AiExtraUsage("Credits", "Unlimited"), codex.ExtraUsage);
        var primary = codex.PrimaryWindow;
        // 12600 of 18000 s remain, so 5400 s (30%) have passed while 42% is used, which is ahead
        // of pace.
        Assert.Equal(AiPaceKind.Ahead, AiUsageFormatting.ComputePace(primary.UsedPercent, primary.ResetAfterSeconds, primary.WindowSeconds).Kind);
        Assert.Equal([".codex", "Work"], codex.Accounts!.Select(a => a.Label));
        Assert.False(codex.Accounts![1].Snapshot.Ok);

        var claude = snapshot.Providers["claude"];
        Assert.Equal([10.0, 55.0], claude.Windows.Select(w => w.UsedPercent));
        Assert.Equal(3600d, claude.Windows[0].ResetAfterSeconds);
        // 500 and 2000 are cents, shown as $5.00 / $20.00, which is 25%.
        Assert.Equal(new AiExtraUsage("Extra usage", "This month: $5.00 / $20.00", 25), claude.ExtraUsage);
        Assert.Equal("Max", claude.Plan);
        Assert.Equal(150, claude.Cost!.TodayTokens);

        // Cursor uses 50 of 200 = 25%. Copilot has 80% remaining, which is 20% used.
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
        // The token reader returns null, and every provider is sent to the local base address, as
        // asserted at the end.
        var service = new AiUsageService(new HttpClient(handler), () => null, "http://127.0.0.1:9", _home.Path);

        var snapshot = await service.FetchAllAsync(["codex", "claude", "gemini", "cursor"]);

        Assert.All(snapshot.Providers.Values, provider => Assert.False(provider.Ok));
        // 401 asks the user to sign in, truncated JSON cannot be read, a missing Gemini credential
        // file is named, and a network exception means it could not be reached.
        Assert.Contains("sign in", snapshot.Providers["codex"].ErrorMessage);
        Assert.Contains("could not be read", snapshot.Providers["claude"].ErrorMessage);
        Assert.Contains("oauth_creds.json", snapshot.Providers["gemini"].ErrorMessage);
        Assert.Contains("could not be reached", snapshot.Providers["cursor"].ErrorMessage);
        Assert.All(handler.Requests, r => Assert.Equal("127.0.0.1", r.Request.RequestUri!.Host));
    }

    [Fact]
    public void TokenScannerCountsLogDeltasPerProviderAndDedupesClaudeRequests()
    {
        var stamp = _now.ToString("o");
        string Line(object value) => JsonSerializer.Serialize(value);
        string Model(string model) => Line(new { timestamp = stamp, type = "turn_context", payload = new { model } });
        string Tokens(long total) => Line(new { timestamp = stamp, type = "event_msg",
            payload = new { type = "token_count", info = new { total_token_usage = new { total_tokens = total } } } });
        // Codex totals are cumulative, so counts are deltas: 100, then +150, then 0 for the
        // repeated 250. The broken line is skipped. After the switch to a Claude model, the +150
        // to 400 goes to Claude, leaving Codex at 250.
        _home.File("codex/sessions/2026/rollout.jsonl", string.Join('\n',
            Model("gpt-5-codex"), Tokens(100), Tokens(250), Tokens(250), "{broken token_count total_token_usage",
            Model("claude-sonnet-4"), Tokens(400)));
        var usage = new { input_tokens = 10, output_tokens = 20 };
        _home.File("claude/projects/p/session.jsonl", string.Join('\n',
            Line(new { timestamp = stamp, requestId = "r1", message = new { usage } }),
            Line(new { timestamp = stamp, requestId = "r1", message = new { usage = usage with { output_tokens = 30 } } }),
            Line(new { timestamp = stamp, message = new { usage = usage with { output_tokens = 5 } } })));

        var scanner = new AiUsageTokenScanner();
        // The day is the local date of the clock, not the UTC date.
        var today = DateOnly.FromDateTime(_now.ToLocalTime().DateTime);
        var codexRoots = new[] { Path.Combine(_home.Path, "codex", "sessions") };
        var codex = scanner.ScanCodex(today, codexRoots)!;
        Assert.Equal((250L, 250L), (codex.TodayTokens, codex.Last30DaysTokens));
        Assert.Equal(250L, codex.DailyTokens![^1]);
        // Claude gets its own log (40 for r1 once, 15 without ids) and the Codex turn run on Claude.
        var claude = scanner.ScanClaude(today, [Path.Combine(_home.Path, "claude", "projects")], codexRoots)!;
        Assert.Equal(40 + 15 + 150L, claude.TodayTokens);
        // The Codex log has no Gemini-model turns, so the result is null rather than zero.
        Assert.Null(scanner.ScanGemini(today, codexRoots));
        // A missing root also gives null, not zero.
        Assert.Null(scanner.ScanCodex(today, [Path.Combine(_home.Path, "missing")]));
    }
}
