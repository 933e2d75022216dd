using System.Text.Json;
using Jaltatec.Core.AiUsage;
using Jaltatec.Tests.Services;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class AiUsageTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void CodexAndClaudeAnswersBecomeProviderSnapshots()
    {
        var codex = AiUsageParsers.ParseCodexUsage(Json("""
            { "plan_type": "pro_plus", "rate_limit": {
                "primary_window": { "used_percent": 42, "reset_after_seconds": 12600, "limit_window_seconds": 18000 },
                "secondary_window": { "used_percent": 130, "reset_at": 1777723200 } },
              "credits": { "unlimited": true } }
            """), "me@example.com", null, Now);

        Assert.True(codex.Ok);
        Assert.Null(codex.ErrorMessage);
        Assert.Equal((Now, "Pro plus", "me@example.com"), (codex.FetchedAt, codex.Plan, codex.Account));
        Assert.Equal(["session", "weekly"], codex.Windows.Select(window => window.Key));
        Assert.Equal((100d, 86400d), (codex.Windows[1].UsedPercent, codex.Windows[1].ResetAfterSeconds!.Value));
        Assert.Equal(new AiExtraUsage("Credits", "Unlimited"), codex.ExtraUsage);
        Assert.Equal(AiPaceKind.Ahead, AiUsageFormatting.ComputePace(42, 12600, 18000).Kind);

        var claude = AiUsageParsers.ParseClaudeUsage(Json("""
            { "five_hour": { "utilization": 10, "resets_at": "2026-05-01T13:00:00Z" },
              "seven_day": { "utilization": 55 },
              "extra_usage": { "is_enabled": true, "used_credits": 500, "monthly_limit": 2000 } }
            """), "max", null, Now);

        Assert.Equal(["session", "weekly"], claude.Windows.Select(window => window.Key));
        Assert.Equal(3600d, claude.Windows[0].ResetAfterSeconds);
        Assert.Equal(new AiExtraUsage("Extra usage", "This month: $5.00 / $20.00", 25), claude.ExtraUsage);
    }

    [Fact]
    public void TokenScannerCountsLogDeltasPerProviderAndDedupesClaudeRequests()
    {
        using var logs = new TempFolder();
        var stamp = DateTimeOffset.Now.ToUniversalTime().ToString("o");
        string Line(object value) => JsonSerializer.Serialize(value);
        string Model(string model) => Line(new { timestamp = stamp, type = "turn_context", payload = new { model } });
        string Tokens(long total) => Line(new { timestamp = stamp, type = "event_msg",
            payload = new { type = "token_count", info = new { total_token_usage = new { total_tokens = total } } } });
        logs.File("codex/sessions/2026/rollout.jsonl", string.Join('\n',
            Model("gpt-5-codex"), Tokens(100), Tokens(250), Tokens(250), "{broken token_count total_token_usage",
            Model("claude-sonnet-4"), Tokens(400)));
        var usage = new { input_tokens = 10, output_tokens = 20 };
        logs.File("claude/projects/p/session.jsonl", string.Join('\n',
            Line(new { timestamp = stamp, requestId = "r1", message = new { usage } }),
            Line(new { timestamp = stamp, requestId = "r1", message = new { usage = usage with { output_tokens = 30 } } }),
            Line(new { timestamp = stamp, message = new { usage = usage with { output_tokens = 5 } } })));

        var scanner = new AiUsageTokenScanner();
        var today = DateOnly.FromDateTime(DateTime.Now);
        var codexRoots = new[] { Path.Combine(logs.Path, "codex", "sessions") };

        var codex = scanner.ScanCodex(today, codexRoots)!;
        Assert.Equal((250L, 250L), (codex.TodayTokens, codex.Last30DaysTokens));
        Assert.Equal(250L, codex.DailyTokens![^1]);

        // Claude gets its own log (40 for r1 once, 15 without ids) and the Codex turn run on Claude.
        var claude = scanner.ScanClaude(today, [Path.Combine(logs.Path, "claude", "projects")], codexRoots)!;
        Assert.Equal(40 + 15 + 150L, claude.TodayTokens);
        Assert.Null(scanner.ScanGemini(today, codexRoots));
        Assert.Null(scanner.ScanCodex(today, [Path.Combine(logs.Path, "missing")]));
    }
}
