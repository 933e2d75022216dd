/*
 * Declares the result of a GitHub fetch: pull requests, issues, their totals, rate-limit state and
 * an optional list of failed repositories. Also declares an exception that carries a string error
 * code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jaltatec.Core.GitHub;

public sealed record GitHubSnapshot(
    DateTimeOffset FetchedAt,
    string AuthenticatedUser,
    IReadOnlyList<GitHubItem> PullRequests,
    IReadOnlyList<GitHubItem> Issues,
    int TotalPullRequests,
    int TotalIssues,
    int? RateLimitRemaining,
    DateTimeOffset? RateLimitResetAt,
    IReadOnlyList<string>? FailedRepositories = null);

/// <summary>
/// The message and inner exception pass straight to the base Exception. The error code is kept as a
/// separate read-only property.
/// </summary>
public sealed class GitHubServiceException(string errorCode, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string ErrorCode { get; } = errorCode;
}
