namespace Jaltatec.Core.Models;

/// <summary>
/// A Control Center request. The first names are the panel's tile tags (parsed from the XAML Tag);
/// the aliases are the names the Windows service maps to settings pages.
/// </summary>
public enum ControlCenterAction
{
    Network,
    Bluetooth,
    Focus,
    NightLight,
    Accessibility,
    Project,
    Power,
    Nearby,
    DarkMode,
    Airplane,
    Hotspot,
    Brightness,
    AutoRotate,

    Wifi = Network,
    DoNotDisturb = Focus,
    ColorFilter = Accessibility,
    BatterySaver = Power,
    NearbyDevices = Nearby,
    AirplaneMode = Airplane,
    MobileHotspot = Hotspot,
}
