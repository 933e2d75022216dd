using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaltatec.Core.Models;

/// <summary>
/// Diff between two display-enumeration snapshots.
/// </summary>
/// <remarks>
/// Identity is by <see cref="DisplayInfo.StableId"/>, compared case-insensitively.
/// A display present in both snapshots whose bounds, working area, DPI or
/// primary flag differ is reported in <see cref="Changed"/>.
/// </remarks>
public sealed record DisplayTopologyDiff(
    IReadOnlyList<DisplayInfo> Added,
    IReadOnlyList<DisplayInfo> Removed,
    IReadOnlyList<DisplayInfo> Changed)
{
    public bool HasChanges => Added.Count > 0 || Removed.Count > 0 || Changed.Count > 0;

    public static DisplayTopologyDiff Compute(
        IReadOnlyList<DisplayInfo> previous,
        IReadOnlyList<DisplayInfo> current)
    {
        // ToDictionary throws when one snapshot holds two displays whose StableIds differ only in
        // case or not at all, so ids must be unique within a snapshot.
        Dictionary<string, DisplayInfo> oldById = previous.ToDictionary(d => d.StableId, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, DisplayInfo> newById = current.ToDictionary(d => d.StableId, StringComparer.OrdinalIgnoreCase);

        DisplayInfo[] added = current.Where(d => !oldById.ContainsKey(d.StableId)).ToArray();
        DisplayInfo[] removed = previous.Where(d => !newById.ContainsKey(d.StableId)).ToArray();
        // Changed reports the current entry, not the previous one, in the order of the current
        // snapshot.
        DisplayInfo[] changed = current
            .Where(d => oldById.TryGetValue(d.StableId, out DisplayInfo? old) && !SameGeometry(old, d))
            .ToArray();

        return new DisplayTopologyDiff(added, removed, changed);
    }

    private static bool SameGeometry(DisplayInfo left, DisplayInfo right)
        => left.Bounds == right.Bounds
           && left.WorkingArea == right.WorkingArea
           && left.Dpi == right.Dpi
           && left.IsPrimary == right.IsPrimary;
}
