/*
 * Holds the analytics widget settings: configured properties, the selected property, period, bar
 * mode and refresh intervals. Normalize builds a cleaned copy and leaves the original unchanged.
 * GetActiveProperty resolves the selection, and ValueEquals compares two option sets field by
 * field.
 */
namespace Jaltatec.Core.GoogleAnalytics;

public sealed class GoogleAnalyticsOptions
{
    /// <summary>
    /// List order matters: GetActiveProperty falls back to the first entry, and ValueEquals
    /// compares entries by position.
    /// </summary>
    public List<GoogleAnalyticsPropertyConfig> Properties { get; set; } = new();

    /// <summary>PropertyId of the selected row in the widget dropdown.</summary>
    public string? SelectedPropertyId { get; set; }

    public GoogleAnalyticsPeriod SelectedPeriod { get; set; } = GoogleAnalyticsPeriod.Last7Days;

    /// <summary>
    /// Normalize clamps this to 30..600 seconds.
    /// </summary>
    public int RealtimeRefreshSeconds { get; set; } = 60;

    /// <summary>
    /// Normalize clamps this to 2..60 minutes.
    /// </summary>
    public int ReportRefreshMinutes { get; set; } = 5;

    public GoogleAnalyticsBarMode BarMode { get; set; }

    /// <summary>
    /// Matches SelectedPropertyId ordinally as stored, without normalizing it. With no match it
    /// falls back to the first property, and with an empty list it returns null.
    /// </summary>
    public GoogleAnalyticsPropertyConfig? GetActiveProperty()
    {
        if (Properties.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(SelectedPropertyId))
        {
            var match = Properties.FirstOrDefault(p =>
                string.Equals(p.PropertyId, SelectedPropertyId, StringComparison.Ordinal));
            if (match != null)
                return match;
        }

        return Properties[0];
    }

    /// <summary>
    /// Null entries, empty ids and duplicate ids after normalization are dropped, keeping the first
    /// copy; for example "properties/123", "123" and "abc" leave just "123".
    /// </summary>
    public GoogleAnalyticsOptions Normalize()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var normalized = new List<GoogleAnalyticsPropertyConfig>();

        if (Properties != null)
        {
            foreach (var p in Properties)
            {
                if (p == null)
                    continue;

                var np = p.Normalize();
                if (string.IsNullOrEmpty(np.PropertyId) || !seen.Add(np.PropertyId))
                    continue;

                normalized.Add(np);
            }
        }

        // A selection that normalizes to empty or names a dropped property moves to the first
        // remaining property, or to null if none remain.
        var selected = GoogleAnalyticsPropertyConfig.NormalizePropertyId(SelectedPropertyId);
        if (string.IsNullOrEmpty(selected) || !seen.Contains(selected))
            selected = normalized.Count > 0 ? normalized[0].PropertyId : null;

        // Enum values outside the defined members, for example from deserialized numbers, reset to
        // Last7Days and Realtime.
        var period = Enum.IsDefined(SelectedPeriod)
            ? SelectedPeriod
            : GoogleAnalyticsPeriod.Last7Days;

        var barMode = Enum.IsDefined(BarMode)
            ? BarMode
            : GoogleAnalyticsBarMode.Realtime;

        // Out-of-range intervals are clamped, so 10 seconds becomes 30 and 900 seconds becomes
        // 600.
        return new GoogleAnalyticsOptions
        {
            Properties = normalized,
            SelectedPropertyId = selected,
            SelectedPeriod = period,
            BarMode = barMode,
            RealtimeRefreshSeconds = Math.Clamp(RealtimeRefreshSeconds, 30, 600),
            ReportRefreshMinutes = Math.Clamp(ReportRefreshMinutes, 2, 60),
        };
    }

    /// <summary>
    /// Order-sensitive and ordinal, with no normalization, so the same properties in a different
    /// order compare unequal.
    /// </summary>
    public bool ValueEquals(GoogleAnalyticsOptions? other)
    {
        if (other == null)
            return false;

        if (!string.Equals(SelectedPropertyId, other.SelectedPropertyId, StringComparison.Ordinal))
            return false;
        if (SelectedPeriod != other.SelectedPeriod)
            return false;
        if (BarMode != other.BarMode)
            return false;
        if (RealtimeRefreshSeconds != other.RealtimeRefreshSeconds)
            return false;
        if (ReportRefreshMinutes != other.ReportRefreshMinutes)
            return false;
        if (Properties.Count != other.Properties.Count)
            return false;

        for (var i = 0; i < Properties.Count; i++)
        {
            if (!Properties[i].ValueEquals(other.Properties[i]))
                return false;
        }

        return true;
    }
}
