using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Jaltatec.Core.GitHub;

/// <summary>
/// The GitHub REST API behind the GitHub widget: the user's open pull requests and issues through
/// the issue search, the token check, and the repository lists of the options panel. The API
/// address is <see cref="DefaultApiBaseUrl"/>, or <see cref="ApiUrlVariable"/> when set.
/// Failures are <see cref="GitHubServiceException"/> with the codes the widget reads:
/// auth.invalid, rate.limit, repo.invalid, http.network, http.timeout, http.error, http.invalid.
/// </summary>
public sealed class GitHubApiService : IGitHubService
{
    public const string DefaultApiBaseUrl = "https://api.github.com";
    public const string ApiUrlVariable = "JALTATEC_GITHUB_API_URL";

    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public GitHubApiService(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        var fromEnv = Environment.GetEnvironmentVariable(ApiUrlVariable);
        // An explicit URL wins over the variable, and the trailing slash is removed so that paths
        // join with one slash.
        _baseUrl = (baseUrl ?? (string.IsNullOrWhiteSpace(fromEnv) ? DefaultApiBaseUrl : fromEnv.Trim())).TrimEnd('/');
    }

    public async Task<GitHubSnapshot> FetchAsync(GitHubOptions options, string? token, CancellationToken ct)
    {
        // Everything below reads only the normalized copy.
        options = options.Normalize();
        // One RateLimit per fetch keeps the lowest remaining budget seen across all of its
        // requests.
        var rate = new RateLimit();
        var hasToken = !string.IsNullOrWhiteSpace(token);
        var personal = options.Scope == GitHubScope.All;
        // The login is requested only when a token is given, and a rejected token fails the whole
        // fetch here as auth.invalid.
        var login = hasToken ? await GetLoginAsync(token!, rate, ct).ConfigureAwait(false) : string.Empty;
        // Closed items and archived repositories are excluded from every search.
        var qualifiers = new List<string> { "is:open", "archived:false" };
        var failed = new List<string>();
        if (personal)
        {
            // Any filter value not listed here falls back to involves.
            qualifiers.Add(options.PersonalFilter switch
            {
                GitHubPersonalFilter.Authored => $"author:{login}",
                GitHubPersonalFilter.Assigned => $"assignee:{login}",
                GitHubPersonalFilter.ReviewRequested => $"review-requested:{login}",
                _ => $"involves:{login}"
            });
        }
        else
        {
            // One unreachable repository would fail the whole search, so each is checked first and
            // reported apart.
            var reachable = new List<string>();
            // The repositories are checked in order, and each check is one more request against
            // the rate budget.
            foreach (var repository in options.Repositories)
            {
                using var response = await SendAsync($"repos/{repository}", token, rate, ct, throwOnError: false).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    reachable.Add(repository);
                }
                else if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.UnavailableForLegalReasons
                         && !IsRateLimited(response))
                {
                    failed.Add(repository);
                }
                else
                {
                    // Any other failure, such as 401 or a server error, aborts the fetch.
                    throw Error(response);
                }
            }

            if (reachable.Count == 0)
            {
                // When every repository fails there is nothing to search, and the message lists
                // all of them.
                throw new GitHubServiceException("repo.invalid", string.Join(", ", failed));
            }

