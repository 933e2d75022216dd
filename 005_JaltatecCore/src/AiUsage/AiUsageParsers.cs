/*
 * Turns provider-specific JSON payloads into AiProviderSnapshot records. Each public Parse method
 * reads its own property layout and builds a list of AiUsageWindow entries, each holding a
 * percentage used clamped to 0–100, the seconds until reset and the window length. It also builds
 * an optional AiExtraUsage line and a capitalized plan name, and stamps the snapshot with the
 * caller's `now`, so every reset time in one snapshot is measured from the same instant. Shared
 * private helpers do the tolerant reading: GetString, GetBool and GetDouble return null instead of
 * throwing on a missing or wrongly typed property, and SecondsUntil turns epoch numbers or date
 * strings into non-negative seconds from `now`. ParseAntigravityHubFile and TryDecodeJwtPayload
 * extract connection details and token claims rather than usage, and no method keeps state between
 * calls.
 */
using System.Globalization;
using System.Text.Json;

namespace Jaltatec.Core.AiUsage;

/// <summary>Parses vendor JSON into normalized AI usage snapshots.</summary>
public static class AiUsageParsers
{
    /// <summary>
    /// Builds up to two windows from rate_limit, with the primary window as the session window and
    /// the secondary as the weekly one, plus a credits line. An email found in the JSON wins over
    /// fallbackEmail, and cost is passed through unchanged.
    /// </summary>
    public static AiProviderSnapshot ParseCodexUsage(JsonElement root, string? fallbackEmail, AiCostSummary? cost, DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();

        // A missing or non-object rate_limit leaves the window list empty, but the snapshot is
        // still built.
        if (root.TryGetProperty("rate_limit", out var rateLimit) && rateLimit.ValueKind == JsonValueKind.Object)
        {
            var session = TryParseCodexWindow(
                rateLimit,
                "primary_window",
                "session",
                "Session",
                now);
            if (session is not null) windows.Add(session);

            var weekly = TryParseCodexWindow(
                rateLimit,
                "secondary_window",
                "weekly",
                "Weekly",
                now);
            if (weekly is not null) windows.Add(weekly);
        }

        AiExtraUsage? extra = null;
        if (root.TryGetProperty("credits", out var credits) && credits.ValueKind == JsonValueKind.Object)
        {
            // Missing or non-boolean flags count as false.
            var unlimited = GetBool(credits, "unlimited") ?? false;
            var hasCredits = GetBool(credits, "has_credits") ?? false;
            var balance = GetDouble(credits, "balance");
            // Unlimited takes precedence, so unlimited=true with a balance of 5 still shows
            // "Unlimited".
            if (unlimited)
            {
                extra = new AiExtraUsage("Credits", "Unlimited");
            }
            else if (hasCredits || (balance is > 0))
            {
                // has_credits=true with no balance shows a formatted 0 remaining. A balance of
                // 12.5 shows even when has_credits is false. When neither holds, extra stays null.
                extra = new AiExtraUsage(
                    "Credits",
                    $"{AiUsageFormatting.FormatUsd(balance ?? 0)} remaining");
            }
        }

        // A missing plan_type yields a null plan, and "plus" becomes "Plus".
        var plan = Capitalize(GetString(root, "plan_type"));
        var email = GetString(root, "email") ?? fallbackEmail;
        return new AiProviderSnapshot(
            "codex",
            true,
            plan,
            email,
            windows,
            extra,
            cost,
            ErrorMessage: null,
            FetchedAt: now);
    }

    /// <summary>
    /// Returns null when the named window is absent or not an object. A missing used_percent reads
    /// as 0, and a missing limit_window_seconds leaves the window length null.
    /// </summary>
    private static AiUsageWindow? TryParseCodexWindow(
        JsonElement rl,
        string propertyName,
        string key,
        string label,
        DateTimeOffset now)
    {
        if (!rl.TryGetProperty(propertyName, out var win) ||
            win.ValueKind != JsonValueKind.Object) return null;

        var used = GetDouble(win, "used_percent") ?? 0;
        // The relative reset_after_seconds is used as given. Only the absolute reset_at fallback
        // passes through SecondsUntil's floor at zero.
        var resetIn = GetDouble(win, "reset_after_seconds")
            ?? SecondsUntil(win, "reset_at", now);
        var windowSec = GetDouble(win, "limit_window_seconds");

        // A reported 104.2 percent is stored as 100.
        return new AiUsageWindow(key, label, Math.Clamp(used, 0, 100), resetIn, windowSec);
    }

