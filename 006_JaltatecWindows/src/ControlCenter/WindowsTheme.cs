using Microsoft.Win32;

namespace Jaltatec.Windows.ControlCenter;

public static class WindowsTheme
{
    private const string PersonalizePath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;
    // Generous timeout so Explorer actually gets time to process the message.
    private const uint BroadcastTimeoutMs = 5000;

    /// <summary>Returns null if the theme registry value isn't present.</summary>
    public static bool? IsDarkMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizePath);
            // AppsUseLightTheme 0 means dark, 1 light; a missing value or one that isn't an int
            // gives null.
            return key?.GetValue("AppsUseLightTheme") is int v ? v == 0 : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Sets Windows' app + system light/dark theme and broadcasts the change so
    /// apps/Explorer can re-read it.</summary>
    public static bool TrySetDarkMode(bool dark)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizePath, writable: true);
            if (key is null) return false;
            // One value drives both keys so system and apps always get the same theme: dark writes
            // 0, light writes 1.
            var value = dark ? 0 : 1;
            key.SetValue("SystemUsesLightTheme", value, RegistryValueKind.DWord);
            key.SetValue("AppsUseLightTheme", value, RegistryValueKind.DWord);
            // Flushed so the values are committed before the broadcast is queued.
            key.Flush();
            // Run on a background thread so the sends can't block the caller.
            _ = Task.Run(BroadcastThemeChange);
            // True reflects only the registry write; the broadcast's outcome is never reported.
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void BroadcastThemeChange()
    {
        // Prompt Windows to re-read the immersive color state before broadcasting.
        try
        {
            RefreshImmersiveColorPolicyState();
        }
        catch
        {
            // Older builds lack the export; the broadcasts below are still the fallback.
        }

        // SMTO_ABORTIFHUNG skips windows that are already hung instead of letting each wait out
        // the 5000 ms timeout.
        SendMessageTimeout(HwndBroadcast, WmSettingChange, 0, "ImmersiveColorSet",
            SmtoAbortIfHung, BroadcastTimeoutMs, out _);
        // Second area name for the same change; the return values of both sends are ignored.
        SendMessageTimeout(HwndBroadcast, WmSettingChange, 0, "WindowsThemeElement",
            SmtoAbortIfHung, BroadcastTimeoutMs, out _);
    }

    /// <summary>
    /// Imported by ordinal, not by name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("uxtheme.dll", EntryPoint = "#104")]
    private static extern void RefreshImmersiveColorPolicyState();

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageTimeout(
        nint hWnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeout, out nint result);

    // HWND_BROADCAST = (HWND)0xFFFF.
    private const nint HwndBroadcast = 0xFFFF;
}
