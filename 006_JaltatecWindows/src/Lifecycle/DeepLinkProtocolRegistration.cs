using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Jaltatec.Windows.Lifecycle;

/// <summary>
/// Ensures the <c>jaltatec:</c> URL protocol points to this executable. Registration is per user
/// (HKCU) and only when unpackaged — a packaged build gets its association from the manifest at
/// install time, so writing a second handler here would create a spurious entry in Settings.
/// </summary>
public static class DeepLinkProtocolRegistration
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);

    /// <summary>Writes/refreshes the protocol handler for the running process.</summary>
    public static void EnsureRegistered(string scheme = "jaltatec")
    {
        // Packaged builds return here, before any registry write.
        if (IsPackaged()) return;
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        // The exe path may contain spaces; the quotes are mandatory in the command line.
        var openCommand = $"\"{exe}\" \"%1\"";

        // CreateSubKey also opens an existing key, so repeated calls reuse the same scheme key.
        using var keyRoot = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + scheme);
        using (var existing = keyRoot.OpenSubKey("shell\\open\\command"))
        {
            // Idempotent: only rewrite when the command actually changed (e.g. the app moved).
            if (string.Equals(existing?.GetValue(null) as string, openCommand, StringComparison.OrdinalIgnoreCase))
                return;
        }

        // The "URL Protocol" value, even when empty, marks the key as a URL scheme handler. The
        // default value is the display name.
        keyRoot.SetValue(null, "URL:Jaltatec");
        keyRoot.SetValue("URL Protocol", "");
        using (var icon = keyRoot.CreateSubKey("DefaultIcon"))
            icon.SetValue(null, $"\"{exe}\",0");
        using var command = keyRoot.CreateSubKey("shell\\open\\command");
        command.SetValue(null, openCommand);
    }

    private static bool IsPackaged()
    {
        uint length = 0;
        // A zero length and null buffer only probe. Any result other than 15700, including a
        // buffer-too-small result, counts as packaged.
        return GetCurrentPackageFullName(ref length, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
    }
}
