namespace Jaltatec.Core.Models;

/// <summary>How the Control Center connects to a Wi-Fi network.</summary>
public enum WifiConnectionMode
{
    SavedProfile,
    OpenNetwork,
    Settings,

    // Names the Control Center panel compares with.
    Saved = SavedProfile,
    Open = OpenNetwork,
    Setup = Settings,
}
