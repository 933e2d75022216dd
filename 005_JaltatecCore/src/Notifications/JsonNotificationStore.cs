using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.Notifications;

// Persists notifications as one JSON file. Any IO or parse failure degrades to
// an empty list (the service treats corruption as "no history") instead of
// propagating—the ACTION-RELIABILITY rule applies to storage too.
public sealed class JsonNotificationStore : INotificationStore
{
    public const string FileName = "notifications.json";

    /// <summary>
    /// WriteIndented is already false by default. Web defaults give camelCase names and
    /// case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    // One lock shared by both callers: reads happen off the UI dispatcher
    // (TrackAsync -> Load), writes on it (Save), so atomicity needs a single
    // gate rather than the thread-confinement the bar uses for BarPreferences.
    private readonly object _gate = new();
    private readonly string _path;

    public JsonNotificationStore(string path) => _path = path;

    public IReadOnlyList<JaltatecNotification> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return Array.Empty<JaltatecNotification>();
                }

                var json = File.ReadAllText(_path);
                var items = JsonSerializer.Deserialize<List<JaltatecNotification>>(json, Options)
                    ?? new List<JaltatecNotification>();
                var loaded = new List<JaltatecNotification>();
                // Entries missing SourceId or Title are dropped on load, not repaired.
                loaded.AddRange(items.Where(static item =>
                    !string.IsNullOrWhiteSpace(item.SourceId) &&
                    !string.IsNullOrWhiteSpace(item.Title)));
                return loaded.AsReadOnly();
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or UnauthorizedAccessException)
            {
                // The unreadable file is left in place until the next Save replaces it, so any
                // history it held is lost at that point.
                return Array.Empty<JaltatecNotification>();
            }
        }
    }

    /// <summary>
    /// Unlike Load, this lets IO and permission errors reach the caller.
    /// </summary>
    public void Save(IReadOnlyList<JaltatecNotification> notifications)
    {
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Write a temp file and move it over the target so a crash mid-write
            // never leaves a half-written notifications.json behind.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(notifications, Options));
            // _gate is per instance: two stores on the same path would not serialize their use of
            // the shared .tmp file.
            File.Move(temporaryPath, _path, overwrite: true);
        }
    }
}
