namespace Jaltatec.Core.Models;

/// <summary>
/// Bar anchor of a widget or area. The order is the left-to-right order areas are sorted by, and
/// the lower-case names are the persisted anchor text.
/// </summary>
public enum WidgetRegion
{
    Left,
    Center,
    Right,
}
