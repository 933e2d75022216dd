using Jaltatec.Core.GoogleAnalytics;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

/// <summary>Presentation model stored in source and transmitted to view.</summary>
internal sealed record GoogleAnalyticsEntry(
    GaRealtimeSnapshot? Realtime,
    GaReportSnapshot? Report,
    bool HasCredentials,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset? RealtimeAttemptedAt,
    DateTimeOffset? ReportAttemptedAt,
    bool IsLoading = false);
