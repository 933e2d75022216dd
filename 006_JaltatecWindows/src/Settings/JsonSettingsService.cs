using System.Text.Json;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Settings;

/// <summary>
/// Loads and saves <see cref="JaltatecSettings"/> as JSON in
/// <c>%AppData%\Jaltatec\settings.json</c>. The folder also holds the other per-user stores
/// (notifications, reminders, clipboard history, widget grants and settings).
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    /// <summary>Same shape as <see cref="JaltatecSettings.Clone"/> uses, indented for hand edits.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    private readonly ILogger _logger;
    private readonly object _gate = new();

    public JsonSettingsService(ILogger logger)
    {
        _logger = logger;
        FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jaltatec",
            "settings.json");
    }

    public string FilePath { get; }

    /// <summary>
    /// Reads and normalises the settings file. A missing or unreadable file gives the defaults.
    /// </summary>
    public JaltatecSettings Load()
    {
        lock (_gate)
        {
            JaltatecSettings? settings = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    using var stream = File.OpenRead(FilePath);
                    settings = JsonSerializer.Deserialize<JaltatecSettings>(stream, Options);
                }
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                _logger.Warning($"The settings file could not be read and was replaced by the defaults: {exception.Message}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"The settings file could not be opened; using the defaults: {exception.Message}");
            }

            settings ??= new JaltatecSettings();
            settings.Normalize();
            return settings;
        }
    }

    /// <summary>Writes the settings through a temporary file, so a crash never leaves half a file.</summary>
    public void Save(JaltatecSettings settings)
    {
        lock (_gate)
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporaryPath = FilePath + ".tmp";
            try
            {
                using (var stream = File.Create(temporaryPath))
                {
                    JsonSerializer.Serialize(stream, settings, Options);
                }

                File.Move(temporaryPath, FilePath, overwrite: true);
            }
            catch (Exception exception)
            {
                _logger.Error("Could not save the settings file.", exception, new Dictionary<string, object?>
                {
                    ["path"] = FilePath,
                });
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception)
                {
                }

                throw;
            }
        }
    }
}