    /// <summary>
    /// Reads four optional windows in a fixed order: session, weekly, sonnet, opus. Their lengths
    /// are constants rather than JSON values. The plan comes from the subscriptionType argument and
    /// the email is always null.
    /// </summary>
    public static AiProviderSnapshot ParseClaudeUsage(
        JsonElement root,
        string? subscriptionType,
        AiCostSummary? cost,
        DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();
        // 5 * 3600 is 18,000 seconds and 7 * 86400 is 604,800.
        var five = TryParseClaudeWindow(root, "five_hour", "session", "Session", 5 * 3600, now);
        if (five is not null) windows.Add(five);

        var seven = TryParseClaudeWindow(root, "seven_day", "weekly", "Weekly", 7 * 86400, now);
        if (seven is not null) windows.Add(seven);

        var sonnet = TryParseClaudeWindow(root, "seven_day_sonnet", "sonnet", "Sonnet", 7 * 86400, now);
        if (sonnet is not null) windows.Add(sonnet);

        var opus = TryParseClaudeWindow(root, "seven_day_opus", "opus", "Opus", 7 * 86400, now);
        if (opus is not null) windows.Add(opus);

        AiExtraUsage? extra = null;
        // Extra usage is shown only when is_enabled is exactly true. A false or missing flag
        // leaves extra null.
        if (root.TryGetProperty("extra_usage", out var eu) &&
            eu.ValueKind == JsonValueKind.Object &&
            GetBool(eu, "is_enabled") == true)
        {
            var usedMinor = GetDouble(eu, "used_credits");
            var limitMinor = GetDouble(eu, "monthly_limit");
            // Both values are required and the limit must be positive, which also keeps the
            // percentage division below from dividing by zero.
            if (usedMinor is not null && limitMinor is not null && limitMinor > 0)
            {
                // The amounts are divided by 100 as minor units. For example, used 2550 and limit
                // 10000 become 25.5 and 100 dollars, which is 25.5 percent.
                var usedUsd = usedMinor.Value / 100;
                var limitUsd = limitMinor.Value / 100;
                var pct = Math.Clamp(usedUsd / limitUsd * 100, 0, 100);
                extra = new AiExtraUsage(
                    "Extra usage",
                    $"This month: {AiUsageFormatting.FormatUsd(usedUsd)} / {AiUsageFormatting.FormatUsd(limitUsd)}",
                    pct);
            }
        }

        var plan = Capitalize(subscriptionType);
        return new AiProviderSnapshot(
            "claude",
            true,
            plan,
            null,
            windows,
            extra,
            cost,
            ErrorMessage: null,
            FetchedAt: now);
    }

    /// <summary>
    /// Treats utilization directly as a percentage and reads resets_at as an absolute time. The
    /// caller supplies the window length because the payload does not.
    /// </summary>
    private static AiUsageWindow? TryParseClaudeWindow(
        JsonElement root,
        string propertyName,
        string key,
        string label,
        double windowSeconds,
        DateTimeOffset now)
    {
        if (!root.TryGetProperty(propertyName, out var el) ||
            el.ValueKind != JsonValueKind.Object) return null;

        var utilization = GetDouble(el, "utilization") ?? 0;
        var resetIn = SecondsUntil(el, "resets_at", now);
        return new AiUsageWindow(key, label, Math.Clamp(utilization, 0, 100), resetIn, windowSeconds);
    }

