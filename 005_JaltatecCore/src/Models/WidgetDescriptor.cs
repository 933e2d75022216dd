namespace Jaltatec.Core.Models;

/// <summary>
/// Static description of a widget available in the catalog.
/// </summary>
public sealed record WidgetDescriptor(
    string Id,
    string Name,
    WidgetRegion Region,
    int Priority,
    bool IsEnabled,
    bool IsAvailable)
{
    /// <summary>Display name (localized for native modules; package-controlled for external modules).</summary>
    public string Name { get; init; } = Name;

    /// <summary>Category of the widget in the library (one of the <c>catalog.widgetCategory.*</c> IDs); default "utilities".</summary>
    public string Category { get; init; } = WidgetCategories.Utilities;

    /// <summary>Optional short description for the grid; defaults to empty.</summary>
    public string Summary { get; init; } = string.Empty;
}
