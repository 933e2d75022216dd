namespace Jaltatec.Core.Telemetry;

/// <summary>Sanitized error event. It is never an exception object or log line.</summary>
public sealed record ErrorReport(
    string Kind,
    string Fingerprint,
    string Type,
    string Message,
    string Stack,
    string? WidgetId,
    string? Source);
