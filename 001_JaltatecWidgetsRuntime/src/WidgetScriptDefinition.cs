namespace Jaltatec.Widgets.Runtime;

/// <summary>A widget's script source — its entry file, polling interval, and rendering style.</summary>
public sealed record WidgetScriptDefinition(string Entry, int IntervalSeconds, bool Ui = false, bool FullTrust = false);
