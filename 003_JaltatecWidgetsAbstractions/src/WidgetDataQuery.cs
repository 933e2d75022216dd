/*
 * Names a capability and schema version to subscribe to, with optional JSON parameters.
 */
using System.Text.Json;

namespace Jaltatec.Widgets.Abstractions;

public sealed record WidgetDataQuery(
    string Capability,
    int SchemaVersion,
    JsonElement? Parameters = null);
