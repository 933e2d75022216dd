using System.Text.Json;

namespace Jaltatec.Widgets.Runtime;

/// <summary>One closed-valued choice of a <c>choice</c> setting field: the token recorded
/// in <c>settings.json</c> plus the human label the settings webview shows.</summary>
public sealed record WidgetSettingChoice(string Value, string Label);

/// <summary>One declared config field of a widget's settings schema (the reference §"Declaring
/// settings"). Read-only: no runtime-owned member/enabled shapes.</summary>
public sealed record WidgetSettingField(
    string Key,
    WidgetSettingType Type,
    string Label,
    JsonElement? Default,
    IReadOnlyList<WidgetSettingChoice> Options);

/// <summary>A widget's declared settings (manifest schemaVersion 1 + settings.schema.json).
/// Absent schema parses to <see cref="Empty"/> (settings-less widget).</summary>
public sealed record WidgetSettingsSchema(int Version, IReadOnlyList<WidgetSettingField> Fields)
{
    /// <summary>
    /// One shared instance with version 1 and no fields stands for a widget that declares no
    /// settings.
    /// </summary>
    public static WidgetSettingsSchema Empty { get; } =
        new(1, Array.Empty<WidgetSettingField>());
}

/// <summary>One declared data source of a widget: its key, the capability it binds to, that
/// capability's schema version, and the optional named <c>parameters</c> block that passes
/// straight through to the capability
/// (reference §"Transform configuration").</summary>
public sealed record WidgetDataSource(
    string Key,
    string Capability,
    int SchemaVersion,
    JsonElement? Parameters);
