using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Jaltatec.Core.Models;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// The headless binding evaluation (the reference §"Binding grammar"): <c>{path}</c>
/// placeholders against a raw Envelope tree, <c>{{</c>/<c>}}</c> escapes, the <c>settings.*</c>
/// namespace, the dotted path grammar, the per-leaf <c>$…</c> fields, the output formats
/// (<c>0</c>/<c>0.0</c>/<c>0.00</c>, <c>bytes</c>, <c>rate</c>, <c>bits</c>, <c>time</c>) per item,
/// and <c>{settings.x}</c> resolution inside a transform parameter block. Pure over JsonElement —
/// no UI, no transport dependency.
/// </summary>
public static class BindingResolver
{
    /// <summary>The placeholder rendered for every unknown path, Value: null, or missing value.</summary>
    public const string Missing = "—";

    public const string SettingsKey = "settings";
    public const string ItemKey = "item";

    /// <summary>
    /// Resolve every <c>{path}</c> placeholder against one header-shaped object — the Tile's
    /// Envelope-over-adapter root, the bar item, or <c>{"settings": …}</c>. <paramref name="encodeValue"/>
    /// is applied per substituted value only (literal template text is never encoded).
    /// </summary>
    public static string Resolve(
        string? template,
        JsonElement root,
        Func<string, string>? encodeValue = null,
        Action<string>? onMissing = null)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        // Without braces there is nothing to substitute or unescape, so the same string instance
        // is returned and no builder is allocated.
        if (template.AsSpan().IndexOfAny('{', '}') < 0) return template;

