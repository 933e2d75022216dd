/*
 * Holds the host's widget API version, 1.1. A required version is compatible when its major
 * matches and its minor is not higher, so 1.0 passes and 1.2 or 2.0 fails.
 */
namespace Jaltatec.Widgets.Abstractions;

public static class WidgetApi
{
    public const int ManifestVersion = 1;
    public static Version Current { get; } = new(1, 1);

    public static bool IsCompatible(Version required) =>
        required.Major == Current.Major && required.Minor <= Current.Minor;
}
