/*
 * Snapshot of the GitHub widget: the last data, its error, the attempt time and a loading flag.
 */
using Jaltatec.Core.GitHub;

namespace Jaltatec_App.Widgets.GitHub;

internal sealed record GitHubEntry(
    GitHubSnapshot? Snapshot,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset? AttemptedAt,
    bool IsLoading = false);