    /// <summary>
    /// Yields at most one "Plan" window and one on-demand line. Both the window's reset and its
    /// length come from the billing cycle dates, and cost is always null.
    /// </summary>
    public static AiProviderSnapshot ParseCursorSummary(
        JsonElement root,
        string? fallbackPlan,
        string? email,
        DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();

        var cycleEnd = ParseIsoDate(GetString(root, "billingCycleEnd"));
        var cycleStart = ParseIsoDate(GetString(root, "billingCycleStart"));
        // The reset is the number of seconds until billingCycleEnd, floored at 0. Without an end
        // date it stays null.
        double? resetIn = cycleEnd is { } end
            ? Math.Max(0, (end - now).TotalSeconds)
            : null;
        // The length is end minus start. A missing start assumes 30 days before the end, and a
        // missing end gives a flat 30 days (2,592,000 s). Math.Max keeps the length at least one
        // second, for example when start falls after end.
        double? windowSec = (cycleEnd, cycleStart) is var (e, s) && e is not null
            ? Math.Max(1, (e.Value - (s ?? e.Value.AddDays(-30))).TotalSeconds)
            : 30 * 86400.0;

        AiExtraUsage? extra = null;

        if (root.TryGetProperty("individualUsage", out var indiv) &&
            indiv.ValueKind == JsonValueKind.Object)
        {
            if (indiv.TryGetProperty("plan", out var plan) &&
                plan.ValueKind == JsonValueKind.Object)
            {
                var used = GetDouble(plan, "used");
                var limit = GetDouble(plan, "limit");
                // A positive limit guards the division. For example, used 150 with limit 500 gives
                // 30 percent.
                if (limit is > 0 && used is not null)
                {
                    var pct = Math.Clamp(used.Value / limit.Value * 100, 0, 100);
                    windows.Add(new AiUsageWindow("session", "Plan", pct, resetIn, windowSec));
                }
            }

            // On-demand spending is reported only when enabled is exactly true.
            if (indiv.TryGetProperty("onDemand", out var od) &&
                od.ValueKind == JsonValueKind.Object &&
                GetBool(od, "enabled") == true)
            {
                var usedCents = GetDouble(od, "used");
                // A missing used amount counts as 0 cents.
                var usedUsd = (usedCents ?? 0) / 100;
                var limitCents = GetDouble(od, "limit");
                // With a positive limit the line shows amount, limit and percentage: 1234 and 5000
                // cents give 12.34 of 50 dollars, or 24.68 percent. Without one it shows the
                // amount only, with no percentage.
                if (limitCents is > 0)
                {
                    var limitUsd = limitCents.Value / 100;
                    extra = new AiExtraUsage(
                        "On-demand",
                        $"This month: {AiUsageFormatting.FormatUsd(usedUsd)} / {AiUsageFormatting.FormatUsd(limitUsd)}",
                        Math.Clamp(usedUsd / limitUsd * 100, 0, 100));
                }
                else
                {
                    extra = new AiExtraUsage("On-demand", $"This month: {AiUsageFormatting.FormatUsd(usedUsd)}");
                }
            }
        }

        // A membershipType in the JSON wins over fallbackPlan.
        var membership = GetString(root, "membershipType") ?? fallbackPlan;
        return new AiProviderSnapshot(
            "cursor",
            true,
            Capitalize(membership),
            email,
            windows,
            extra,
            null,
            null,
            now);
    }

