using System.Text.Json;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// Replaces every stored secret value with a fixed mask in text and JSON, so a secret returned by
/// a bridge call, logged by the script or echoed in an error never leaves the host in clear.
/// </summary>
public sealed class ScriptRedactor
{
    /// <summary>Same text the script side prints for a secret handle.</summary>
    public const string Mask = "[secret]";

    private readonly string[] _secrets;

    public ScriptRedactor(IEnumerable<string> secrets)
    {
        // Longest first, so a secret that contains another one is masked as a whole.
        _secrets = secrets.Where(secret => !string.IsNullOrEmpty(secret))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(secret => secret.Length)
            .ToArray();
    }

    public string Text(string value)
    {
        if (_secrets.Length == 0 || string.IsNullOrEmpty(value))
        {
            return value;
        }
        foreach (var secret in _secrets)
        {
            if (value.Contains(secret, StringComparison.Ordinal))
            {
                value = value.Replace(secret, Mask, StringComparison.Ordinal);
            }
        }
        return value;
    }

    public JsonElement Json(JsonElement value)
    {
        if (_secrets.Length == 0 || !Contains(value))
        {
            return value;
        }
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            Write(writer, value);
        }
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>Skips the rewrite when no string or property name holds a secret.</summary>
    private bool Contains(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => Text(value.GetString()!) != value.GetString(),
        JsonValueKind.Object => value.EnumerateObject()
            .Any(property => Text(property.Name) != property.Name || Contains(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(Contains),
        _ => false,
    };

    private void Write(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                writer.WriteStringValue(Text(value.GetString()!));
                break;
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject())
                {
                    writer.WritePropertyName(Text(property.Name));
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }
}
