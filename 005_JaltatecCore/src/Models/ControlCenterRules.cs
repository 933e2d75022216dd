namespace Jaltatec.Core.Models;

/// <summary>The pure decisions behind the control center's action handlers.</summary>
public static class ControlCenterRules
{
    /// <summary>
    /// A known Wi-Fi profile connects by name, an open network by SSID, and any
    /// other network is handed to Windows Settings so its password can be typed.
    /// </summary>
    public static WifiConnectionMode GetWifiConnectionMode(string? profile, bool isOpen)
    {
        // An empty profile name counts as none. A saved profile wins even for an open network.
        if (!string.IsNullOrEmpty(profile))
        {
            return WifiConnectionMode.SavedProfile;
        }

        return isOpen ? WifiConnectionMode.OpenNetwork : WifiConnectionMode.Settings;
    }

    /// <summary>
    /// Maps a requested percentage onto the panel's nearest reported level, so a
    /// coarse or quantised panel still stores the value its slider points at.
    /// </summary>
    public static byte SnapBrightness(byte requested, IReadOnlyList<byte> supportedLevels)
    {
        if (supportedLevels.Count == 0)
        {
            return requested;
        }

        // Byte subtraction widens to int, so it never wraps. Ties go to the lower level: asking
        // for 50 between 40 and 60 gives 40.
        return supportedLevels
            .MinBy(level => (Math.Abs(level - requested), level));
    }
}
