using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Jaltatec.Core.AiUsage;

/// <summary>
/// Plan usage of the AI coding tools signed in on this computer. Each provider is read with the
/// credentials its own tool keeps on disk (the files the options panel names), asked through its
/// usage endpoint, and the answer handed to <see cref="AiUsageParsers"/>; local token counts come
/// from <see cref="AiUsageTokenScanner"/>. A provider that fails gives an error snapshot, never
/// an exception. Every remote endpoint can be pointed at one other address with
/// <see cref="BaseUrlVariable"/> (paths are kept).
/// </summary>
public sealed class AiUsageService : IAiUsageService
{
    public const string BaseUrlVariable = "JALTATEC_AI_USAGE_URL";

    private static readonly IReadOnlyDictionary<string, string> DefaultBaseUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [AiProviderIds.Codex] = "https://chatgpt.com",
        [AiProviderIds.Claude] = "https://api.anthropic.com",
        [AiProviderIds.Cursor] = "https://cursor.com",
        [AiProviderIds.Gemini] = "https://cloudcode-pa.googleapis.com",
        [AiProviderIds.Copilot] = "https://api.github.com",
        [AiProviderIds.OpenCode] = "https://opencode.ai",
    };

    private readonly HttpClient _http;
    private readonly Func<string?> _readGitHubToken;
    private readonly string? _baseUrl;
    private readonly string _home;
    private readonly Func<DateTimeOffset> _now;
    private readonly AiUsageTokenScanner _scanner = new();

    public AiUsageService(
        HttpClient http,
        Func<string?> readGitHubToken,
        string? baseUrl = null,
        string? homeDirectory = null,
        Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _readGitHubToken = readGitHubToken;
        var fromEnv = Environment.GetEnvironmentVariable(BaseUrlVariable);
        _baseUrl = (baseUrl ?? (string.IsNullOrWhiteSpace(fromEnv) ? null : fromEnv.Trim()))?.TrimEnd('/');
        _home = homeDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public Task<AiUsageSnapshot> FetchAllAsync(IReadOnlyList<string> providerIds, CancellationToken cancellationToken = default) =>
        FetchAllAsync(providerIds, [], cancellationToken);

    /// <summary>
    /// Fetches every known provider in parallel. A provider with extra accounts gets one snapshot
    /// per account in <see cref="AiProviderSnapshot.Accounts"/>, this computer's login first; its
    /// own fields are those of the first account.
    /// </summary>
    public async Task<AiUsageSnapshot> FetchAllAsync(
        IReadOnlyList<string> providerIds,
        IReadOnlyList<AiAccount> accounts,
        CancellationToken cancellationToken = default)
    {
        var ids = providerIds
            .Select(id => AiProviderIds.Find(id)?.Id)
            .Where(id => id is not null)
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var tasks = ids.Select(id => FetchWithAccountsAsync(id, accounts, cancellationToken)).ToList();
        var snapshots = await Task.WhenAll(tasks).ConfigureAwait(false);
        var providers = new Dictionary<string, AiProviderSnapshot>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < ids.Count; i++)
        {
            providers[ids[i]] = snapshots[i];
        }

        return new AiUsageSnapshot(providers, _now());
    }

    private async Task<AiProviderSnapshot> FetchWithAccountsAsync(string id, IReadOnlyList<AiAccount> accounts, CancellationToken ct)
    {
        var own = await FetchSafeAsync(id, null, ct).ConfigureAwait(false);
        var extra = accounts
            .Where(account => string.Equals(account.Provider, id, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(account.Home))
            .ToList();
        if (extra.Count == 0)
        {
            return own;
        }

        var list = new List<AiAccountSnapshot> { new(Path.GetFileName(DefaultHome(id).TrimEnd('/', '\\')), own) };
        var others = await Task.WhenAll(extra.Select(account => FetchSafeAsync(id, account.Home, ct))).ConfigureAwait(false);
        list.AddRange(extra.Select((account, index) => new AiAccountSnapshot(account.Label, others[index])));
        return own with { Accounts = list };
    }

    private async Task<AiProviderSnapshot> FetchSafeAsync(string id, string? accountHome, CancellationToken ct)
    {
        try
        {
            return await FetchProviderAsync(id, accountHome, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (ProviderException exception)
        {
            return AiProviderSnapshot.Error(id, exception.Message, _now());
        }
        catch (TaskCanceledException)
        {
            return AiProviderSnapshot.Error(id, "The usage request timed out.", _now());
        }
        catch (HttpRequestException)
        {
            return AiProviderSnapshot.Error(id, "The usage service could not be reached.", _now());
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException or KeyNotFoundException)
        {
            return AiProviderSnapshot.Error(id, "The usage answer could not be read.", _now());
        }
    }

    private Task<AiProviderSnapshot> FetchProviderAsync(string id, string? accountHome, CancellationToken ct) => id switch
    {
        AiProviderIds.Codex => FetchCodexAsync(accountHome ?? DefaultHome(id), accountHome is not null, ct),
        AiProviderIds.Claude => FetchClaudeAsync(accountHome ?? DefaultHome(id), accountHome is not null, ct),
        AiProviderIds.Cursor => FetchCursorAsync(ct),
        AiProviderIds.Antigravity => FetchAntigravityAsync(ct),
        AiProviderIds.Gemini => FetchGeminiAsync(ct),
        AiProviderIds.Copilot => FetchCopilotAsync(ct),
        AiProviderIds.OpenCode => FetchOpenCodeAsync(ct),
        _ => throw new ProviderException("Unknown provider.")
    };

    private string DefaultHome(string id)
    {
        if (id == AiProviderIds.Codex)
        {
            var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrWhiteSpace(codexHome) ? Path.Combine(_home, ".codex") : codexHome.Trim();
        }

        var claudeDir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")?
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(claudeDir) ? Path.Combine(_home, ".claude") : claudeDir;
    }

    // Codex: auth.json of the Codex CLI (ChatGPT login), usage from the ChatGPT backend.
    private async Task<AiProviderSnapshot> FetchCodexAsync(string home, bool isExtraAccount, CancellationToken ct)
    {
        using var auth = ReadJson(Path.Combine(home, "auth.json"), "Not signed in to Codex (auth.json not found).");
        var tokens = Object(auth.RootElement, "tokens");
        var accessToken = AiUsageParsers.GetString(tokens, "access_token")
            ?? throw new ProviderException("Codex is not signed in with a ChatGPT account.");
        var email = EmailFromJwt(AiUsageParsers.GetString(tokens, "id_token"));
        using var request = Request(HttpMethod.Get, AiProviderIds.Codex, "backend-api/wham/usage");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (AiUsageParsers.GetString(tokens, "account_id") is { } accountId)
        {
            request.Headers.Add("ChatGPT-Account-Id", accountId);
        }

        using var answer = await SendAsync(request, "Codex", ct).ConfigureAwait(false);
        var cost = isExtraAccount
            ? _scanner.ScanCodex(Today(), [Path.Combine(home, "sessions"), Path.Combine(home, "archived_sessions")])
            : _scanner.ScanCodex(Today());
        return AiUsageParsers.ParseCodexUsage(answer.RootElement, email, cost, _now());
    }

    // Claude: OAuth credentials of Claude Code, usage from the Anthropic OAuth usage endpoint.
    private async Task<AiProviderSnapshot> FetchClaudeAsync(string home, bool isExtraAccount, CancellationToken ct)
    {
        using var credentials = ReadJson(Path.Combine(home, ".credentials.json"), "Not signed in to Claude Code (.credentials.json not found).");
        var oauth = Object(credentials.RootElement, "claudeAiOauth");
        var accessToken = AiUsageParsers.GetString(oauth, "accessToken")
            ?? throw new ProviderException("Claude Code has no OAuth login.");
        using var request = Request(HttpMethod.Get, AiProviderIds.Claude, "api/oauth/usage");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("anthropic-beta", "oauth-2025-04-20");
        using var answer = await SendAsync(request, "Claude", ct).ConfigureAwait(false);
        // An extra account counts only its own logs; this computer's login also counts Codex turns
        // run on Claude models, as the scanner does by default.
        var cost = isExtraAccount
            ? _scanner.ScanClaude(Today(), [Path.Combine(home, "projects")], [])
            : _scanner.ScanClaude(Today());
        return AiUsageParsers.ParseClaudeUsage(answer.RootElement, AiUsageParsers.GetString(oauth, "subscriptionType"), cost, _now());
    }

    // Cursor: the editor's session token from its state database; usage summary, or the older
    // per-model request counts when the summary is not offered.
    private async Task<AiProviderSnapshot> FetchCursorAsync(CancellationToken ct)
    {
        var database = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cursor", "User", "globalStorage", "state.vscdb")
            : Path.Combine(_home, ".config", "Cursor", "User", "globalStorage", "state.vscdb");
        if (!File.Exists(database))
        {
            throw new ProviderException("Not signed in to Cursor (state.vscdb not found).");
        }

        var values = ReadCursorState(database);
        var accessToken = values.GetValueOrDefault("cursorAuth/accessToken")
            ?? throw new ProviderException("Cursor is not signed in.");
        var email = values.GetValueOrDefault("cursorAuth/cachedEmail");
        var plan = values.GetValueOrDefault("cursorAuth/stripeMembershipType");
        var subject = AiUsageParsers.TryDecodeJwtPayload(accessToken) is { } payload
            ? AiUsageParsers.GetString(payload, "sub")
            : null;
        var userId = subject?.Split('|').Last()
            ?? throw new ProviderException("The Cursor session token has no user.");
        var cookie = $"WorkosCursorSessionToken={userId}%3A%3A{accessToken}";

        using (var summary = Request(HttpMethod.Get, AiProviderIds.Cursor, "api/usage-summary"))
        {
            summary.Headers.Add("Cookie", cookie);
            using var response = await _http.SendAsync(summary, ct).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                using var answer = await ReadAnswerAsync(response, "Cursor", ct).ConfigureAwait(false);
                return AiUsageParsers.ParseCursorSummary(answer.RootElement, plan, email, _now());
            }
        }

        using var legacy = Request(HttpMethod.Get, AiProviderIds.Cursor, $"api/usage?user={Uri.EscapeDataString(userId)}");
        legacy.Headers.Add("Cookie", cookie);
        using var legacyAnswer = await SendAsync(legacy, "Cursor", ct).ConfigureAwait(false);
        return AiUsageParsers.ParseCursorLegacyUsage(legacyAnswer.RootElement, plan, email, _now());
    }

    private static Dictionary<string, string> ReadCursorState(string database)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = database,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM ItemTable WHERE key IN ($token, $email, $plan)";
        command.Parameters.AddWithValue("$token", "cursorAuth/accessToken");
        command.Parameters.AddWithValue("$email", "cursorAuth/cachedEmail");
        command.Parameters.AddWithValue("$plan", "cursorAuth/stripeMembershipType");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var value = reader.GetValue(1) switch
            {
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                var other => Convert.ToString(other, System.Globalization.CultureInfo.InvariantCulture)
            };
            if (!string.IsNullOrWhiteSpace(value))
            {
                values[reader.GetString(0)] = value.Trim().Trim('"');
            }
        }

        return values;
    }

    // Antigravity: its local language server writes a hub file (pid, CSRF token, ports); the user
    // status comes from that server on this machine.
    private async Task<AiProviderSnapshot> FetchAntigravityAsync(CancellationToken ct)
    {
        var folder = Path.Combine(_home, ".antigravity");
        var hubs = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList()
            : [];
        foreach (var file in hubs)
        {
            (int Pid, string CsrfToken, List<int> Ports)? hub;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllBytes(file.FullName));
                hub = AiUsageParsers.ParseAntigravityHubFile(document.RootElement);
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
                continue;
            }

            if (hub is not { } server || (server.Pid > 0 && !IsRunning(server.Pid)))
            {
                continue;
            }

            foreach (var port in server.Ports)
            {
                foreach (var scheme in new[] { "https", "http" })
                {
                    using var request = new HttpRequestMessage(
                        HttpMethod.Post,
                        $"{scheme}://127.0.0.1:{port}/exa.language_server_pb.LanguageServerService/GetUserStatus")
                    {
                        Content = JsonContent.Create(new { metadata = new { ideName = "antigravity", extensionName = "antigravity" } })
                    };
                    request.Headers.Add("X-Codeium-Csrf-Token", server.CsrfToken);
                    request.Headers.Add("Connect-Protocol-Version", "1");
                    try
                    {
                        using var answer = await SendAsync(request, "Antigravity", ct).ConfigureAwait(false);
                        return AiUsageParsers.ParseAntigravityUserStatus(answer.RootElement, _now());
                    }
                    catch (Exception exception) when (exception is HttpRequestException or ProviderException
                        || (exception is TaskCanceledException && !ct.IsCancellationRequested))
                    {
                        // The next port or scheme may be the one the server listens on.
                    }
                }
            }
        }

        throw new ProviderException("Antigravity is not running.");
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    // Gemini: OAuth credentials of the Gemini CLI; the Code Assist project first, then its quota.
    private async Task<AiProviderSnapshot> FetchGeminiAsync(CancellationToken ct)
    {
        using var credentials = ReadJson(Path.Combine(_home, ".gemini", "oauth_creds.json"), "Not signed in to Gemini CLI (oauth_creds.json not found).");
        var accessToken = AiUsageParsers.GetString(credentials.RootElement, "access_token")
            ?? throw new ProviderException("Gemini CLI has no OAuth login.");
        var email = EmailFromJwt(AiUsageParsers.GetString(credentials.RootElement, "id_token"));

        using var load = Request(HttpMethod.Post, AiProviderIds.Gemini, "v1internal:loadCodeAssist");
        load.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        load.Content = JsonContent.Create(new { metadata = new { ideType = "IDE_UNSPECIFIED", pluginType = "GEMINI" } });
        using var assist = await SendAsync(load, "Gemini", ct).ConfigureAwait(false);
        var project = AiUsageParsers.GetString(assist.RootElement, "cloudaicompanionProject");
        var plan = AiUsageParsers.GetString(Object(assist.RootElement, "currentTier"), "name");

        using var quota = Request(HttpMethod.Post, AiProviderIds.Gemini, "v1internal:retrieveUserQuota");
        quota.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        quota.Content = JsonContent.Create(new { project });
        using var answer = await SendAsync(quota, "Gemini", ct).ConfigureAwait(false);
        return AiUsageParsers.ParseGeminiQuota(answer.RootElement, plan, email, _now(), _scanner.ScanGemini(Today()));
    }

    // Copilot: the GitHub token the GitHub widget keeps, else GH_TOKEN / GITHUB_TOKEN.
    private async Task<AiProviderSnapshot> FetchCopilotAsync(CancellationToken ct)
    {
        var token = _readGitHubToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            token = Environment.GetEnvironmentVariable("GH_TOKEN") ?? Environment.GetEnvironmentVariable("GITHUB_TOKEN");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ProviderException("No GitHub token for Copilot (set one in the GitHub widget or GH_TOKEN).");
        }

        using var request = Request(HttpMethod.Get, AiProviderIds.Copilot, "copilot_internal/user");
        request.Headers.Authorization = new AuthenticationHeaderValue("token", token.Trim());
        request.Headers.Add("X-GitHub-Api-Version", "2025-04-01");
        using var answer = await SendAsync(request, "Copilot", ct).ConfigureAwait(false);
        return AiUsageParsers.ParseCopilotUsage(answer.RootElement, _now());
    }

    // OpenCode: the API key the OpenCode CLI stores for its Zen service.
    private async Task<AiProviderSnapshot> FetchOpenCodeAsync(CancellationToken ct)
    {
        using var auth = ReadJson(Path.Combine(_home, ".local", "share", "opencode", "auth.json"), "Not signed in to OpenCode (auth.json not found).");
        var entry = Object(auth.RootElement, "opencode");
        var key = AiUsageParsers.GetString(entry, "key") ?? AiUsageParsers.GetString(entry, "access")
            ?? throw new ProviderException("OpenCode has no Zen login.");
        using var request = Request(HttpMethod.Get, AiProviderIds.OpenCode, "zen/v1/usage");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var answer = await SendAsync(request, "OpenCode", ct).ConfigureAwait(false);
        return AiUsageParsers.ParseOpenCodeUsage(answer.RootElement, _now());
    }

    private HttpRequestMessage Request(HttpMethod method, string providerId, string path)
    {
        var request = new HttpRequestMessage(method, $"{_baseUrl ?? DefaultBaseUrls[providerId]}/{path}");
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Jaltatec", "1.0"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, string provider, CancellationToken ct)
    {
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        using (response)
        {
            return await ReadAnswerAsync(response, provider, ct).ConfigureAwait(false);
        }
    }

    private static async Task<JsonDocument> ReadAnswerAsync(HttpResponseMessage response, string provider, CancellationToken ct)
    {
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                throw new ProviderException($"{provider} rejected the saved login; sign in to {provider} again.");
            case HttpStatusCode.TooManyRequests:
                throw new ProviderException($"{provider} is limiting requests; try again later.");
            case >= HttpStatusCode.BadRequest:
                throw new ProviderException($"{provider} answered {(int)response.StatusCode}.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            document.Dispose();
            throw new ProviderException($"{provider} answered in an unknown shape.");
        }

        return document;
    }

    private static JsonDocument ReadJson(string path, string missing)
    {
        if (!File.Exists(path))
        {
            throw new ProviderException(missing);
        }

        return JsonDocument.Parse(File.ReadAllBytes(path));
    }

    private static JsonElement Object(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;

    private static string? EmailFromJwt(string? jwt) =>
        jwt is not null && AiUsageParsers.TryDecodeJwtPayload(jwt) is { } payload ? AiUsageParsers.GetString(payload, "email") : null;

    private DateOnly Today() => DateOnly.FromDateTime(_now().ToLocalTime().DateTime);

    /// <summary>A provider-level failure whose message is shown in the popover.</summary>
    private sealed class ProviderException(string message) : Exception(message);
}
