namespace Jaltatec.Core.Models;

/// <summary>
/// The Control Center's quick-setting tiles. Each tile gets its own widget
/// option (key "tile.&lt;Tag&gt;") with a show/hide choice.
/// </summary>
public static class ControlCenterTiles
{
    /// <summary>
    /// Stored values of each tile option. Only "hide" hides a tile.
    /// </summary>
    public const string Show = "show";
    public const string Hide = "hide";

    /// <summary>
    /// For example, the tag "Network" gives the option key "tile.Network".
    /// </summary>
    public static string Key(string tag) => "tile." + tag;

    /// <summary>
    /// Anything other than "hide" (in any case) counts as visible, including a value that was never
    /// set.
    /// </summary>
    public static bool IsVisible(WidgetSettings widgets, string tag) =>
        !string.Equals(widgets.GetOption("controlCenter", Key(tag)), Hide, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tile tags with their default labels, in default order.</summary>
    private static readonly (string Tag, string Label)[] Tiles =
    [
        ("Network", "Network"),
        ("Bluetooth", "Bluetooth"),
        ("Focus", "Focus"),
        ("NightLight", "Night light"),
        ("Accessibility", "Accessibility"),
        ("Project", "Project"),
        ("Power", "Power"),
        ("Nearby", "Nearby sharing"),
        ("DarkMode", "Dark mode")
    ];

    /// <summary>
    /// Tags in their default order.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [.. Tiles.Select(tile => tile.Tag)];

    /// <summary>
    /// Every tile defaults to shown. The English labels are translated when the catalog's For
    /// returns these definitions.
    /// </summary>
    public static IReadOnlyList<WidgetOptionDefinition> Options { get; } = [.. Tiles.Select(tile =>
        new WidgetOptionDefinition(Key(tile.Tag), tile.Label, "Shows this control in the Control Center.",
            [new WidgetOptionChoice(Show, "Show"), new WidgetOptionChoice(Hide, "Hide")],
            Show))];
}
