namespace Jaltatec.Core.Models;

/// <summary>
/// Raw observation from a device-enumeration API. The remote address, when known, is only used
/// as a merge key.
/// </summary>
public sealed record BluetoothDeviceCandidate(string Name, string Kind, int? BatteryPercent, string? Address = null);
