/*
 * Immutable records carry a repository summary and a single issue or pull request, with its
 * author, labels, comment count and update time.
 */
namespace Jaltatec.Core.GitHub;

public sealed record GitHubRepositorySummary(
    string FullName,
    bool IsPrivate,
    string Description);

public sealed record GitHubItem(
    long Id,
    int Number,
    string Title,
    string HtmlUrl,
    string RepositoryFullName,
    string Author,
    bool IsPullRequest,
    bool IsDraft,
    int Comments,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<string> Labels);
