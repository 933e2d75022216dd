using Jaltatec.Core.Localization;

namespace Jaltatec.Core.Models;

/// <summary>
/// Stable ID for widget categories. A category is a <b>descriptive tag</b>, not an enforced taxonomy:
/// unknown values fall into "utilities". Open-ended so external packages can declare new categories
/// without requiring recognition in Core.
/// <para>Localization: <see cref="DisplayName"/> uses stable <c>catalog.widgetCategory.*</c> keys from the active language.</para>
/// </summary>
public static class WidgetCategories
{
    /// <summary>Meta-filter category that matches all widgets.</summary>
    public const string All = "all";
    /// <summary>
    /// IsKnown and DisplayName compare these values ordinally and case-sensitively. Any unmatched
    /// value, null included, displays as utilities.
    /// </summary>
    public const string System = "system";
    public const string Media = "media";
    public const string Productivity = "productivity";
    public const string Communication = "communication";
    public const string Weather = "weather";
    public const string Games = "games";
    public const string Dev = "dev";
    public const string Utilities = "utilities";

    /// <summary>
    /// Case-sensitive, so "System" is not known. "all" is not in Ids, so IsKnown("all") is false.
    /// </summary>
    public static bool IsKnown(string? id) =>
        id is not null && Ids.Contains(id, StringComparer.Ordinal);

    /// <summary>The user-visible name of a category (<c>catalog.widgetCategory.*</c> in the language).</summary>
    public static string DisplayName(string id) => id switch
    {
        All => Strings.Get("catalog.widgetCategory.all"),
        System => Strings.Get("catalog.widgetCategory.system"),
        Media => Strings.Get("catalog.widgetCategory.media"),
        Productivity => Strings.Get("catalog.widgetCategory.productivity"),
        Communication => Strings.Get("catalog.widgetCategory.communication"),
        Weather => Strings.Get("catalog.widgetCategory.weather"),
        Games => Strings.Get("catalog.widgetCategory.games"),
        Dev => Strings.Get("catalog.widgetCategory.dev"),
        _ => Strings.Get("catalog.widgetCategory.utilities"),
    };

    /// <summary>
    /// All is a filter that matches every widget rather than a tag a widget carries, so it is left
    /// out here.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } =
        [System, Media, Productivity, Communication, Weather, Games, Dev, Utilities];
}
