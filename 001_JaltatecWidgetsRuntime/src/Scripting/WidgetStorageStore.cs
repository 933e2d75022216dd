using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime.Scripting;

/// <summary>
/// The key/value store behind a script's <c>ctx.storage</c>: one JSON file per widget, written
/// through a side file so a failed write keeps the previous contents.
/// </summary>
public sealed class WidgetStorageStore
{
    public const string DirectoryName = "widget-storage";

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _cache = new(StringComparer.OrdinalIgnoreCase);

    public WidgetStorageStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", DirectoryName))
    {
    }

    public WidgetStorageStore(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    /// <summary>
    /// storage.get returns the stored value or null; storage.set and storage.remove return null.
    /// <paramref name="canCommit"/> is asked again right before anything is written.
    /// </summary>
    public JsonElement? Access(string widgetId, string operation, string key, JsonElement? value, Func<bool> canCommit)
    {
        lock (_gate)
        {
            var entries = Entries(widgetId);
            switch (operation)
            {
                case "storage.get":
                    return entries.TryGetValue(key, out var stored) ? stored : null;
                case "storage.set" when value is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } next:
                {
                    var updated = new Dictionary<string, JsonElement>(entries, StringComparer.Ordinal) { [key] = next.Clone() };
                    Commit(widgetId, updated, canCommit);
                    return null;
                }
                // Setting undefined or null is the same as removing the key.
                case "storage.set":
                case "storage.remove":
                {
                    if (!entries.ContainsKey(key))
                    {
                        return null;
                    }
                    var updated = new Dictionary<string, JsonElement>(entries, StringComparer.Ordinal);
                    updated.Remove(key);
                    Commit(widgetId, updated, canCommit);
                    return null;
                }
                default:
                    throw new ScriptFailure("storage.invalid");
            }
        }
    }

    public void Delete(string widgetId)
    {
        lock (_gate)
        {
            _cache.Remove(widgetId);
            var path = PathFor(widgetId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    private void Commit(string widgetId, Dictionary<string, JsonElement> entries, Func<bool> canCommit)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(entries);
        if (!canCommit())
        {
            throw new ScriptFailure("permission.denied");
        }
        System.IO.Directory.CreateDirectory(Directory);
        var path = PathFor(widgetId);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
        _cache[widgetId] = entries;
    }

    private Dictionary<string, JsonElement> Entries(string widgetId)
    {
        if (_cache.TryGetValue(widgetId, out var entries))
        {
            return entries;
        }
        entries = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        try
        {
            var path = PathFor(widgetId);
            if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(path)) is { } stored)
            {
                entries = new Dictionary<string, JsonElement>(stored, StringComparer.Ordinal);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable store starts empty rather than failing every call.
        }
        _cache[widgetId] = entries;
        return entries;
    }

    /// <summary>
    /// Package ids are lowercase reverse-domain names and serve as file names as they are; any
    /// other id is hashed so it cannot leave the folder.
    /// </summary>
    private string PathFor(string widgetId)
    {
        var id = widgetId.ToLowerInvariant();
        var safe = id.Length is > 0 and <= 128 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '-') && !id.StartsWith('.')
            ? id
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
        return Path.Combine(Directory, safe + ".json");
    }
}
