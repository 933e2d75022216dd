/*
 * Immutable record holding a usage snapshot, the selected provider, the last attempt time and a
 * loading flag.
 */
using Jaltatec.Core.AiUsage;

namespace Jaltatec_App.Widgets.AiUsage;

internal sealed record AiUsageEntry(
    AiUsageSnapshot Snapshot,
    string SelectedProviderId,
    DateTimeOffset? AttemptedAt,
    bool IsLoading = false);
