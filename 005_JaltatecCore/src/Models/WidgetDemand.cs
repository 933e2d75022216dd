namespace Jaltatec.Core.Models;

/// <summary>
/// How much a module's data is wanted right now. The values match
/// <see cref="Jaltatec.Widgets.Abstractions.WidgetDemand"/> (0/1/2), because sources cast between
/// the two, and higher means more.
/// </summary>
public enum WidgetDemand
{
    Off = 0,
    Bar = 1,
    Detail = 2,

    // Names the App and the Windows samplers use for the same levels.
    None = Off,
    Summarized = Bar,
    Detailed = Detail,
    Popover = Detail,
}
