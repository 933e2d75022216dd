/*
 * Checks setting values against a widget's settings schema: IsValid tests one value against its
 * field type, Normalize keeps only schema fields whose supplied values pass, and Effective lays
 * those values over the field defaults.
 */
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

public static class WidgetSettingsValidator
{
    /// <summary>
    /// A number too large for double, such as 1e400, fails the finiteness check; a Choice must
    /// equal an option value exactly, case included; an unknown type is never valid.
    /// </summary>
    public static bool IsValid(WidgetSettingField field, JsonElement value)
        => field.Type switch
        {
            WidgetSettingType.Text => value.ValueKind == JsonValueKind.String,
            WidgetSettingType.Number => value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out double number) && double.IsFinite(number),
            WidgetSettingType.Boolean => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            WidgetSettingType.Choice => value.ValueKind == JsonValueKind.String
                && field.Options.Any(option => string.Equals(option.Value, value.GetString(), StringComparison.Ordinal)),
            _ => false
        };

    public static Dictionary<string, JsonElement> Normalize(
        WidgetSettingsSchema schema,
        IReadOnlyDictionary<string, JsonElement>? values)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (values is null)
        {
            return result;
        }
        foreach (WidgetSettingField field in schema.Fields)
        {
            if (values.TryGetValue(field.Key, out JsonElement value) && IsValid(field, value))
            {
                // Clone detaches the element from its source JsonDocument, so the stored value
                // stays usable after that document is disposed.
                result[field.Key] = value.Clone();
            }
        }
        return result;
    }

    public static Dictionary<string, JsonElement> Effective(
        WidgetSettingsSchema schema,
        IReadOnlyDictionary<string, JsonElement>? values)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (WidgetSettingField field in schema.Fields)
        {
            // Fields without a default are absent from the result unless a valid value is
            // supplied.
            if (field.Default is { } value)
            {
                result[field.Key] = value;
            }
        }

        // Example: default true with stored false gives false; a stored "yes" for a Boolean field
        // fails validation and the default true stays.
        foreach ((string key, JsonElement value) in Normalize(schema, values))
        {
            result[key] = value;
        }

        return result;
    }
}
