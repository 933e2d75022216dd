/*
 * Turns per-user autostart on and off and reports whether it is on. Each member first checks for
 * package identity: a packaged process goes through the WinRT StartupTask, and an unpackaged one
 * through a value under the current user's Run key. In the unpackaged case, reading IsEnabled
 * first moves a legacy Run value to the current name, so that getter can write to the registry.
 * Registry and WinRT failures are logged and returned as false rather than thrown.
 */
using Jaltatec.Core.Interfaces;
using Microsoft.Win32;

namespace Jaltatec.Windows.Lifecycle;

/// <summary>
/// Implements <see cref="IStartupService"/> for Windows.
/// Uses <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c> for per-user autostart
/// without requiring administrator elevation.
/// </summary>
public sealed class WindowsStartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Jaltatec";
    private const string LegacyValueName = "TopBar";

    private readonly ILogger _logger;

    public WindowsStartupService(ILogger logger)
    {
        _logger = logger;
    }

    public bool IsEnabled
    {
        get
        {
            if (IsPackaged()) return GetPackagedStartupState();
            // Runs on every unpackaged read before the lookup, so a legacy entry it migrates
            // already reads as enabled on this call.
            MigrateLegacyStartupEntry();
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                var value = key?.GetValue(ValueName) as string;
                // An empty or whitespace-only value counts as disabled.
                return value is not null && !string.IsNullOrWhiteSpace(value);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Could not read startup state: {ex.Message}");
                return false;
            }
        }
    }

    public bool SetEnabled(bool enabled)
    {
        if (IsPackaged()) return SetPackagedStartupState(enabled);
        try
        {
            // CreateSubKey opens the Run key and creates it if it is absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key is null) return false;

            if (enabled)
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(exe)) return false;
                // The path is quoted so that a location containing spaces is read as one command.
                key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                // Disabling when no value exists still succeeds and returns true.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not update startup state to {enabled}.", ex);
            return false;
        }
    }

    private void MigrateLegacyStartupEntry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key or a missing legacy value ends the migration without any write.
            if (key?.GetValue(LegacyValueName) is null) return;

            var exe = Environment.ProcessPath;
            // An existing Jaltatec entry is kept as is. The legacy value is deleted in either case.
            if (!string.IsNullOrWhiteSpace(exe) && key.GetValue(ValueName) is null)
                key.SetValue(ValueName, $"\"{exe}\"");
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Could not migrate the legacy startup entry: {ex.Message}");
        }
    }

    private bool GetPackagedStartupState()
    {
        try
        {
            // Blocks on the WinRT call; "JaltatecStartup" has to match the startup task id declared
            // for the package.
            var task = global::Windows.ApplicationModel.StartupTask.GetAsync("JaltatecStartup").GetAwaiter().GetResult();
            // Only Enabled counts, so states disabled by the user or by policy read as off.
            return task.State == global::Windows.ApplicationModel.StartupTaskState.Enabled;
        }
        catch (Exception ex)
        {
            _logger.Warning($"Could not read packaged startup task state: {ex.Message}");
            return false;
        }
    }

    private bool SetPackagedStartupState(bool enabled)
    {
        try
        {
            var task = global::Windows.ApplicationModel.StartupTask.GetAsync("JaltatecStartup").GetAwaiter().GetResult();
            if (enabled)
            {
                var state = task.RequestEnableAsync().GetAwaiter().GetResult();
                // The user or policy can refuse the request, and any resulting state other than
                // Enabled, such as DisabledByUser, yields false.
                return state == global::Windows.ApplicationModel.StartupTaskState.Enabled;
            }
            task.Disable();
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"Could not update packaged startup task state to {enabled}.", ex);
            return false;
        }
    }

    private static bool IsPackaged()
    {
        try
        {
            // Package.Current throws when the process has no package identity, and the bare catch
            // turns that into false.
            _ = global::Windows.ApplicationModel.Package.Current.Id;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
