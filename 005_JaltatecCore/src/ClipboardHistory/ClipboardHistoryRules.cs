/*
 * Pure transformations of the history state. Add deduplicates and moves the new entry to the
 * front, then Trim enforces the count and image caps. IsIgnored and Filter decide what gets
 * recorded and what gets shown.
 */
namespace Jaltatec.Core.ClipboardHistory;

public static class ClipboardHistoryRules
{
    public const int MaxTextLength = 100_000;

    public const int MaxImageBytes = 4 * 1024 * 1024;

    public const int MaxImages = 20;

    public static ClipboardHistoryState Add(ClipboardHistoryState state, ClipEntry entry, int limit)
    {
        var entries = state.Entries.ToList();
        // A duplicate is removed, but its pinned flag carries over, so re-copying a pinned item
        // keeps it pinned and moves it to the top.
        var existing = entries.FindIndex(item => IsSameContent(item, entry));
        var pinned = false;
        if (existing >= 0)
        {
            pinned = entries[existing].Pinned;
            entries.RemoveAt(existing);
        }

        entries.Insert(0, entry with { Pinned = pinned || entry.Pinned });
        return state with { Entries = Trim(entries, limit) };
    }

    public static List<ClipEntry> Trim(List<ClipEntry> entries, int limit)
    {
        var result = new List<ClipEntry>();
        var unpinned = 0;
        var images = 0;
        foreach (var entry in entries)
        {
            if (!entry.Pinned)
            {
                // Pinned entries bypass both caps. Unpinned entries are dropped past limit, or
                // once 20 images are kept. Pinned images still count toward that 20, so with 20
                // pinned images no unpinned image survives.
                if (unpinned >= limit || entry.Kind == ClipKind.Image && images >= MaxImages)
                {
                    continue;
                }

                unpinned++;
            }

            if (entry.Kind == ClipKind.Image)
            {
                images++;
            }

            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// If either side is an image, both must carry byte arrays with equal content. Otherwise the
    /// texts are compared ordinally and case-sensitively.
    /// </summary>
    public static bool IsSameContent(ClipEntry left, ClipEntry right) =>
        left.Kind == ClipKind.Image || right.Kind == ClipKind.Image
            ? left.Image is { } a && right.Image is { } b && a.AsSpan().SequenceEqual(b)
            : string.Equals(left.Text, right.Text, StringComparison.Ordinal);

    public static bool IsIgnored(ClipboardHistoryState state, string? app)
    {
        return !string.IsNullOrEmpty(app) && state.IgnoredApps.Any(item => string.Equals(NormalizeApp(item), NormalizeApp(app), StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeApp(string app)
    {
        var path = Path.GetFileName(app.Trim());
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path[..^4] : path;
    }

    public static IEnumerable<ClipEntry> Filter(IEnumerable<ClipEntry> entries, string? query, ClipKind? kind)
    {
        return entries.Where(entry => (kind is null || entry.Kind == kind)
            && (string.IsNullOrWhiteSpace(query) || entry.Text?.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase) == true));
    }
}
