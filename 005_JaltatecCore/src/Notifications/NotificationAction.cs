/*
 * Kind, label and value record; JSON stores Kind by name, not number.
 */
using System.Text.Json.Serialization;

namespace Jaltatec.Core.Notifications;

public sealed record NotificationAction(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    NotificationActionKind Kind,
    string Label,
    string Value);
