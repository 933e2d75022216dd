namespace Jaltatec.Core.Models;

/// <summary>Kind of a widget option; the default is a plain choice among its values.</summary>
public enum WidgetOptionKind
{
    Choice,
    Hotkey,
}