        var builder = new System.Text.StringBuilder(template.Length);
        for (int i = 0; i < template.Length; i++)
        {
            char c = template[i];
            if (c == '{')
            {
                // "{{" is checked before looking for a closing brace, so "{{cpu}}" renders the
                // literal text "{cpu}" rather than a value.
                if (i + 1 < template.Length && template[i + 1] == '{')
                {
                    builder.Append('{');
                    i++;
                    continue;
                }
                // A placeholder ends at the first '}' after the opening brace, so placeholders
                // cannot nest: in "{a{b}" the path is "a{b", which then misses.
                int close = template.IndexOf('}', i + 1);
                if (close < 0)
                {
                    // An unclosed '{' copies the rest of the template verbatim, so any "{{" or
                    // "}}" after it stays doubled.
                    builder.Append(template, i, template.Length - i);
                    break;
                }
                // The inner text is trimmed, so "{ cpu.load | 0.0 }" binds the same as
                // "{cpu.load|0.0}".
                string value = ResolvePath(root, template.Substring(i + 1, close - i - 1).Trim(), onMissing);
                builder.Append(encodeValue == null ? value : encodeValue(value));
                // The loop's i++ then steps past the closing brace.
                i = close;
            }
            else if (c == '}' && i + 1 < template.Length && template[i + 1] == '}')
            {
                builder.Append('}');
                i++;
            }
            else builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>Resolve one placeholder path (no braces) against the root, including its optional
    /// <c>| format</c> suffix. Any miss renders <see cref="Missing"/>.</summary>
    public static string ResolvePath(JsonElement root, string path, Action<string>? onMissing = null)
    {
        string? format = null;
        // Only the first '|' splits, and the format keeps everything after it, so "{a|b|c}" asks
        // for the format "b|c".
        int bar = path.IndexOf('|');
        if (bar >= 0)
        {
            format = path[(bar + 1)..].Trim();
            path = path[..bar].Trim();
        }

        if (!TryResolveElement(root, path, out JsonElement element, out bool isSampledAt))
        {
            // The callback receives the path without its format suffix.
            onMissing?.Invoke(path);
            return Missing;
        }
        return format != null ? FormatAs(element, format, isSampledAt) : Format(element, isSampledAt);
    }

    /// <summary>The header-shaped root a bar item binds against: the transform's root with an
    /// <c>item</c> property (<c>{ "value": … }</c>), so <c>{item.value}</c> is the
    /// item's value and <c>{settings.x}</c> still resolves (the reference §"Declarative bar sections").</summary>
    public static JsonElement WithItem(JsonElement root, JsonElement item)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Any existing "item" property is skipped so the written object never holds two "item"
            // keys. A non-object root yields an object with only "item".
            if (root.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in root.EnumerateObject())
                    if (!property.NameEquals(ItemKey))
                        property.WriteTo(writer);
            writer.WritePropertyName(ItemKey);
            writer.WriteStartObject();
            writer.WritePropertyName("value");
            item.WriteTo(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        using JsonDocument cloned = JsonDocument.Parse(stream.GetBuffer().AsMemory(0, (int)stream.Length));
        return cloned.RootElement.Clone();
    }

    /// <summary>The output formats the runtime implements; an unknown format emits the plain
    /// rendering of the value (reference §"Bindings and value formatting").</summary>
    public static IReadOnlyList<string> Formats { get; } =
        ["0", "0.0", "0.00", "bytes", "rate", "bits", "time"];

    /// <summary>Apply an output format to a resolved value; an unusable value falls back to plain
    /// rendering.</summary>
    private static string FormatAs(JsonElement element, string format, bool isSampledAt)
    {
        // The time format applies to a date-time string such as the $sampledAt value.
        if (format == "time" && element.ValueKind == JsonValueKind.String
            && element.TryGetDateTimeOffset(out DateTimeOffset sampled))
            return sampled.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);

        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out double value) || !double.IsFinite(value))
            return Format(element, isSampledAt);

        CultureInfo culture = CultureInfo.CurrentCulture;
        // Byte and rate formats take a rounded, non-negative count. For example, 1536.6 becomes
        // 1537 and -5 becomes 0.
        ulong unsigned = (ulong)Math.Clamp(Math.Round(value), 0, ulong.MaxValue);
        return format switch
        {
            "0" or "0.0" or "0.00" => value.ToString(format, culture),
            "bytes" => ByteFormatter.Format(unsigned, culture),
            "rate" => RateFormatter.Format(unsigned, culture),
            "bits" => RateFormatter.FormatBits(unsigned, culture),
            _ => Format(element, isSampledAt),
        };
    }

    /// <summary>Walk a dotted path through the root object; a head segment other than
    /// <c>settings</c> binds through that slot's <c>value</c> property, while <c>settings</c>
    /// is walked directly (the reference §"Dynamic settings"). A <c>$</c> segment directly after
    /// a non-settings head (§"Freshness and error metadata") selects a per-leaf Envelope field —
    /// the slot's <c>status</c> / <c>sampledAt</c> / <c>errorCode</c>.</summary>
    public static bool TryResolveElement(JsonElement root, string path, out JsonElement element)
        => TryResolveElement(root, path, out element, out _);

    private static bool TryResolveElement(
        JsonElement root, string path, out JsonElement element, out bool isSampledAt)
    {
        element = default;
        isSampledAt = false;
        if (string.IsNullOrWhiteSpace(path) || root.ValueKind != JsonValueKind.Object) return false;

        string[] segments = path.Split('.');
        // An empty segment from a leading, trailing or doubled dot makes the whole path a miss, as
        // in "cpu..load".
        if (segments.Any(string.IsNullOrEmpty) || !root.TryGetProperty(segments[0], out JsonElement container))
            return false;

        int i = 1;
        // "cpu.load" reads root.cpu.value.load, while "settings.url" reads root.settings.url with
        // no value hop.
        if (segments[0] != SettingsKey)
        {
            // A '$' field is recognised only as the second segment. Anything after it, or an
            // unknown name such as "$foo", is a miss.
            if (segments.Length > 1 && segments[1].StartsWith('$'))
            {
                // Per-leaf field of the head slot.
                if (segments.Length != 2) return false;
                string? field = segments[1] switch
                {
                    "$status" => "status",
                    "$sampledAt" => "sampledAt",
                    "$errorCode" => "errorCode",
                    _ => null,
                };
                // Only $sampledAt gets the implicit HH:mm rendering in Format.
                isSampledAt = field == "sampledAt";
                return field is not null
                    && container.ValueKind == JsonValueKind.Object
                    && container.TryGetProperty(field, out element)
                    && element.ValueKind is not JsonValueKind.Null;
            }

            // A slot without a "value" property misses even for the bare head, and "{cpu}" renders
            // cpu.value.
            if (container.ValueKind != JsonValueKind.Object || !container.TryGetProperty("value", out container))
                return false;
        }

        for (; i < segments.Length; i++)
        {
            string segment = segments[i];
            if (container.ValueKind == JsonValueKind.Object)
            {
                if (!container.TryGetProperty(segment, out container)) return false;
            }
            else if (container.ValueKind == JsonValueKind.Array
                     && int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                     && index < container.GetArrayLength())
            {
                container = container[index];
            }
            else return false;
        }

        element = container;
        // A JSON null leaf counts as a miss, so it renders Missing and reports through onMissing.
        return element.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
    }

    private static string Format(JsonElement element, bool isSampledAt)
    {
        switch (element.ValueKind)
        {
            // A $sampledAt string shows local HH:mm even without "| time". If it does not parse,
            // it renders as the raw string.
            case JsonValueKind.String when isSampledAt && element.TryGetDateTimeOffset(out DateTimeOffset when):
                return when.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);
            case JsonValueKind.String:
                return element.GetString() ?? Missing;
            case JsonValueKind.Number:
                // Raw text keeps the JSON spelling, so 1.50 stays "1.50" rather than "1.5".
                return element.GetRawText();
            case JsonValueKind.True: return "true";
            case JsonValueKind.False: return "false";
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                return element.GetRawText();
            default:
                return Missing;
        }
    }

    /// <summary>
    /// Per-tick resolution of a transform leaf's <c>parameters</c> block: every string leaf (the
    /// bar transform's <c>url</c>, <c>key</c>, capability args, …) is interpolated against the
    /// packaged settings bag as <c>{settings.&lt;key&gt;}</c>; strings inside arrays follow their
    /// enclosing property's name. An unset setting (JSON null from an absent or cleared
    /// <c>settings.json</c> key) renders <see cref="Missing"/>, and interpolated <c>url</c> values
    /// are percent-encoded so a base-URL or key typo can never reshape the query string.
    /// </summary>
    public static JsonElement? InterpolateParameters(
        JsonElement? parameters, JsonElement settings, Action<string>? onMissing = null)
    {
        if (parameters is not { } value) return null;
        // Only "settings" is a head here, so any other placeholder in a parameter string misses
        // and renders Missing.
        JsonElement settingsRoot = JsonSerializer.SerializeToElement(
            new Dictionary<string, JsonElement> { [SettingsKey] = settings });

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer, value, settingsRoot, propertyName: null, onMissing);
        using JsonDocument cloned = JsonDocument.Parse(stream.ToArray());
        return cloned.RootElement.Clone();
    }

    private static void Write(
        Utf8JsonWriter writer, JsonElement element, JsonElement root, string? propertyName, Action<string>? onMissing)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value, root, property.Name, onMissing);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (JsonElement item in element.EnumerateArray())
                    Write(writer, item, root, propertyName, onMissing);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // The comparison ignores case. Strings in an array under "url" are encoded too,
                // but a top-level string has no property name and is not.
                Func<string, string>? encode = string.Equals(propertyName, "url", StringComparison.OrdinalIgnoreCase)
                    ? Uri.EscapeDataString
                    : null;
                writer.WriteStringValue(Resolve(element.GetString(), root, encode, onMissing));
                break;
            default:
                // Numbers, booleans and nulls pass through untouched; only strings are
                // interpolated.
                element.WriteTo(writer);
                break;
        }
    }
}
