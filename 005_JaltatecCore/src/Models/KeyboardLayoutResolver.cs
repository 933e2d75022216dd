using System.Globalization;

namespace Jaltatec.Core.Models;

/// <summary>
/// Normalizes raw keyboard-layout identifiers without touching Win32 or other platform APIs.
/// </summary>
public static class KeyboardLayoutResolver
{
    /// <summary>Extracts the Windows LANGID bits from an <c>HKL</c> value.</summary>
    public static int ExtractLanguageId(nint hkl)
        => unchecked((int)(long)hkl) & 0xFFFF;

    /// <summary>Extracts the high-word Windows device handle stored in <c>HKL</c>.</summary>
    public static ushort ExtractDeviceHandle(nint hkl)
        => unchecked((ushort)(((long)hkl >> 16) & 0xFFFF));

    /// <summary>
    /// Resolves a Windows locale language ID to a .NET culture tag and display name.
    /// Unknown identifiers produce nulls so renderers can fall back to the logical language.
    /// </summary>
    public static (string? Tag, string? DisplayName) ResolveCulture(int languageId)
    {
        // ExtractLanguageId yields 0 to 65535, so this rejects a zero ID and any negative value
        // built elsewhere before a culture lookup is tried.
        if (languageId <= 0)
        {
            return (null, null);
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(languageId);
            string? tag = string.IsNullOrWhiteSpace(culture.Name) ? null : culture.Name;
            // A blank display name falls back to the culture tag.
            string? display = string.IsNullOrWhiteSpace(culture.DisplayName) ? tag : culture.DisplayName;
            return (tag, display);
        }
        catch (CultureNotFoundException)
        {
            // A failed lookup returns the same nulls as an invalid ID.
            return (null, null);
        }
    }
}
