using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// What the user allowed each package widget: its declared permissions with their scopes, its
/// runtime and trust level, and for developer packages the hash of that scope. A grant covers a
/// manifest only while the manifest asks for nothing beyond it, so an update that widens its
/// permissions needs consent again.
/// </summary>
public sealed class JsonWidgetGrantStore
{
    public const int FileSchemaVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate = new();

    public JsonWidgetGrantStore(string filePath)
    {
        FilePath = filePath;
        _entries = Read(filePath);
    }

    public string FilePath { get; }

    /// <summary>A copy, so callers may revoke while they walk it.</summary>
    public IReadOnlyCollection<string> ScriptWidgetIds
    {
        get
        {
            lock (_gate)
            {
                return _entries.Where(pair => pair.Value.Runtime == WidgetRuntimeKind.Script).Select(pair => pair.Key).ToArray();
            }
        }
    }

    public bool Covers(WidgetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        lock (_gate)
        {
            if (!_entries.TryGetValue(manifest.Id, out Entry? entry)
                || entry.Runtime != manifest.Runtime
                || manifest.FullTrust && !entry.FullTrust
                || manifest.DeveloperScopeHash is not null
                    && !string.Equals(manifest.DeveloperScopeHash, entry.DeveloperScopeHash, StringComparison.Ordinal))
            {
                return false;
            }
            // Every requested permission must have been granted with the same scope.
            return manifest.Permissions.All(permission => entry.Permissions.Any(granted =>
                granted.Capability == permission.Capability && SameScope(granted.Scope, permission.Scope)));
        }
    }

    public void Grant(WidgetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        lock (_gate)
        {
            _entries.TryGetValue(manifest.Id, out Entry? previous);
            _entries[manifest.Id] = new Entry
            {
                Runtime = manifest.Runtime,
                FullTrust = manifest.FullTrust,
                DeveloperScopeHash = manifest.DeveloperScopeHash,
                Permissions = manifest.Permissions
                    .Select(permission => new GrantedPermission { Capability = permission.Capability, Scope = permission.Scope?.Clone() })
                    .ToList()
            };
            try
            {
                Write();
            }
            catch
            {
                // Memory must keep matching the file when the write fails.
                if (previous is null) _entries.Remove(manifest.Id);
                else _entries[manifest.Id] = previous;
                throw;
            }
        }
    }

    public void Revoke(string widgetId)
    {
        lock (_gate)
        {
            if (!_entries.Remove(widgetId, out Entry? previous))
            {
                return;
            }
            try
            {
                Write();
            }
            catch
            {
                _entries[widgetId] = previous;
                throw;
            }
        }
    }

    private static bool SameScope(JsonElement? granted, JsonElement? requested)
        => granted is null ? requested is null : requested is not null && JsonElement.DeepEquals(granted.Value, requested.Value);

    private void Write()
    {
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var model = new FileModel
        {
            SchemaVersion = FileSchemaVersion,
            Widgets = new Dictionary<string, Entry>(_entries, StringComparer.OrdinalIgnoreCase)
        };
        // A side file moved over the target means a failed write leaves the previous grants.
        string temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(model, Options));
        File.Move(temp, FilePath, overwrite: true);
    }

    private static Dictionary<string, Entry> Read(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                FileModel? model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(filePath), Options);
                if (model?.Widgets is not null && model.SchemaVersion <= FileSchemaVersion)
                {
                    return new Dictionary<string, Entry>(
                        model.Widgets.Where(pair => pair.Value?.Permissions is not null),
                        StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            // An unreadable grant file fails closed: every widget asks for consent again.
        }

        return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class FileModel
    {
        public int SchemaVersion { get; set; } = FileSchemaVersion;
        public Dictionary<string, Entry>? Widgets { get; set; }
    }

    private sealed class Entry
    {
        public WidgetRuntimeKind Runtime { get; set; }
        public bool FullTrust { get; set; }
        public string? DeveloperScopeHash { get; set; }
        public List<GrantedPermission> Permissions { get; set; } = [];
    }

    private sealed class GrantedPermission
    {
        public string Capability { get; set; } = "";
        public JsonElement? Scope { get; set; }
    }
}
