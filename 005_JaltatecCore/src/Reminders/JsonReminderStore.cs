/*
 * Reads and writes the reminder list as one JSON file, with a single lock around both directions.
 * Load drops entries without a title and passes the rest through ReminderSchedule.Normalize, so
 * callers get trimmed, clamped and weekday-aligned reminders rather than the raw file contents.
 */
using System.IO;
using System.Text.Json;

namespace Jaltatec.Core.Reminders;

// Same storage model as notifications: one JSON file, atomic replace, failures
// degrade to an empty list, one lock shared by every caller.
public sealed class JsonReminderStore
{
    public const string FileName = "reminders.json";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string _path;

    public JsonReminderStore(string path) => _path = path;

    public IReadOnlyList<Reminder> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return Array.Empty<Reminder>();
                }

                var items = JsonSerializer.Deserialize<List<Reminder>>(File.ReadAllText(_path), Options)
                    ?? new List<Reminder>();
                var loaded = new List<Reminder>();
                // The filter runs on the raw title before Normalize trims it, so a whitespace-only
                // title is dropped rather than kept as an empty one.
                loaded.AddRange(items
                    .Where(item => !string.IsNullOrWhiteSpace(item.Title))
                    .Select(ReminderSchedule.Normalize));
                return loaded.AsReadOnly();
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or UnauthorizedAccessException)
            {
                // A corrupt or unreadable file must not keep the service down.
                return Array.Empty<Reminder>();
            }
        }
    }

    /// <summary>
    /// Unlike Load, Save catches nothing: IO and serialization failures reach the caller, and if
    /// the temporary write fails the existing file is left as it was.
    /// </summary>
    public void Save(IReadOnlyList<Reminder> reminders)
    {
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(reminders, Options));
            File.Move(temporaryPath, _path, overwrite: true);
        }
    }
}
