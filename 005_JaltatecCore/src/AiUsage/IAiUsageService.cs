using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltatec.Core.AiUsage;

/// <summary>Fetches usage for the enabled providers and produces one aggregate snapshot.</summary>
public interface IAiUsageService
{
    /// <summary>Fetches usage for the given providers.</summary>
    Task<AiUsageSnapshot> FetchAllAsync(
        IReadOnlyList<string> providerIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches usage for the given providers and extra accounts; by default the accounts
    /// are ignored and only <paramref name="providerIds"/> are fetched.
    /// </summary>
    public Task<AiUsageSnapshot> FetchAllAsync(
        IReadOnlyList<string> providerIds,
        IReadOnlyList<AiAccount> accounts,
        CancellationToken cancellationToken = default) => FetchAllAsync(providerIds, cancellationToken);
}
