/*
 * Describes one GA4 property entry: its id and optional display name. It also provides id
 * normalization to bare digits, which the options and API service use.
 */
namespace Jaltatec.Core.GoogleAnalytics;

public sealed class GoogleAnalyticsPropertyConfig
{
    /// <summary>GA4 numeric Property ID (digits only).</summary>
    public string PropertyId { get; set; } = string.Empty;

    /// <summary>Optional friendly label shown in the dropdown.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Falls back to "Property &lt;id&gt;" when no display name is set.
    /// </summary>
    public string EffectiveName =>
        !string.IsNullOrWhiteSpace(DisplayName)
            ? DisplayName.Trim()
            : "Property " + PropertyId;

    /// <summary>
    /// Returns a new normalized copy; the current instance is not changed.
    /// </summary>
    public GoogleAnalyticsPropertyConfig Normalize()
    {
        var id = NormalizePropertyId(PropertyId);
        var name = string.IsNullOrWhiteSpace(DisplayName) ? string.Empty : DisplayName.Trim();
        return new GoogleAnalyticsPropertyConfig { PropertyId = id, DisplayName = name };
    }

    /// <summary>Accepts pure numeric ID or full resource path (properties/123456789).</summary>
    public static string NormalizePropertyId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var value = raw.Trim();
        const string prefix = "properties/";
        // The prefix check ignores case, so "PROPERTIES/123" is accepted too.
        if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            value = value[prefix.Length..];

        // Every non-digit is dropped, so " properties/123-456 " becomes "123456" and "abc" becomes
        // empty. char.IsDigit also accepts non-ASCII decimal digits.
        return new string(value.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Compares raw stored values ordinally; call Normalize on both first if formatting differences
    /// should not count.
    /// </summary>
    public bool ValueEquals(GoogleAnalyticsPropertyConfig? other)
    {
        return other != null
               && string.Equals(PropertyId, other.PropertyId, StringComparison.Ordinal)
               && string.Equals(DisplayName, other.DisplayName, StringComparison.Ordinal);
    }
}
