namespace Jaltatec.Core.GitHub;

/// <summary>
/// Pull requests and issues for the GitHub widget. Failures surface as
/// <see cref="GitHubServiceException"/>; a rejected token has the code "auth.invalid".
/// </summary>
public interface IGitHubService
{
    Task<GitHubSnapshot> FetchAsync(GitHubOptions options, string? token, CancellationToken ct);

    /// <summary>Returns the login the token authenticates as.</summary>
    Task<string> ValidateTokenAsync(string token, CancellationToken ct = default);

    Task<IReadOnlyList<GitHubRepositorySummary>> ListUserRepositoriesAsync(string token, CancellationToken ct);

    Task<IReadOnlyList<GitHubRepositorySummary>> SearchRepositoriesAsync(string query, string? token, CancellationToken ct);
}

// The orders below are the options panel's, which casts the selected index.

/// <summary>All of the user's own items, or only the listed repositories.</summary>
public enum GitHubScope
{
    All,
    SelectedRepositories,

    Personal = All,
}

/// <summary>Which of the user's items count; All is every item the user is involved in.</summary>
public enum GitHubPersonalFilter
{
    All,
    Authored,
    Assigned,
    ReviewRequested,
}

public enum GitHubContentFilter
{
    All,
    OnlyPullRequests,
    OnlyIssues,

    Pr = OnlyPullRequests,
    Issue = OnlyIssues,
}

public enum GitHubBarDisplay
{
    TotalWithBreakdown,
    Split,
    IconOnly,
}
