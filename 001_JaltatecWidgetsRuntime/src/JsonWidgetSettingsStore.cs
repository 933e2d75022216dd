/*
 * Keeps per-widget settings in one JSON file, keyed by widget id without regard to case, and reads
 * the whole file once in the constructor. Load lays a widget's stored values over its manifest
 * defaults. Save and Reset replace the widget's entry under the lock, raise its revision, rewrite
 * the file and then return a fresh Load. Every write serializes the full in-memory dictionary, so
 * after construction that dictionary is what the file reflects.
 */
using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

public sealed class JsonWidgetSettingsStore
{
    public const string FileName = "widget-settings.json";
    public const int FileSchemaVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Maps widget id to stored entry; every public method reads or changes it only while holding
    /// _gate.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate = new();

    public JsonWidgetSettingsStore(string filePath)
    {
        FilePath = filePath;
        // Read swallows the listed I/O and JSON errors, so an unreadable or malformed file yields
        // an empty store.
        _entries = Read(filePath);
    }

    public string FilePath { get; }

    public WidgetSettingsSnapshot Load(DeclarativeWidgetManifest definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            _entries.TryGetValue(definition.Id, out Entry? entry);
            return new WidgetSettingsSnapshot(
                definition.Settings.Version,
                entry?.Revision ?? 0,
                WidgetSettingsValidator.Effective(definition.Settings, entry?.Values));
        }
    }

    public WidgetSettingsSnapshot Save(
        DeclarativeWidgetManifest definition,
        IReadOnlyDictionary<string, JsonElement> values)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            _entries.TryGetValue(definition.Id, out Entry? existing);
            _entries[definition.Id] = new Entry
            {
                SchemaVersion = definition.Settings.Version,
                Revision = (existing?.Revision ?? 0) + 1,
                Values = WidgetSettingsValidator.Normalize(definition.Settings, values)
            };
            Write();
        }

        return Load(definition);
    }

    public WidgetSettingsSnapshot Reset(DeclarativeWidgetManifest definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        lock (_gate)
        {
            _entries.TryGetValue(definition.Id, out Entry? existing);
            // Values is left at its empty default, so a following Load returns only the schema
            // defaults.
            _entries[definition.Id] = new Entry
            {
                SchemaVersion = definition.Settings.Version,
                Revision = (existing?.Revision ?? 0) + 1
            };
            Write();
        }

        return Load(definition);
    }

    public void Delete(string widgetId)
    {
        lock (_gate)
        {
            // Removing an unknown id changes nothing and skips the write.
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
                // Puts the entry back so memory still matches the file when the write fails, then
                // rethrows.
                _entries[widgetId] = previous;
                throw;
            }
        }
    }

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
            Widgets = new Dictionary<string, Entry>(
                _entries,
                StringComparer.OrdinalIgnoreCase)
        };
        // The target file is only replaced after the complete text has been written to the sibling
        // temp file.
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
                // A file from a newer schema version (above 1) is ignored as a whole; a file
                // without schemaVersion counts as version 1.
                if (model?.Widgets is not null && model.SchemaVersion <= FileSchemaVersion)
                {
                    return new Dictionary<string, Entry>(
                        model.Widgets.Where(pair => pair.Value is not null)
                            .Select(pair => KeyValuePair.Create(pair.Key, pair.Value.Normalize())),
                        StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            // Malformed settings fail closed to schema defaults without blocking manifest loading.
        }

        return new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class FileModel
    {
        public int SchemaVersion { get; set; } = FileSchemaVersion;
        public Dictionary<string, Entry>? Widgets { get; set; }
    }

    /// <summary>
    /// Stored state for one widget; Values uses ordinal, case-sensitive keys, unlike the widget
    /// ids.
    /// </summary>
    private sealed class Entry
    {
        public int SchemaVersion { get; set; } = 1;
        public long Revision { get; set; }
        public Dictionary<string, JsonElement> Values { get; set; } =
            new(StringComparer.Ordinal);

        public Entry Normalize()
        {
            Values ??= new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            return this;
        }
    }
}
