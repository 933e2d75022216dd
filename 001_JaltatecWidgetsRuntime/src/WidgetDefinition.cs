/*
 * Records that hold a parsed declarative widget: its manifest, settings schema, data sources, bar
 * and popover templates, optional script and secrets, and a parse result that pairs a manifest
 * with error messages.
 */
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

public sealed record WidgetSecretDefinition(string Key, string Label, IReadOnlyList<string> Hosts);

public sealed record WidgetPopoverTemplate(
    double? Width,
    IReadOnlyList<WidgetPopoverItem> Items);

public sealed record WidgetUiTemplate(
    WidgetBarTemplate Bar,
    WidgetPopoverTemplate Popover,
    bool HasPopover);

public sealed record DeclarativeWidgetManifest(
    WidgetManifest Manifest,
    WidgetSettingsSchema Settings,
    IReadOnlyList<WidgetDataSource> Data,
    WidgetBarTemplate Bar,
    WidgetPopoverTemplate Popover)
{
    public string Id => Manifest.Id;

    public WidgetScriptDefinition? Script { get; init; }

    public IReadOnlyList<WidgetSecretDefinition> Secrets { get; init; } = Array.Empty<WidgetSecretDefinition>();

    /// <summary>
    /// Builds a snapshot at the schema's version, with 0 as the second argument, that includes only
    /// fields whose Default has a value; duplicate field keys make ToDictionary throw.
    /// </summary>
    public WidgetSettingsSnapshot DefaultSettings() =>
        new(
            Settings.Version,
            0,
            Settings.Fields
                .Where(field => field.Default.HasValue)
                .ToDictionary(field => field.Key, field => field.Default!.Value));
}

public sealed record WidgetManifestParseResult(
    DeclarativeWidgetManifest? Manifest,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A manifest alone is not enough: any error at all makes the result invalid.
    /// </summary>
    public bool IsValid => Manifest is not null && Errors.Count == 0;
}
