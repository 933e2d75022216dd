/*
 * Helpers over notification area items: filtering by hidden and system flags, deriving a stable
 * preference key from an executable path and registry id, recognising IDs that carry that key
 * prefix, and detecting a change between two item lists by ordered element comparison.
 */
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Core.Services;

public static class NotificationAreaItems
{
    private const string LayoutPrefix = "tray:";

    public static IReadOnlyList<NotificationAreaItem> Filter(
        IEnumerable<NotificationAreaItem> items,
        bool includeHidden,
        bool excludeSystem) =>
        items.Where(item => (includeHidden || !item.IsHidden) &&
                           (!excludeSystem || !item.IsSystem))
             .ToArray();

    public static string CreatePreferenceKey(string executablePath, string registryId)
    {
        // Both parts are upper-cased invariantly so keys ignore case. The NUL separator keeps
        // inputs split at different points from producing the same text before SHA-256 hashing.
        string normalized = executablePath.ToUpperInvariant() + '\0' +
                            registryId.ToUpperInvariant();
        return LayoutPrefix + System.Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalized)));
    }

    public static bool IsLegacyLayoutItem(string? id) =>
        id?.StartsWith(LayoutPrefix, StringComparison.OrdinalIgnoreCase) == true;

    public static bool Changed(
        IEnumerable<NotificationAreaItem> previous,
        IEnumerable<NotificationAreaItem> next) =>
        !previous.SequenceEqual(next);
}
