/*
 * Records that describe a widget's identity, runtime, required API version and requested
 * capabilities, where each capability carries an optional JSON scope. Optional init properties
 * default to the current manifest version, the "utilities" category and an empty summary.
 */
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

/// <summary>One requested capability.</summary>
public sealed record WidgetPermission(
    string Capability,
    bool Required,
    JsonElement? Scope = null);

/// <summary>A widget's static contract with the host.</summary>
public sealed record WidgetManifest(
    string Id,
    string Name,
    string Version,
    Version ApiVersion,
    WidgetRuntimeKind Runtime,
    IReadOnlyList<WidgetPermission> Permissions)
{
    public int ManifestVersion { get; init; } = Abstractions.WidgetApi.ManifestVersion;
    public string Category { get; init; } = "utilities";
    public string Summary { get; init; } = "";
    public string? GenerationHash { get; init; }
    public string? DeveloperScopeHash { get; init; }
    public bool FullTrust { get; init; }
}
