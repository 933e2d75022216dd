using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>What a consent prompt asks the user for: each declared capability once, in manifest order.</summary>
public sealed class WidgetPermissionRequest
{
    private WidgetPermissionRequest(IReadOnlyList<string> capabilities)
    {
        Capabilities = capabilities;
    }

    public IReadOnlyList<string> Capabilities { get; }

    public static WidgetPermissionRequest From(WidgetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new WidgetPermissionRequest(manifest.Permissions
            .Select(permission => permission.Capability)
            .Distinct(StringComparer.Ordinal)
            .ToArray());
    }
}
