using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Models;

/// <summary>
/// Reconciles the persisted widget order with the built-in set, producing the effective left-to-right
/// layout. Pure and deterministic so the bar and its tests agree.
/// </summary>
public static class WidgetLayout
{
    public static IReadOnlyList<string> Resolve(
        IEnumerable<string> configuredOrder,
        IReadOnlyList<string> defaultOrder,
        Func<string, bool> isVisible,
        Func<string, bool>? isAnchoredRight = null)
    {
        var knownIds = new HashSet<string>(defaultOrder, StringComparer.OrdinalIgnoreCase);

        // Start from the user's order, limited to ids this build understands, dropping duplicates.
        var ordered = configuredOrder
            .Where(knownIds.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Insert any built-in widget the user hasn't placed yet, just before the next built-in widget
        // that already has a position (or at the end), so it lands beside its neighbour in the default.
        for (var index = 0; index < defaultOrder.Count; index++)
        {
            var id = defaultOrder[index];
            if (ordered.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: default [a, b, c] and user [c, a]. For b, the next placed default is c at
            // index 0, so the result is [b, c, a].
            var insertAt = ordered.Count;
            for (var next = index + 1; next < defaultOrder.Count; next++)
            {
                var anchor = ordered.FindIndex(item => string.Equals(item, defaultOrder[next], StringComparison.OrdinalIgnoreCase));
                if (anchor >= 0)
                {
                    insertAt = anchor;
                    break;
                }
            }

            ordered.Insert(insertAt, id);
        }

        // Right-anchored widgets sit at the right edge regardless of where the user dropped them:
        // left- and centre-flow ones first in their relative order, then the anchored ones in theirs.
        if (isAnchoredRight is not null)
        {
            // A stable partition: each group keeps its relative order from the merge above.
            var anchored = new List<string>();
            anchored.AddRange(ordered.Where(id => !isAnchoredRight(id)));
            anchored.AddRange(ordered.Where(isAnchoredRight));
            ordered = anchored;
        }

        // Visibility is applied last, so hidden widgets still act as insertion anchors for the
        // ones beside them.
        return ordered.Where(isVisible).ToList();
    }

    public static BarLayout ResolveRegions(WidgetSettings widgets, Func<string, bool>? isVisible = null)
    {
        // No right-anchor predicate is passed, so only the region grouping below splits the order.
        var order = Resolve(widgets.Order, WidgetCatalog.DefaultOrder, isVisible ?? widgets.IsEnabled);

        // Each region keeps the resolved order. Ids are only compared against the three regions.
        List<string> Region(WidgetRegion region)
            => order.Where(id => widgets.GetRegion(id) == region).ToList();

        return new BarLayout(Region(WidgetRegion.Left), Region(WidgetRegion.Center), Region(WidgetRegion.Right));
    }
}
