/*
 * Holds a user's notification preferences: global switches, how long each notification shows, how
 * many show at once, the screen side, and per-source lists of switched-off and sound-muted source
 * ids. Normalize pulls values into supported ranges and tidies the lists. The per-source queries
 * and setters match ids ignoring letter case, and a source's presence in a list means that feature
 * is off for it. Clone gives a copy whose lists can change without touching the original.
 */
namespace Jaltatec.Core.Models;

public sealed class NotificationSettings
{
    public const string PositionLeft = "left";
    public const string PositionRight = "right";

    public bool Enabled { get; set; } = true;

    public bool DoNotDisturb { get; set; }

    public bool AllowHighPriority { get; set; }

    public bool Sound { get; set; }

    public int DurationSeconds { get; set; } = 6;

    public int MaxVisible { get; set; } = 3;

    public string Position { get; set; } = PositionRight;

    public List<string> DisabledSources { get; set; } = [];

    public List<string> SoundMutedSources { get; set; } = [];

    public NotificationSettings Clone()
    {
        return new NotificationSettings
        {
            Enabled = Enabled,
            DoNotDisturb = DoNotDisturb,
            AllowHighPriority = AllowHighPriority,
            Sound = Sound,
            DurationSeconds = DurationSeconds,
            MaxVisible = MaxVisible,
            Position = Position,
            DisabledSources = [.. DisabledSources],
            SoundMutedSources = [.. SoundMutedSources]
        };
    }

    public void Normalize()
    {
        // Out-of-range values are clamped: a duration of 0 becomes 2 and 90 becomes 60, and a
        // MaxVisible of 8 becomes 5.
        DurationSeconds = Math.Clamp(DurationSeconds, 2, 60);
        MaxVisible = Math.Clamp(MaxVisible, 1, 5);
        // Any value other than a case-insensitive "left", including null or a misspelling, falls
        // back to right; "LEFT" is stored as the lowercase constant.
        Position = string.Equals(Position, PositionLeft, StringComparison.OrdinalIgnoreCase)
            ? PositionLeft
            : PositionRight;
        DisabledSources = Clean(DisabledSources);
        SoundMutedSources = Clean(SoundMutedSources);
    }

    public bool IsSourceEnabled(string sourceId)
    {
        return !DisabledSources.Contains(sourceId, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsSourceSoundEnabled(string sourceId)
    {
        return !SoundMutedSources.Contains(sourceId, StringComparer.OrdinalIgnoreCase);
    }

    public void SetSourceEnabled(string sourceId, bool enabled)
    {
        // The list records switched-off sources, so enabling removes the id and disabling adds it.
        Toggle(DisabledSources, sourceId, !enabled);
    }

    public void SetSourceSoundEnabled(string sourceId, bool enabled)
    {
        Toggle(SoundMutedSources, sourceId, !enabled);
    }

    private static void Toggle(List<string> list, string id, bool present)
    {
        // Removing every case-insensitive match before the optional add keeps at most one entry
        // per id, so repeated calls do not pile up duplicates.
        list.RemoveAll(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase));
        if (present)
        {
            list.Add(id);
        }
    }

    private static List<string> Clean(List<string> values)
    {
        // A null list becomes empty, blank entries are dropped, and ids differing only in letter
        // case are merged into one.
        return (values ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
