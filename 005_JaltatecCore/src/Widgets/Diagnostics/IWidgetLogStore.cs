namespace Jaltatec.Core.Widgets.Diagnostics;

/// <summary>Per-widget diagnostic log.</summary>
public interface IWidgetLogStore
{
    event EventHandler<WidgetLogEntry>? EntryWritten;

    void Write(WidgetLogEntry entry);

    IReadOnlyList<WidgetLogEntry> ReadRecent(string widgetId, int max = 500);

    void Clear(string widgetId);

    string GetLogPath(string widgetId);
}

/// <summary>Stored by name in the log files.</summary>
public enum WidgetLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
