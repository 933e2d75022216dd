namespace Jaltatec.Windows.Settings;

/// <summary>
/// Brings the per-user data of the product's older name (TopBar, the name the startup entry
/// still migrates from) over to %AppData%\Jaltatec: the settings file and the stores kept beside
/// it. A folder is only taken as ours when it holds a settings.json, and nothing already under
/// the new name is overwritten. It runs first thing at launch, before any logger exists, so it
/// never throws; anything it cannot move stays where it was.
/// </summary>
public static class LegacyDataMigration
{
    private const string LegacyFolderName = "TopBar";
    private const string FolderName = "Jaltatec";
    private const string SettingsFileName = "settings.json";

    public static void Run()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            var legacy = Path.Combine(root, LegacyFolderName);
            var current = Path.Combine(root, FolderName);
            if (!File.Exists(Path.Combine(legacy, SettingsFileName))
                || File.Exists(Path.Combine(current, SettingsFileName)))
            {
                return;
            }

            // Nothing under the new name yet: the whole folder is renamed in one step.
            if (!Directory.Exists(current))
            {
                Directory.Move(legacy, current);
                return;
            }

            // The new folder exists without settings (e.g. only widget packages): the legacy files
            // it lacks are moved in.
            MoveMissing(legacy, current);
        }
        catch (Exception)
        {
            // A locked or unreadable legacy folder leaves the app to start with its own data.
        }
    }

    private static void MoveMissing(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            if (!File.Exists(destination))
            {
                try
                {
                    File.Move(file, destination);
                }
                catch (Exception)
                {
                    // One locked file must not stop the rest.
                }
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(directory));
            Directory.CreateDirectory(destination);
            MoveMissing(directory, destination);
        }
    }
}
