namespace Jaltatec.Core.GoogleAnalytics;

/// <summary>GA4 Data API access with a service-account key.</summary>
public interface IGoogleAnalyticsService
{
    Task<GaResult<bool>> TestConnectionAsync(string serviceAccountJson, string propertyId, CancellationToken ct = default);

    Task<GaResult<GaRealtimeSnapshot>> FetchRealtimeAsync(string serviceAccountJson, string propertyId, CancellationToken ct = default);

    Task<GaResult<GaReportSnapshot>> FetchReportAsync(string serviceAccountJson, string propertyId, GoogleAnalyticsPeriod period, CancellationToken ct = default);
}

/// <summary>Report period of the widget.</summary>
public enum GoogleAnalyticsPeriod
{
    Today,
    Last7Days,
    Last30Days,
}

/// <summary>What the bar item shows, in the options panel's order.</summary>
public enum GoogleAnalyticsBarMode
{
    Both,
    Realtime,
    Today,
}
