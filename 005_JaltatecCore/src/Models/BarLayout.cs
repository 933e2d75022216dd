using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Models;

/// <summary>The resolved widget ids for each of the bar's three regions, in left-to-right order.</summary>
public sealed record BarLayout(IReadOnlyList<string> Left, IReadOnlyList<string> Center, IReadOnlyList<string> Right)
{
    /// <summary>
    /// Any value other than Left or Center, including an undefined enum value, yields Right.
    /// </summary>
    public IReadOnlyList<string> this[WidgetRegion region]
        => region switch
        {
            WidgetRegion.Left => Left,
            WidgetRegion.Center => Center,
            _ => Right,
        };
}
