/*
 * Sums token counts per calendar day from local JSONL session logs written by Codex-style and
 * Claude-style command-line tools, with no pricing. Each public scan builds a list of log roots
 * and passes them to AggregateProvider. That method walks every .jsonl file, reuses cached
 * per-file results while a file's size and last-write time are unchanged, and otherwise runs the
 * matching parser. Parsers return tokens keyed by provider id and local date, which are filtered
 * to the requested provider and bucketed into a 30-day window ending on the caller's date. Codex
 * logs can be credited to "claude" or "gemini" when their model names say so, so one Codex cache
 * feeds all three scans.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;

using System.Text.Json;

namespace Jaltatec.Core.AiUsage;

/// <summary>
/// Scans local CLI logs for token counts (tokens only, no pricing).
/// Provides calendar-day usage distribution for Codex, Claude Code and Gemini.
/// </summary>
public sealed class AiUsageTokenScanner
{
    // Per-path cache so repeated scans of unchanged files stay cheap.
    private readonly ConcurrentDictionary<string, CachedFileTokens> _codexCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled only by ParseClaudeFile, while the Codex cache above is read and written by all three
    /// scans. Each entry holds every provider found in a file, so a file parsed for one scan is
    /// reused by the others.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedFileTokens> _claudeCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when neither today nor the window has any "codex" tokens. Override paths that
    /// do not exist are dropped rather than raising.
    /// </summary>
    public AiCostSummary? ScanCodex(
        DateOnly todayLocal,
        IEnumerable<string>? rootsOverride = null)
    {
        var roots = rootsOverride is not null
            ? rootsOverride.Where(Directory.Exists).ToList()
            : GetCodexRoots();

        return AggregateProvider("codex", todayLocal, [(roots, _codexCache, ParseCodexFile)]);
    }

    /// <summary>
    /// Claude totals come from two sources: Claude project logs, plus Codex logs whose model lines
    /// classify as claude.
    /// </summary>
    public AiCostSummary? ScanClaude(
        DateOnly todayLocal,
        IEnumerable<string>? claudeRootsOverride = null,
        IEnumerable<string>? codexRootsOverride = null)
    {
        var claudeRoots = claudeRootsOverride is not null
            ? claudeRootsOverride.Where(Directory.Exists).ToList()
            : GetClaudeRoots();

        // Giving only Claude overrides turns off the default Codex roots, so a test run scans just
        // the supplied Claude folders. Giving Codex overrides always applies them.
        var codexRoots = codexRootsOverride is not null
            ? codexRootsOverride.Where(Directory.Exists).ToList()
            : claudeRootsOverride is null
                ? GetCodexRoots()
                : [];

        return AggregateProvider(
            "claude",
            todayLocal,
            [
                (claudeRoots, _claudeCache, ParseClaudeFile),
                (codexRoots, _codexCache, ParseCodexFile)
            ]);
    }

    /// <summary>
    /// Gemini has no log source of its own here; its tokens come only from Codex logs whose model
    /// names contain "gemini".
    /// </summary>
    public AiCostSummary? ScanGemini(
        DateOnly todayLocal,
        IEnumerable<string>? codexRootsOverride = null)
    {
        var codexRoots = codexRootsOverride is not null
            ? codexRootsOverride.Where(Directory.Exists).ToList()
            : GetCodexRoots();

        return AggregateProvider("gemini", todayLocal, [(codexRoots, _codexCache, ParseCodexFile)]);
    }

    /// <summary>
    /// Returns existing, fully qualified "sessions" and "archived_sessions" folders under each
    /// base, in base order, with no duplicates.
    /// </summary>
    private static List<string> GetCodexRoots()
    {
        var bases = new List<string>();
        // A CODEX_HOME that points at the same folder as ~/.codex yields that folder once, because
        // of the full-path dedupe below.
        var env = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (!string.IsNullOrWhiteSpace(env))
        {
            bases.Add(env.Trim());
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            bases.Add(Path.Combine(home, ".codex"));
            bases.Add(Path.Combine(home, ".codex-hub"));
        }
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in bases)
        {
            foreach (var sub in new[] { "sessions", "archived_sessions" })
            {
                var candidate = Path.Combine(root, sub);
                if (!Directory.Exists(candidate))
                {
                    continue;
                }
                var full = Path.GetFullPath(candidate);
                // The comparison ignores case, so paths differing only in letter case count as one
                // root even on case-sensitive file systems.
                if (seen.Add(full)) { roots.Add(full); }
            }
        }
        return roots;
    }

    private static List<string> GetClaudeRoots()
    {
        var bases = new List<string>();
        var env = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            // The variable may list several directories separated by the platform path separator
            // (';' on Windows, ':' elsewhere). Blank segments are ignored, and "projects" is
            // appended to each.
            foreach (var segment in env.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bases.Add(Path.Combine(segment, "projects"));
            }
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            bases.Add(Path.Combine(home, ".claude", "projects"));
            bases.Add(Path.Combine(home, ".config", "claude", "projects"));
        }
        var roots = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in bases)
        {
            if (!Directory.Exists(candidate))
            {
                continue;
            }
            var full = Path.GetFullPath(candidate);
            if (seen.Add(full)) { roots.Add(full); }
        }
        return roots;
    }

    /// <summary>
    /// Aggregates token counts for a specific provider over a fixed 30-day lookback
    /// window: today's total, the 30-day total and a per-day series in the same range.
    /// </summary>
    private static AiCostSummary? AggregateProvider(
        string targetProviderId,
        DateOnly todayLocal,
        IReadOnlyList<(
            List<string> Roots,
            ConcurrentDictionary<string, CachedFileTokens> Cache,
            Func<string, DateOnly, Dictionary<(string ProviderId, DateOnly LocalDate), long>> Parser)> sources)
    {
        // Fixed 30-day range ending at today: [today-29, today].
        var rangeStart = todayLocal.AddDays(-29);

        // Pre-filter on the last write time so old logs don't bog down
        // the scan. The range we care about goes back 29 days.
        var earliestLocalStart = rangeStart.AddDays(-1).ToDateTime(TimeOnly.MinValue);

        // Accumulators shared across every source and root, so a file found under two roots is
        // counted twice only if its full paths differ.
        var todayTokens = 0L;
        var thirtyDayTokens = 0L;
        // Index 0 is rangeStart and index 29 is today, so this array must hold at least 30
        // entries.
        var dailyTokens = new long[AiCostSummary.HistoryDays];

        // Sources are tried in order. An empty root list is skipped, leaving the totals unchanged.
        foreach (var (roots, cache, parser) in sources)
        {
            if (roots.Count == 0)
            {
                continue;
            }

            foreach (var root in roots)
            {
                IEnumerable<string> files;
                try
                {
                    // AllDirectories picks up logs in nested date or project folders. An exception
                    // while setting up the enumeration drops only this root.
                    files = Directory.EnumerateFiles(root, "*.jsonl", SearchOption.AllDirectories);
                }
                catch
                {
                    continue; // Unreadable root; skip.
                }

                foreach (var path in files)
                {
                    try
                    {
                        var info = new FileInfo(path);
                        // Files last written before midnight of today-30 cannot hold entries in
                        // range. For today D, rangeStart is D-29 and the cutoff is 00:00 on D-30;
                        // the extra day allows for timestamps that fall just before the file's
                        // write.
                        if (!info.Exists || info.Length == 0 || info.LastWriteTime < earliestLocalStart)
                        {
                            continue;
                        }

                        var stamp = info.LastWriteTimeUtc;
                        var size = info.Length;
                        IReadOnlyDictionary<(string ProviderId, DateOnly LocalDate), long> rowsByProviderDate;
                        // A cache hit needs both the UTC write time and the byte length to match.
                        // A file that is appended to changes length and is parsed again from the
                        // start.
                        if (cache.TryGetValue(path, out var cached)
                            && cached.LastWriteUtc == stamp
                            && cached.Length == size)
                        {
                            rowsByProviderDate = cached.ByProviderAndDate;
                        }
                        else
                        {
                            // Entries without a usable timestamp are attributed to
                            // the file's last-write local date.
                            var fileLocalDate = DateOnly.FromDateTime(info.LastWriteTime);
                            // The parser gets the file's local write date for lines whose
                            // timestamp is missing or unparsable.
                            rowsByProviderDate = parser(path, fileLocalDate);
                            // The cache stores the whole provider/date map, not just the target
                            // provider, so later scans for other providers can reuse it.
                            cache[path] = new CachedFileTokens(stamp, size, rowsByProviderDate);
                        }

                        foreach (var ((providerId, localDate), value) in rowsByProviderDate)
                        {
                            // Provider ids are compared ignoring case. Rows for other providers
                            // stay in the cache but add nothing here.
                            if (value <= 0 || !string.Equals(providerId, targetProviderId, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // 30-day rolling window: today and any date in the
                            // last 29 days onward. Tokens older than the window
                            // are dropped.
                            if (localDate >= rangeStart && localDate <= todayLocal)
                            {
                                thirtyDayTokens += value;
                                // DayNumber difference gives the bucket. For example, today-3
                                // lands at offset 26, since rangeStart is today-29.
                                var offset = localDate.DayNumber - rangeStart.DayNumber;
                                dailyTokens[offset] += value;
                            }
                            // Kept separate from the range check, though any date equal to today
                            // also passes it, so today's tokens land in both totals.
                            if (localDate == todayLocal)
                            {
                                todayTokens += value;
                            }
                        }
                    }
                    catch
                    {
                        // Corrupt/unreadable file — skip and keep scanning.
                    }
                }
            }
        }

        // Null, not a zero summary, signals that no tokens were found at all.
        if (thirtyDayTokens <= 0 && todayTokens <= 0)
        {
            return null;
        }

        return new AiCostSummary(
            null, todayTokens,
            null, thirtyDayTokens,
            dailyTokens);
    }

    /// <summary>
    /// Stores one file's parse result together with the write time and length it was computed from,
    /// for the validity check in AggregateProvider.
    /// </summary>
    private sealed record CachedFileTokens(
        DateTime LastWriteUtc,
        long Length,
        IReadOnlyDictionary<(string ProviderId, DateOnly LocalDate), long> ByProviderAndDate);

    /// <summary>
    /// Parses line by line, in file order, because both the provider id and the running total
    /// depend on earlier lines.
    /// </summary>
    internal static Dictionary<(string ProviderId, DateOnly LocalDate), long> ParseCodexFile(
        string path,
        DateOnly fallbackLocalDate)
    {
        var rows = new Dictionary<(string ProviderId, DateOnly LocalDate), long>();
        // Codex emits cumulative `total_token_usage` snapshots on every token_count event.
        // Compute per-turn deltas from consecutive snapshots so earlier turns are not
        // counted again.
        var prevTotal = 0L;
        // Starts as "codex" and is replaced by each later recognized model line. Tokens are
        // credited to whichever provider was last seen above them.
        var providerId = "codex";

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;

            // Plain substring checks come before JSON parsing so most lines are skipped without
            // building a document.
            var hasTokenCount =
                line.Contains("token_count", StringComparison.Ordinal)
                && (line.Contains("total_token_usage", StringComparison.Ordinal)
                    || line.Contains("last_token_usage", StringComparison.Ordinal));
            // A line that looks like a token event is never treated as a model line, even if it
            // mentions a model.
            var hasModel = !hasTokenCount
                && line.Contains("\"model\"", StringComparison.Ordinal)
                && (line.Contains("thread_settings", StringComparison.Ordinal)
                    || line.Contains("turn_context", StringComparison.Ordinal)
                    || line.Contains("session_meta", StringComparison.Ordinal));
            if (!hasTokenCount && !hasModel) continue;

            try
            {
                // Each line is a separate JSON document. A parse error lands in the catch below
                // and skips only that line.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                if (hasModel)
                {
                    var detectedModel = ExtractCodexModel(root);
                    if (!string.IsNullOrWhiteSpace(detectedModel))
                    {
                        // An unrecognized model name returns null and keeps the previous provider
                        // rather than resetting to "codex".
                        providerId = ClassifyProviderFromModel(detectedModel) ?? providerId;
                    }
                    // Model lines carry no tokens, so nothing is added for them.
                    continue;
                }

                var payload = FindCodexTokenInfo(root);
                if (payload is null)
                {
                    continue;
                }

                var deltaTotal = 0L;
                // total_token_usage takes priority; last_token_usage is read only when no total
                // object exists.
                if (payload.Value.TryGetProperty("total_token_usage", out var totalUsage)
                    && totalUsage.ValueKind == JsonValueKind.Object)
                {
                    var current = ReadCodexTotalTokens(totalUsage);
                    // Example: snapshots 100, 250, 250, 80 credit 100, 150, 0, then 80, leaving
                    // prevTotal at 80. A zero snapshot credits nothing and does not reset the
                    // baseline.
                    if (current > prevTotal)
                    {
                        // Normal monotonic growth — credit the delta to this turn.
                        deltaTotal = current - prevTotal;
                        prevTotal = current;
                    }
                    else if (current > 0 && current < prevTotal)
                    {
                        // The cumulative total dropped (e.g. the context was compacted).
                        // The new value is a fresh baseline.
                        deltaTotal = current;
                        prevTotal = current;
                    }
                    // current == prevTotal or current == 0: no tokens since last event,
                    // nothing to credit. Leave prevTotal unchanged.
                }
                else if (payload.Value.TryGetProperty("last_token_usage", out var lastUsage)
                    && lastUsage.ValueKind == JsonValueKind.Object)
                {
                    // Fallback: only last_token_usage present. Track as an absolute snapshot —
                    // without a prior total we can't compute a delta.
                    deltaTotal = ReadCodexTotalTokens(lastUsage);
                }

                if (deltaTotal <= 0)
                {
                    continue;
                }

                // Falls back to the file date when the line has no parsable timestamp.
                var localDate = TryParseLocalDate(root, "timestamp") ?? fallbackLocalDate;
                var key = (providerId, localDate);
                // Several turns on the same provider and date add into one row.
                rows[key] = rows.GetValueOrDefault(key) + deltaTotal;
            }
            catch
            {
                // Malformed line inside an otherwise valid session — skip and continue.
            }
        }

        return rows;
    }

    /// <summary>
    /// Looks in payload.thread_settings.model first, then payload.model, then a top-level model,
    /// and returns the first non-empty value or whatever the last lookup gives.
    /// </summary>
    private static string? ExtractCodexModel(JsonElement root)
    {
        if (root.TryGetProperty("payload", out var payload)
            && payload.ValueKind == JsonValueKind.Object)
        {
            if (payload.TryGetProperty("thread_settings", out var threadSettings)
                && threadSettings.ValueKind == JsonValueKind.Object)
            {
                var fromThreadSettings = AiUsageParsers.GetString(threadSettings, "model");
                if (!string.IsNullOrEmpty(fromThreadSettings))
                {
                    return fromThreadSettings;
                }
            }

            var fromPayload = AiUsageParsers.GetString(payload, "model");
            if (!string.IsNullOrEmpty(fromPayload))
            {
                return fromPayload;
            }
        }

        return AiUsageParsers.GetString(root, "model");
    }

    /// <summary>
    /// Order matters: a name containing both "claude" and "gpt" classifies as claude. Matching
    /// ignores case, so "Gemini-Pro" gives gemini.
    /// </summary>
    internal static string? ClassifyProviderFromModel(string model)
    {
        if (model.Contains("claude", StringComparison.OrdinalIgnoreCase))
        {
            return "claude";
        }

        if (model.Contains("gemini", StringComparison.OrdinalIgnoreCase))
        {
            return "gemini";
        }

        // The o1/o3/o4 checks are prefix-only, so "o3-mini" matches, but a name that merely
        // contains "o3" elsewhere does not.
        if (model.Contains("gpt", StringComparison.OrdinalIgnoreCase)
            || model.Contains("codex", StringComparison.OrdinalIgnoreCase)
            || model.Contains("openai", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("o4", StringComparison.OrdinalIgnoreCase))
        {
            return "codex";
        }

        // Null lets the caller keep its current provider.
        return null;
    }

    /// <summary>
    /// Prefers payload.info, then a top-level info object. Either must be a JSON object, or null is
    /// returned.
    /// </summary>
    private static JsonElement? FindCodexTokenInfo(JsonElement root)
    {
        if (root.TryGetProperty("payload", out var payload)
            && payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("info", out var info)
            && info.ValueKind == JsonValueKind.Object)
        {
            return info;
        }

        // A top-level "info" object is used only when payload.info is absent or not an object.
        if (root.TryGetProperty("info", out var chatInfo)
            && chatInfo.ValueKind == JsonValueKind.Object)
        {
            return chatInfo;
        }

        return null;
    }

    /// <summary>
    /// Reads a cumulative `total_token_usage` snapshot. Prefers the provider-reported
    /// `total_tokens` field; falls back to input+output sum.
    /// </summary>
    private static long ReadCodexTotalTokens(JsonElement usage)
    {
        // GetInt64 yields 0 for missing, non-numeric or non-positive fields, so a zero or absent
        // total_tokens falls through to the sum.
        var total = GetInt64(usage, "total_tokens");
        if (total > 0)
        {
            return total;
        }

        var input = GetInt64(usage, "input_tokens");
        var output = GetInt64(usage, "output_tokens");
        // For example, input_tokens 300 and output_tokens 40 with no total give 340. Missing
        // fields count as 0.
        return Math.Max(0, input + output);
    }

    /// <summary>
    /// Collects candidate events during the read, then folds them into per-date rows once the whole
    /// file is read, all under the "claude" provider.
    /// </summary>
    internal static Dictionary<(string ProviderId, DateOnly LocalDate), long> ParseClaudeFile(
        string path,
        DateOnly fallbackLocalDate)
    {
        var rows = new Dictionary<(string ProviderId, DateOnly LocalDate), long>();
        // Claude Code can emit several JSONL lines for a single API response with the same
        // usage. Deduplicate by message id and requestId, keeping the largest count, so the
        // same response's tokens aren't counted multiple times.
        var uniqueByRequest = new Dictionary<string, (DateOnly LocalDate, long Tokens)>(StringComparer.Ordinal);
        // Events with neither a message id nor a request id cannot be matched, so each one is
        // counted.
        var noRequestId = new List<(DateOnly LocalDate, long Tokens)>();

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Cheap substring filter: a line must mention both "usage" and input_tokens before it
            // is parsed.
            if (line.Length == 0 || !line.Contains("\"usage\"", StringComparison.Ordinal) || !line.Contains("input_tokens", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                JsonElement usage;
                string? messageId = null;
                // A usage object nested under message also supplies the message id. A top-level
                // usage object has no id from here, leaving only requestId for the dedupe.
                if (root.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.Object
                    && message.TryGetProperty("usage", out var nested)
                    && nested.ValueKind == JsonValueKind.Object)
                {
                    usage = nested;
                    messageId = AiUsageParsers.GetString(message, "id");
                }
                else if (root.TryGetProperty("usage", out var direct)
                    && direct.ValueKind == JsonValueKind.Object)
                {
                    usage = direct;
                }
                else
                {
                    continue;
                }

                // Cache creation and cache read tokens count alongside plain input and output. For
                // example, 10 + 2000 + 500 + 80 gives 2590.
                var eventTokens = GetInt64(usage, "input_tokens")
                    + GetInt64(usage, "cache_creation_input_tokens")
                    + GetInt64(usage, "cache_read_input_tokens")
                    + GetInt64(usage, "output_tokens");
                if (eventTokens <= 0)
                {
                    continue;
                }

                var localDate = TryParseLocalDate(root, "timestamp") ?? fallbackLocalDate;
                var requestId = AiUsageParsers.GetString(root, "requestId");
                // The key joins both ids with '|', so either id alone is enough to dedupe. For
                // example, "msg1|" and "msg1|req9" are different keys.
                var dedupeKey = !string.IsNullOrEmpty(messageId) || !string.IsNullOrEmpty(requestId)
                    ? $"{messageId}|{requestId}"
                    : null;

                if (dedupeKey is not null)
                {
                    // The larger count wins and brings its own date. Lines of 120 then 150 tokens
                    // for one key keep 150, while a tie keeps the first line.
                    if (!uniqueByRequest.TryGetValue(dedupeKey, out var existing) || eventTokens > existing.Tokens)
                    {
                        uniqueByRequest[dedupeKey] = (localDate, eventTokens);
                    }
                }
                else
                {
                    noRequestId.Add((localDate, eventTokens));
                }
            }
            catch
            {
                // Malformed line; skip.
            }
        }

        // Each key's kept count is added once, under the date stored with it.
        foreach (var (_, (localDate, tokens)) in uniqueByRequest)
        {
            var key = ("claude", localDate);
            rows[key] = rows.GetValueOrDefault(key) + tokens;
        }

        foreach (var (localDate, tokens) in noRequestId)
        {
            var key = ("claude", localDate);
            rows[key] = rows.GetValueOrDefault(key) + tokens;
        }

        return rows;
    }

    /// <summary>
    /// Returns null for a missing, blank or unparsable value, which makes callers use the file's
    /// date.
    /// </summary>
    private static DateOnly? TryParseLocalDate(JsonElement obj, string prop)
    {
        var raw = AiUsageParsers.GetString(obj, prop);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Timestamps without an explicit offset are assumed to be UTC.
        if (DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var dto))
        {
            // The date comes from the machine's local time zone. For example, 23:30Z on a UTC+2
            // machine counts on the next local day.
            return DateOnly.FromDateTime(dto.LocalDateTime);
        }

        return null;
    }

    /// <summary>
    /// Returns only positive whole values; zero, negatives, strings, missing properties and
    /// non-object inputs all give 0.
    /// </summary>
    private static long GetInt64(JsonElement obj, string prop)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(prop, out var el))
        {
            return 0;
        }

        // Integer JSON numbers that fit in a long are returned as they are.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var i) && i > 0)
        {
            return i;
        }

        // Fractional or exponent-form numbers are truncated. For example, 12.7 gives 12 and 1e3
        // gives 1000.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d) && double.IsFinite(d) && d > 0)
        {
            return (long)d;
        }

        return 0;
    }
}
