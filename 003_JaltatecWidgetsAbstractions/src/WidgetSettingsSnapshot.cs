/*
 * Settings are JSON values keyed by string, with a schema version and a revision.
 */
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

public sealed record WidgetSettingsSnapshot(
    int SchemaVersion,
    long Revision,
    IReadOnlyDictionary<string, JsonElement> Values)
{
    /// <summary>
    /// Schema version 1, revision 0 and no values, as one shared instance.
    /// </summary>
    public static WidgetSettingsSnapshot Empty { get; } = new(
        1,
        0,
        new Dictionary<string, JsonElement>());
}