            qualifiers.AddRange(reachable.Select(repository => $"repo:{repository}"));
            // Without a token there is no login, so this narrowing is skipped.
            if (options.OnlyInvolvedInRepositories && hasToken)
            {
                qualifiers.Add($"involves:{login}");
            }
        }

        var query = string.Join(' ', qualifiers);
        // A tab that is not searched stays empty with a total of 0.
        var pullRequests = (Items: (IReadOnlyList<GitHubItem>)[], Total: 0);
        var issues = (Items: (IReadOnlyList<GitHubItem>)[], Total: 0);
        if (options.ContentFilter != GitHubContentFilter.OnlyIssues)
        {
            // Drafts are excluded in the query itself, so the total already leaves them out.
            pullRequests = await SearchIssuesAsync(
                query + " is:pr" + (options.IncludeDrafts ? string.Empty : " draft:false"),
                options.MaxItemsPerTab, token, rate, ct).ConfigureAwait(false);
        }

        // Review requests exist only on pull requests.
        if (options.ContentFilter != GitHubContentFilter.OnlyPullRequests
            && !(personal && options.PersonalFilter == GitHubPersonalFilter.ReviewRequested))
        {
            issues = await SearchIssuesAsync(query + " is:issue", options.MaxItemsPerTab, token, rate, ct).ConfigureAwait(false);
        }

        return new GitHubSnapshot(
            DateTimeOffset.UtcNow,
            login,
            pullRequests.Items,
            issues.Items,
            pullRequests.Total,
            issues.Total,
            rate.Remaining,
            rate.ResetAt,
            failed.Count > 0 ? failed : null);
    }

    public async Task<string> ValidateTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            // A blank token fails without making a request.
            throw new GitHubServiceException("auth.invalid", "The token is empty.");
        }

        // A fresh budget tracker whose readings are discarded.
        return await GetLoginAsync(token, new RateLimit(), ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GitHubRepositorySummary>> ListUserRepositoriesAsync(string token, CancellationToken ct)
    {
        // Only the first page of 100, most recently updated first; later pages are never
        // requested.
        using var document = await GetJsonAsync("user/repos?per_page=100&sort=updated", token, new RateLimit(), ct).ConfigureAwait(false);
        return ReadRepositories(document.RootElement);
    }

    public async Task<IReadOnlyList<GitHubRepositorySummary>> SearchRepositoriesAsync(string query, string? token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        using var document = await GetJsonAsync(
            $"search/repositories?q={Uri.EscapeDataString(query.Trim())}&per_page=10", token, new RateLimit(), ct).ConfigureAwait(false);
        // A missing items property fails here, and a non-array one fails in ReadRepositories; both
        // give http.invalid.
        return document.RootElement.TryGetProperty("items", out var items)
            ? ReadRepositories(items)
            : throw new GitHubServiceException("http.invalid", "The repository search answered without items.");
    }

    private async Task<string> GetLoginAsync(string token, RateLimit rate, CancellationToken ct)
    {
        using var document = await GetJsonAsync("user", token, rate, ct).ConfigureAwait(false);
        return document.RootElement.ValueKind == JsonValueKind.Object
            && document.RootElement.TryGetProperty("login", out var login)
            && login.ValueKind == JsonValueKind.String
            && login.GetString() is { Length: > 0 } value
            ? value
            : throw new GitHubServiceException("http.invalid", "GitHub answered without a login.");
    }

    private async Task<(IReadOnlyList<GitHubItem> Items, int Total)> SearchIssuesAsync(
        string query, int maxItems, string? token, RateLimit rate, CancellationToken ct)
    {
        // per_page asks for maxItems, and the loop below still stops there. total_count counts
        // every match, not only the returned ones.
        using var document = await GetJsonAsync(
            $"search/issues?q={Uri.EscapeDataString(query)}&sort=updated&order=desc&per_page={maxItems}",
            token, rate, ct).ConfigureAwait(false);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array
            || !root.TryGetProperty("total_count", out var total) || !total.TryGetInt32(out var totalCount))
        {
            throw new GitHubServiceException("http.invalid", "The issue search answered in an unknown shape.");
        }

        var result = new List<GitHubItem>();
        foreach (var item in items.EnumerateArray())
        {
            result.Add(ReadItem(item));
            if (result.Count >= maxItems)
            {
                break;
            }
        }

        return (result, totalCount);
    }

    /// <summary>
    /// id, number, title, html_url, repository_url and updated_at are required. One missing or of
    /// the wrong type fails the whole search as http.invalid.
    /// </summary>
    private static GitHubItem ReadItem(JsonElement item)
    {
        try
        {
            var repositoryUrl = item.GetProperty("repository_url").GetString() ?? string.Empty;
            // The repository is the path after /repos/, so ".../repos/owner/name" gives
            // "owner/name"; without the marker it is empty.
            var marker = repositoryUrl.IndexOf("/repos/", StringComparison.Ordinal);
            // Labels that are not objects or have no name are skipped.
            var labels = item.TryGetProperty("labels", out var labelArray) && labelArray.ValueKind == JsonValueKind.Array
                ? labelArray.EnumerateArray()
                    .Select(label => label.ValueKind == JsonValueKind.Object && label.TryGetProperty("name", out var name) ? name.GetString() : null)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Select(name => name!)
                    .ToList()
                : [];
            return new GitHubItem(
                item.GetProperty("id").GetInt64(),
                item.GetProperty("number").GetInt32(),
                item.GetProperty("title").GetString() ?? string.Empty,
                item.GetProperty("html_url").GetString() ?? string.Empty,
                marker >= 0 ? repositoryUrl[(marker + "/repos/".Length)..] : string.Empty,
                item.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object
                    && user.TryGetProperty("login", out var author) ? author.GetString() ?? string.Empty : string.Empty,
                item.TryGetProperty("pull_request", out var pull) && pull.ValueKind == JsonValueKind.Object,
                item.TryGetProperty("draft", out var draft) && draft.ValueKind == JsonValueKind.True,
                item.TryGetProperty("comments", out var comments) && comments.TryGetInt32(out var count) ? count : 0,
                DateTimeOffset.Parse(item.GetProperty("updated_at").GetString() ?? string.Empty, CultureInfo.InvariantCulture),
                labels);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new GitHubServiceException("http.invalid", "A search result lacks its fields.", exception);
        }
    }

    /// <summary>
    /// Entries without a string full_name are skipped. private defaults to false and description to
    /// empty.
    /// </summary>
    private static IReadOnlyList<GitHubRepositorySummary> ReadRepositories(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new GitHubServiceException("http.invalid", "GitHub answered without a repository list.");
        }

        return array.EnumerateArray()
            .Where(repository => repository.ValueKind == JsonValueKind.Object
                && repository.TryGetProperty("full_name", out var name) && name.ValueKind == JsonValueKind.String)
            .Select(repository => new GitHubRepositorySummary(
                repository.GetProperty("full_name").GetString()!,
                repository.TryGetProperty("private", out var isPrivate) && isPrivate.ValueKind == JsonValueKind.True,
                repository.TryGetProperty("description", out var description) && description.ValueKind == JsonValueKind.String
                    ? description.GetString()!
                    : string.Empty))
            .ToList();
    }

    private async Task<JsonDocument> GetJsonAsync(string path, string? token, RateLimit rate, CancellationToken ct)
    {
        // The document is fully parsed from the stream, so the response can be disposed on return.
        using var response = await SendAsync(path, token, rate, ct, throwOnError: true).ConfigureAwait(false);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new GitHubServiceException("http.invalid", "GitHub answered with something that is not JSON.", exception);
        }
    }

    /// <summary>
    /// With throwOnError false the caller owns the returned response and must dispose it, even when
    /// it failed.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(string path, string? token, RateLimit rate, CancellationToken ct, bool throwOnError)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/{path}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Jaltatec", "1.0"));
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
        if (!string.IsNullOrWhiteSpace(token))
        {
            // Trimmed so that a pasted token with a trailing newline still authenticates.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new GitHubServiceException("http.timeout", "GitHub did not answer in time.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new GitHubServiceException("http.network", "GitHub could not be reached.", exception);
        }

        // Read before the error check, so failing answers also lower the recorded budget.
        rate.Read(response);
        if (throwOnError && !response.IsSuccessStatusCode)
        {
            using (response)
            {
                // Error reads only the status and headers, and it runs before the using disposes
                // the response.
                throw Error(response);
            }
        }

        return response;
    }

    /// <summary>
    /// A 403 counts as a rate limit only when the remaining budget header is "0" or Retry-After is
    /// present; other 403s stay permission errors.
    /// </summary>
    private static bool IsRateLimited(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.TooManyRequests
        || (response.StatusCode == HttpStatusCode.Forbidden
            && (Header(response, "X-RateLimit-Remaining") == "0" || response.Headers.RetryAfter is not null));

    private static GitHubServiceException Error(HttpResponseMessage response)
    {
        if (IsRateLimited(response))
        {
            return new GitHubServiceException("rate.limit", "The GitHub rate limit is used up.");
        }

        // A rejected search (422) is reported as repo.invalid, the same code as unreachable
        // repositories.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new GitHubServiceException("auth.invalid", "GitHub rejected the token."),
            HttpStatusCode.UnprocessableEntity => new GitHubServiceException("repo.invalid", "GitHub rejected the search."),
            _ => new GitHubServiceException("http.error", $"GitHub answered {(int)response.StatusCode}.")
        };
    }

    /// <summary>
    /// Takes the first value only, or null when the header is absent.
    /// </summary>
    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>The lowest remaining budget seen during one fetch, with its reset time.</summary>
    private sealed class RateLimit
    {
        public int? Remaining { get; private set; }
        public DateTimeOffset? ResetAt { get; private set; }

        public void Read(HttpResponseMessage response)
        {
            // Answers without the header, or with a budget no lower than one already seen, are
            // ignored, so the reset time stays paired with the lowest count.
            if (!int.TryParse(Header(response, "X-RateLimit-Remaining"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var remaining)
                || (Remaining is { } known && known <= remaining))
            {
                return;
            }

            Remaining = remaining;
            // A missing or unreadable reset header clears any reset time recorded earlier.
            ResetAt = long.TryParse(Header(response, "X-RateLimit-Reset"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var reset)
                ? DateTimeOffset.FromUnixTimeSeconds(reset)
                : null;
        }
    }
}
