namespace Jaltatec.Core.Widgets.Diagnostics;

/// <summary>One structured message reported by, or about, a Widget.</summary>
public sealed record WidgetLogEntry(
	DateTimeOffset Timestamp,
	string WidgetId,
	WidgetLogLevel Level,
	string Source,
	string Message);
