/*
 * Holds the user's GitHub settings and keeps them within fixed bounds. TryNormalizeRepository
 * turns a pasted URL or owner/name text into a canonical owner/name string. Normalize applies it
 * to every listed repository and resets out-of-range enums, item counts and refresh intervals to
 * defaults. AddRepository and RemoveRepository return new instances that pass through Normalize,
 * and ValueEquals compares two settings by content.
 */
using System.Text.RegularExpressions;

namespace Jaltatec.Core.GitHub;

public sealed partial record GitHubOptions
{
    public const int MaxRepositories = 8;
    private const int DefaultMaxItems = 15;
    private const int DefaultRefreshMinutes = 5;
    /// <summary>
    /// Only these values survive Normalize; any other RefreshMinutes or MaxItemsPerTab falls back
    /// to the default, so 10 minutes becomes 5.
    /// </summary>
    private static readonly int[] AllowedRefreshMinutes = [2, 5, 15, 30];
    private static readonly int[] AllowedMaxItems = [5, 10, 15, 25];

    public GitHubScope Scope { get; init; }
    public GitHubPersonalFilter PersonalFilter { get; init; }
    public GitHubContentFilter ContentFilter { get; init; }
    public IReadOnlyList<string> Repositories { get; init; } = [];
    public bool OnlyInvolvedInRepositories { get; init; }
    public int MaxItemsPerTab { get; init; } = DefaultMaxItems;
    public int RefreshMinutes { get; init; } = DefaultRefreshMinutes;
    public GitHubBarDisplay BarDisplay { get; init; }
    public bool IncludeDrafts { get; init; } = true;

    public static bool TryNormalizeRepository(string raw, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim();
        if (value.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
        {
            value = value["https://github.com/".Length..];
        }
        else if (value.StartsWith("http://github.com/", StringComparison.OrdinalIgnoreCase))
        {
            value = value["http://github.com/".Length..];
        }
        else if (value.StartsWith("github.com/", StringComparison.OrdinalIgnoreCase))
        {
            value = value["github.com/".Length..];
        }

        // Slashes are trimmed before the suffix check, so "owner/repo.git/" loses both the slash
        // and ".git" and ends as "owner/repo".
        value = value.Trim('/');
        if (value.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^4];
        }

        // The pattern needs exactly one slash, an owner of 1 to 39 letters, digits or inner
        // hyphens, and a name of 1 to 100 letters, digits, dots, underscores or hyphens.
        if (!RepositoryPattern().IsMatch(value))
        {
            return false;
        }

        normalized = value;
        return true;
    }

    public GitHubOptions Normalize()
    {
        // Invalid entries are dropped, case-insensitive duplicates keep their first spelling, and
        // only the first eight survive, in their original order.
        var repositories = (Repositories ?? Array.Empty<string>())
            .Select(repo => TryNormalizeRepository(repo, out var value) ? value : null)
            .Where(repo => repo is not null)
            .Select(repo => repo!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxRepositories)
            .ToArray();

        // Enum values outside their declared members, such as an arbitrary integer cast to the
        // enum, reset to defaults.
        return this with
        {
            Scope = Enum.IsDefined(Scope) ? Scope : GitHubScope.All,
            PersonalFilter = Enum.IsDefined(PersonalFilter)
                ? PersonalFilter
                : GitHubPersonalFilter.All,
            ContentFilter = Enum.IsDefined(ContentFilter)
                ? ContentFilter
                : GitHubContentFilter.All,
            Repositories = repositories,
            MaxItemsPerTab = AllowedMaxItems.Contains(MaxItemsPerTab)
                ? MaxItemsPerTab
                : DefaultMaxItems,
            RefreshMinutes = AllowedRefreshMinutes.Contains(RefreshMinutes)
                ? RefreshMinutes
                : DefaultRefreshMinutes,
            BarDisplay = Enum.IsDefined(BarDisplay) ? BarDisplay : GitHubBarDisplay.TotalWithBreakdown
        };
    }

    public GitHubOptions AddRepository(string raw)
    {
        if (!TryNormalizeRepository(raw, out var normalized))
        {
            return this;
        }

        // A full list, a name already present in any casing, or invalid input all return this same
        // instance unchanged.
        if (Repositories.Count >= MaxRepositories
            || Repositories.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return this;
        }

        return (this with { Repositories = [.. Repositories, normalized] }).Normalize();
    }

    /// <summary>
    /// The argument is compared as given, ignoring case but not normalized, so a URL form will not
    /// match a stored owner/name entry.
    /// </summary>
    public GitHubOptions RemoveRepository(string repository) =>
        (this with
        {
            Repositories = Repositories
                .Where(existing => !string.Equals(existing, repository, StringComparison.OrdinalIgnoreCase))
                .ToArray()
        }).Normalize();

    /// <summary>
    /// Repository lists are compared by content, in order and ignoring case, whereas the record's
    /// generated equality would compare list references.
    /// </summary>
    public bool ValueEquals(GitHubOptions? other) =>
        other is not null
        && Scope == other.Scope
        && PersonalFilter == other.PersonalFilter
        && ContentFilter == other.ContentFilter
        && MaxItemsPerTab == other.MaxItemsPerTab
        && RefreshMinutes == other.RefreshMinutes
        && BarDisplay == other.BarDisplay
        && IncludeDrafts == other.IncludeDrafts
        && OnlyInvolvedInRepositories == other.OnlyInvolvedInRepositories
        && Repositories.SequenceEqual(other.Repositories, StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,37}[A-Za-z0-9])?/[A-Za-z0-9._-]{1,100}$")]
    private static partial Regex RepositoryPattern();
}