    /// <summary>
    /// Treats every object-valued top-level property as a per-model request counter. Non-object
    /// properties such as the startOfMonth string are skipped. The plan comes only from
    /// fallbackPlan.
    /// </summary>
    public static AiProviderSnapshot ParseCursorLegacyUsage(
        JsonElement root,
        string? fallbackPlan,
        string? email,
        DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();
        var start = ParseIsoDate(GetString(root, "startOfMonth"));
        // The reset is assumed to fall 30 days after startOfMonth. A start 10 days ago gives
        // 1,728,000 seconds, and once 30 days have passed the value floors at 0.
        double? resetIn = start is { } s
            ? Math.Max(0, (s.AddDays(30) - now).TotalSeconds)
            : null;

        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                var used = GetDouble(prop.Value, "numRequests");
                var max = GetDouble(prop.Value, "maxRequestUsage");
                // An entry lacking either count, or with a non-positive max, is dropped, which
                // avoids dividing by zero.
                if (used is null || max is null || max <= 0) continue;
                // Only a "gpt-4" entry, matched case-insensitively, gets a friendly label. Every
                // other entry uses its raw property name as both key and label.
                var label = string.Equals(prop.Name, "gpt-4", StringComparison.OrdinalIgnoreCase)
                    ? "Premium requests"
                    : prop.Name;
                windows.Add(new AiUsageWindow(
                    prop.Name,
                    label,
                    Math.Clamp(used.Value / max.Value * 100, 0, 100),
                    resetIn,
                    30 * 86400));
            }
        }

        return new AiProviderSnapshot(
            "cursor",
            true,
            Capitalize(fallbackPlan),
            email,
            windows,
            null,
            null,
            null,
            now);
    }
    /// <summary>
    /// Returns null unless the root is an object with a non-blank csrfToken and at least one valid
    /// port. A missing pid becomes 0.
    /// </summary>
    public static (int Pid, string CsrfToken, List<int> Ports)? ParseAntigravityHubFile(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        var csrf = GetString(root, "csrfToken");
        if (string.IsNullOrWhiteSpace(csrf)) return null;

        var pid = ReadInt(root, "pid");
        var ports = new List<int>();
        // The HTTPS port is listed before the HTTP one. Equal values appear once, so 52100 given
        // twice yields [52100].
        foreach (var port in new[] { ReadInt(root, "httpsPort"), ReadInt(root, "httpPort") })
        {
            // A 0 from a failed ReadInt falls outside 1–65535 and is dropped along with any
            // out-of-range value.
            if (port is <= 0 or > 65535) continue;
            if (!ports.Contains(port)) ports.Add(port);
        }

        if (ports.Count == 0) return null;
        // csrf cannot be null here because the whitespace check above already returned.
        return (pid, csrf!, ports);

        // Returns 0 when the property is missing, not a number, or not an Int32, such as 3.5 or
        // 1e10.
        static int ReadInt(JsonElement obj, string name) =>
            obj.TryGetProperty(name, out var p) &&
            p.ValueKind == JsonValueKind.Number &&
            p.TryGetInt32(out var v)
                ? v
                : 0;
    }

    /// <summary>
    /// Unwraps optional envelopes and locates the status object, then reads email and plan. Windows
    /// come from quota groups and their buckets, and per-model configs are read only when the
    /// groups produce no window.
    /// </summary>
    public static AiProviderSnapshot ParseAntigravityUserStatus(
        JsonElement root,
        DateTimeOffset now,
        string? fallbackPlan = null,
        string? fallbackEmail = null)
    {
        // command.data is unwrapped before response, so both command.data.response and a bare
        // response reach the same inner object. Each step is optional.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("command", out var command) && command.ValueKind == JsonValueKind.Object &&
            command.TryGetProperty("data", out var commandData) && commandData.ValueKind == JsonValueKind.Object)
        {
            root = commandData;
        }

        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("response", out var response) &&
            response.ValueKind == JsonValueKind.Object)
        {
            root = response;
        }

        // userStatus is preferred, then quotaSummary, and otherwise the unwrapped root itself.
        var userStatus = root.TryGetProperty("userStatus", out var us) && us.ValueKind == JsonValueKind.Object
            ? us
            : root.TryGetProperty("quotaSummary", out var qs) && qs.ValueKind == JsonValueKind.Object
                ? qs
                : root;

        var email = GetString(userStatus, "email") ?? fallbackEmail;

        string? plan = fallbackPlan;
        // When planStatus exists, only planInfo's planName or teamsTier can replace the fallback,
        // and a top-level planName is ignored. The else branch reads planName only when planStatus
        // is absent.
        if (userStatus.TryGetProperty("planStatus", out var ps) && ps.ValueKind == JsonValueKind.Object)
        {
            if (ps.TryGetProperty("planInfo", out var pi) && pi.ValueKind == JsonValueKind.Object)
                plan = GetString(pi, "planName") ?? GetString(pi, "teamsTier") ?? plan;
        }
        else
        {
            var nested = GetString(userStatus, "planName");
            if (nested is not null) plan = nested;
        }

        var windows = new List<AiUsageWindow>();

        // The second lookup reuses `groups` and runs only when "groups" is missing or not an
        // array.
        if ((userStatus.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array) ||
            (userStatus.TryGetProperty("quotaGroups", out groups) && groups.ValueKind == JsonValueKind.Array))
        {
            foreach (var group in groups.EnumerateArray())
            {
                if (group.ValueKind != JsonValueKind.Object) continue;
                // The first present name among displayName, groupName, name and id is used. If
                // none is present, the result is an empty string.
                var groupName = FormatAntigravityGroupName(
                    GetString(group, "displayName") ??
                    GetString(group, "groupName") ??
                    GetString(group, "name") ??
                    GetString(group, "id"));
                // A group with no buckets, quotas or windows array is itself treated as a single
                // bucket.
                if ((group.TryGetProperty("buckets", out var buckets) && buckets.ValueKind == JsonValueKind.Array) ||
                    (group.TryGetProperty("quotas", out buckets) && buckets.ValueKind == JsonValueKind.Array) ||
                    (group.TryGetProperty("windows", out buckets) && buckets.ValueKind == JsonValueKind.Array))
                {
                    foreach (var bucket in buckets.EnumerateArray())
                    {
                        if (bucket.ValueKind != JsonValueKind.Object) continue;
                        TryAddAntigravityBucket(bucket, groupName, now, windows);
                    }
                }
                else
                {
                    TryAddAntigravityBucket(group, groupName, now, windows);
                }
            }
        }

        if (windows.Count == 0 &&
            userStatus.TryGetProperty("cascadeModelConfigData", out var cascade) && cascade.ValueKind == JsonValueKind.Object &&
            cascade.TryGetProperty("clientModelConfigs", out var configs) && configs.ValueKind == JsonValueKind.Array)
        {
            // Keeps the highest used percentage per family. `order` records first-seen order
            // because Dictionary enumeration order is not guaranteed.
            var grouped = new Dictionary<string, (double Pct, double? Reset)>(
                StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var cfg in configs.EnumerateArray())
            {
                if (cfg.ValueKind != JsonValueKind.Object) continue;
                if (!cfg.TryGetProperty("quotaInfo", out var qiEl) || qiEl.ValueKind != JsonValueKind.Object) continue;
                var remaining = GetDouble(qiEl, "remainingFraction");
                if (remaining is null) continue;
                // A config without a label is classified as "Model".
                var label = ClassifyAntigravityFamily(GetString(cfg, "label") ?? "Model");
                var used = Math.Clamp((1 - remaining.Value) * 100, 0, 100);
                var resetIn = SecondsUntil(qiEl, "resetTime", now);
                // On a tie or a lower value the existing entry stays. A higher value brings its
                // own reset, or keeps the old one if it has none: 40 percent with reset 3600,
                // followed by 70 percent with no reset, becomes (70, 3600).
                if (!grouped.TryGetValue(label, out var existing))
                {
                    order.Add(label);
                    grouped[label] = (used, resetIn);
                }
                else if (used > existing.Pct)
                {
                    grouped[label] = (used, resetIn ?? existing.Reset);
                }
            }

            // At most four families are kept, in first-seen order.
            foreach (var label in order.Take(4))
            {
                var (pct, reset) = grouped[label];
                // A reset more than 43,200 seconds (12 hours) away counts as weekly with a 7-day
                // length. Otherwise, including when the reset is unknown, it is a 5-hour session.
                var isWeekly = reset is > 43200;
                // The key is the lowercased label plus a suffix, so "Claude & GPT" becomes "claude
                // & gpt_session".
                var key = isWeekly ? $"{label.ToLowerInvariant()}_weekly" : $"{label.ToLowerInvariant()}_session";
                windows.Add(new AiUsageWindow(key, label, pct, reset, isWeekly ? 7 * 86400 : 5 * 3600));
            }
        }

        return new AiProviderSnapshot(
            "antigravity",
            true,
            Capitalize(plan),
            email,
            windows,
            null,
            null,
            null,
            now);
    }

    /// <summary>
    /// Converts one bucket into a window appended to the caller's list. The remaining fraction is
    /// read in camelCase first, then snake_case.
    /// </summary>
    private static void TryAddAntigravityBucket(
        JsonElement bucket,
        string groupName,
        DateTimeOffset now,
        List<AiUsageWindow> windows)
    {
        var remaining = GetDouble(bucket, "remainingFraction") ?? GetDouble(bucket, "remaining_fraction");
        // A bucket without a fraction is skipped unless it has a bucketId or displayName. In that
        // case it is taken as fully remaining, which is 0 percent used.
        if (remaining is null)
        {
            if (GetString(bucket, "bucketId") is null && GetString(bucket, "displayName") is null) return;
            remaining = 1;
        }

        var bucketId = GetString(bucket, "bucketId") ?? GetString(bucket, "id") ?? string.Empty;
        var displayName = GetString(bucket, "displayName") ?? GetString(bucket, "label") ?? string.Empty;

        // Reset candidates are tried in the order resetTime, resetsAt, reset_time.
        var resetIn = SecondsUntil(bucket, "resetTime", now)
            ?? SecondsUntil(bucket, "resetsAt", now)
            ?? SecondsUntil(bucket, "reset_time", now);
        // A 1970 timestamp lies before now, so SecondsUntil floors it to 0. Nulling it here shows
        // no known reset instead of an immediate one. Only string values are checked, so a numeric
        // epoch of 0 stays 0.
        if (resetIn is 0 &&
            (GetString(bucket, "reset_time") ?? GetString(bucket, "resetTime")) is { } resetText &&
            resetText.StartsWith("1970", StringComparison.Ordinal))
        {
            resetIn = null;
        }

        // A bucket is weekly if its window field says weekly, its id or name contains "week", its
        // name contains "semanal", or its reset is more than 12 hours away. Otherwise it is a
        // session bucket.
        var isWeekly =
            (GetString(bucket, "window") ?? string.Empty).Equals("weekly", StringComparison.OrdinalIgnoreCase) ||
            bucketId.Contains("week", StringComparison.OrdinalIgnoreCase) ||
            displayName.Contains("week", StringComparison.OrdinalIgnoreCase) ||
            displayName.Contains("semanal", StringComparison.OrdinalIgnoreCase) ||
            (resetIn is > 43200);

        var label = isWeekly ? "Weekly" : "Session";
        // Group "Gemini" with a weekly bucket gives the label "Gemini · Weekly" and key
        // "gemini_weekly". An empty group name gives "Weekly" and "_weekly".
        var fullLabel = string.IsNullOrWhiteSpace(groupName) ? label : $"{groupName} · {label}";
        var key = isWeekly ? $"{groupName.ToLowerInvariant()}_weekly" : $"{groupName.ToLowerInvariant()}_session";
        // A remaining fraction of 0.35 means 65 percent used. Fractions above 1 clamp to 0
        // percent.
        var used = Math.Clamp((1 - remaining.Value) * 100, 0, 100);
        windows.Add(new AiUsageWindow(key, fullLabel, used, resetIn, isWeekly ? 7 * 86400 : 5 * 3600));
    }

    /// <summary>
    /// Merges model labels into families by case-insensitive substring match. The first check wins,
    /// so a label containing both "gemini" and "gpt" lands in "Claude &amp; GPT". Unmatched labels
    /// are shortened by SimplifyModelGroup.
    /// </summary>
    private static string ClassifyAntigravityFamily(string label)
    {
        if (label.Contains("claude", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("gpt", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("openai", StringComparison.OrdinalIgnoreCase))
        {
            return "Claude & GPT";
        }

        if (label.Contains("gemini", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("orchestrator", StringComparison.OrdinalIgnoreCase))
        {
            return "Gemini";
        }

        return SimplifyModelGroup(label);
    }

    /// <summary>
    /// Works like ClassifyAntigravityFamily but returns an empty string for blank input and does
    /// not test for "openai" or "orchestrator".
    /// </summary>
    private static string FormatAntigravityGroupName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        if (raw.Contains("claude", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("gpt", StringComparison.OrdinalIgnoreCase))
        {
            return "Claude & GPT";
        }

        if (raw.Contains("gemini", StringComparison.OrdinalIgnoreCase)) return "Gemini";
        return SimplifyModelGroup(raw);
    }

    /// <summary>
    /// Groups buckets into model families and keeps the highest used percentage per family,
    /// together with that bucket's reset. It emits up to four 24-hour windows.
    /// </summary>
    public static AiProviderSnapshot ParseGeminiQuota(
        JsonElement root,
        string? plan,
        string? email,
        DateTimeOffset now,
        AiCostSummary? cost = null)
    {
        var windows = new List<AiUsageWindow>();
        if (root.TryGetProperty("buckets", out var buckets) && buckets.ValueKind == JsonValueKind.Array)
        {
            var byFamily = new Dictionary<string, (double Pct, double? Reset)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var bucket in buckets.EnumerateArray())
            {
                if (bucket.ValueKind != JsonValueKind.Object) continue;
                // A missing modelId falls back to "Gemini", which SimplifyModelGroup leaves
                // unchanged.
                var modelId = GetString(bucket, "modelId") ?? "Gemini";
                var remaining = GetDouble(bucket, "remainingFraction");
                if (remaining is null) continue;
                // "pro" is tested before "flash", so an id containing both goes to "Gemini Pro".
                var family = modelId.Contains("pro", StringComparison.OrdinalIgnoreCase)
                    ? "Gemini Pro"
                    : modelId.Contains("flash", StringComparison.OrdinalIgnoreCase)
                        ? "Gemini Flash"
                        : SimplifyModelGroup(modelId);
                var used = Math.Clamp((1 - remaining.Value) * 100, 0, 100);
                var resetIn = SecondsUntil(bucket, "resetTime", now);
                // The reset is replaced together with the percentage, even when the new reset is
                // null.
                if (!byFamily.TryGetValue(family, out var existing) || used > existing.Pct)
                    byFamily[family] = (used, resetIn);
            }

            // Take(4) follows the dictionary's enumeration order. The key is the lowercased
            // family, for example "gemini pro".
            foreach (var (family, data) in byFamily.Take(4))
            {
                windows.Add(new AiUsageWindow(
                    family.ToLowerInvariant(),
                    family,
                    data.Pct,
                    data.Reset,
                    24 * 3600));
            }
        }

        return new AiProviderSnapshot(
            "gemini",
            true,
            Capitalize(plan),
            email,
            windows,
            null,
            cost,
            null,
            now);
    }

    /// <summary>
    /// All quotas share one reset time and a fixed 30-day length of 2,592,000 seconds. The plan
    /// comes from copilot_plan and the email is always null.
    /// </summary>
    public static AiProviderSnapshot ParseCopilotUsage(JsonElement root, DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();
        const double monthSeconds = 30 * 86400;
        // quota_reset_date is preferred over quota_reset_date_utc.
        var resetIn = SecondsUntil(root, "quota_reset_date", now)
            ?? SecondsUntil(root, "quota_reset_date_utc", now);

        if (root.TryGetProperty("quota_snapshots", out var snaps) && snaps.ValueKind == JsonValueKind.Object)
        {
            // Quotas are added in the order premium, chat, completions. Each is skipped when
            // missing, unlimited or lacking percent_remaining.
            TryAddCopilotQuota(snaps, "premium_interactions", "premium", "Premium", resetIn, monthSeconds, windows);
            TryAddCopilotQuota(snaps, "chat", "chat", "Chat", resetIn, monthSeconds, windows);
            TryAddCopilotQuota(snaps, "completions", "completions", "Completions", resetIn, monthSeconds, windows);
        }

        var plan = Capitalize(GetString(root, "copilot_plan"));
        return new AiProviderSnapshot(
            "copilot",
            true,
            plan,
            null,
            windows,
            null,
            null,
            null,
            now);
    }

    private static void TryAddCopilotQuota(
        JsonElement snapshots,
        string prop,
        string key,
        string label,
        double? resetIn,
        double windowSec,
        List<AiUsageWindow> windows)
    {
        if (!snapshots.TryGetProperty(prop, out var snap) || snap.ValueKind != JsonValueKind.Object)
            return;
        if (GetBool(snap, "unlimited") == true) return;
        var pctLeft = GetDouble(snap, "percent_remaining");
        if (pctLeft is null) return;
        // percent_remaining 80 means 20 percent used, and a negative remaining value clamps to
        // 100.
        var used = Math.Clamp(100 - pctLeft.Value, 0, 100);
        windows.Add(new AiUsageWindow(key, label, used, resetIn, windowSec));
    }

    /// <summary>
    /// Reads three optional windows (5-hour, weekly, monthly). The plan comes from plan, or from
    /// tier when plan is missing.
    /// </summary>
    public static AiProviderSnapshot ParseOpenCodeUsage(JsonElement root, DateTimeOffset now)
    {
        var windows = new List<AiUsageWindow>();
        TryAddOpenCodeWindow(root, "five_hour", "session", "Session", 5 * 3600, now, windows);
        TryAddOpenCodeWindow(root, "weekly", "weekly", "Weekly", 7 * 86400, now, windows);
        TryAddOpenCodeWindow(root, "monthly", "monthly", "Monthly", 30 * 86400, now, windows);

        var plan = Capitalize(GetString(root, "plan") ?? GetString(root, "tier"));
        return new AiProviderSnapshot(
            "opencode",
            true,
            plan,
            null,
            windows,
            null,
            null,
            null,
            now);
    }

    private static void TryAddOpenCodeWindow(
        JsonElement root,
        string prop,
        string key,
        string label,
        double windowSec,
        DateTimeOffset now,
        List<AiUsageWindow> windows)
    {
        if (!root.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.Object) return;
        // used_percent is preferred and utilization is the fallback. With neither, the window is
        // omitted rather than shown at 0.
        var used = GetDouble(el, "used_percent") ?? GetDouble(el, "utilization");
        if (used is null) return;
        var resetIn = GetDouble(el, "reset_after_seconds") ?? SecondsUntil(el, "resets_at", now);
        windows.Add(new AiUsageWindow(key, label, Math.Clamp(used.Value, 0, 100), resetIn, windowSec));
    }

    /// <summary>Decodes a JWT payload segment (no signature verification).</summary>
    public static JsonElement? TryDecodeJwtPayload(string jwt)
    {
        // Blank input or a token without a second dot-separated segment yields null.
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            // Maps base64url characters back to standard base64 and pads to a multiple of 4: a
            // 22-character segment gains "==". A length with remainder 1 gains "===", which
            // Convert.FromBase64String rejects.
            var segment = parts[1].Replace('-', '+').Replace('_', '/');
            var pad = segment.Length % 4;
            if (pad > 0) segment += new string('=', 4 - pad);
            var bytes = Convert.FromBase64String(segment);
            using var doc = JsonDocument.Parse(bytes);
            // Clone is needed because `using` disposes the document, and the cloned element stays
            // valid afterwards. Any decoding or JSON failure is caught and returns null.
            return doc.RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trims, cuts at the first '(' unless it is the first character, and truncates to 28
    /// characters. "Gemini 2.5 Pro (Preview)" becomes "Gemini 2.5 Pro".
    /// </summary>
    private static string SimplifyModelGroup(string raw)
    {
        var cleaned = raw.Trim();
        var paren = cleaned.IndexOf('(');
        if (paren > 0) cleaned = cleaned[..paren].Trim();
        return cleaned.Length > 28 ? cleaned[..28].TrimEnd() : cleaned;
    }

    /// <summary>
    /// Returns null when the property is absent or unparseable. Otherwise it returns the seconds
    /// from `now` to the reset, floored at 0 so past times read as 0.
    /// </summary>
    private static double? SecondsUntil(JsonElement obj, string prop, DateTimeOffset now)
    {
        if (!obj.TryGetProperty(prop, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var num))
        {
            // Values above 1e12 are taken as milliseconds and smaller ones as seconds. So
            // 1700000000 is multiplied by 1000, while 1700000000000 is used directly. Fractional
            // seconds are truncated before the multiplication.
            var ms = num > 1e12 ? (long)num : (long)num * 1000;
            var resetAt = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            return Math.Max(0, (resetAt - now).TotalSeconds);
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            var parsed = ParseIsoDate(el.GetString());
            if (parsed is { } dt)
                return Math.Max(0, (dt - now).TotalSeconds);
        }

        return null;
    }

    /// <summary>
    /// Accepts any format DateTimeOffset.TryParse understands. Text without an offset is read as
    /// UTC because of AssumeUniversal.
    /// </summary>
    private static DateTimeOffset? ParseIsoDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var dt)
            ? dt
            : null;
    }

    /// <summary>
    /// Returns null for a non-object container, a missing property, or any non-string kind. Numbers
    /// are not converted.
    /// </summary>
    internal static string? GetString(JsonElement obj, string prop) =>
        obj.ValueKind == JsonValueKind.Object &&
        obj.TryGetProperty(prop, out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Only JSON true or false counts. The string "true" yields null.
    /// </summary>
    internal static bool? GetBool(JsonElement obj, string prop) =>
        obj.ValueKind == JsonValueKind.Object &&
        obj.TryGetProperty(prop, out var v) &&
        (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Accepts numbers and numeric strings such as "12.5", parsed with the invariant culture, so
    /// "12,5" fails. NaN and infinities are rejected in both forms.
    /// </summary>
    internal static double? GetDouble(JsonElement obj, string prop)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(prop, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d))
            return d;
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
            double.IsFinite(parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Blank input yields null. Underscores become spaces and only the first character is
    /// uppercased, so "pro_plus" becomes "Pro plus".
    /// </summary>
    private static string? Capitalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim().Replace('_', ' ');
        return char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..];
    }
}
