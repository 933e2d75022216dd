namespace Jaltatec.Core.AiUsage;

/// <summary>
/// One usage window such as a primary 5-hour rate limit or a weekly limit.
/// <see cref="UsedPercent"/> is 0-100.
/// </summary>
public sealed record AiUsageWindow(
    string Key,
    string Label,
    double UsedPercent,
    double? ResetAfterSeconds,
    double? WindowSeconds);

/// <summary>
/// Pay-as-you-go overage spend, kept separate from the rate-limit windows.
/// </summary>
public sealed record AiExtraUsage(string Label, string SummaryText, double? UsedPercent = null);

/// <summary>
/// Today's and the trailing 30 days' estimated API spend for a provider.
/// <see cref="DailyTokens"/> holds one entry per day of the last
/// <see cref="HistoryDays"/> days, oldest first.
/// </summary>
public sealed record AiCostSummary(
    double? TodayCostUsd,
    long TodayTokens,
    double? Last30DaysCostUsd,
    long Last30DaysTokens,
    IReadOnlyList<long>? DailyTokens = null)
{
    /// <summary>
    /// The fixed number of days covered by the spend history.
    /// </summary>
    public const int HistoryDays = 30;
}

/// <summary>
/// Normalised usage data for one provider. <c>Ok=false</c> means the provider
/// could not be queried and <see cref="ErrorMessage"/> explains why; the other
/// fields are then empty.
/// </summary>
public sealed record AiProviderSnapshot(
    string ProviderId,
    bool Ok,
    string? Plan,
    string? Account,
    IReadOnlyList<AiUsageWindow> Windows,
    AiExtraUsage? ExtraUsage,
    AiCostSummary? Cost,
    string? ErrorMessage,
    DateTimeOffset FetchedAt)
{
    /// <summary>
    /// The detailed account-level views (one per local account), if any.
    /// </summary>
    public IReadOnlyList<AiAccountSnapshot>? Accounts { get; init; }

    /// <summary>The first usage window, or null when there is none.</summary>
    public AiUsageWindow? PrimaryWindow => Windows.Count > 0 ? Windows[0] : null;

    /// <summary>A failed snapshot for <paramref name="providerId"/>.</summary>
    public static AiProviderSnapshot Error(string providerId, string message, DateTimeOffset fetchedAt) =>
        new(providerId, false, null, null, [], null, null, message, fetchedAt);
}
