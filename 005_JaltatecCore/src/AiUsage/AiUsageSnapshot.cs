using System;
using System.Collections.Generic;

namespace Jaltatec.Core.AiUsage;

/// <summary>One result of the latest refresh: providers keyed by id plus the fetch time.</summary>
public sealed record AiUsageSnapshot(IReadOnlyDictionary<string, AiProviderSnapshot> Providers, DateTimeOffset FetchedAt)
{
    /// <summary>
    /// A MinValue fetch time marks that nothing has been fetched yet.
    /// </summary>
    public static AiUsageSnapshot Empty { get; } = new(
        new Dictionary<string, AiProviderSnapshot>(System.StringComparer.OrdinalIgnoreCase),
        DateTimeOffset.MinValue);
}
