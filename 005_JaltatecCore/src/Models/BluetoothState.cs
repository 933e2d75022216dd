namespace Jaltatec.Core.Models;

/// <summary>
/// The Bluetooth radio and its devices, as merged by <see cref="BluetoothDeviceClassifier.Merge"/>.
/// </summary>
public sealed record BluetoothState(
    bool IsAvailable,
    bool IsEnabled,
    int ConnectedCount,
    MetricSeries<BluetoothDeviceState> Devices)
{
    public static BluetoothState Empty { get; } = new(false, false, 0, MetricSeries<BluetoothDeviceState>.Empty);
}

/// <summary>
/// One device. The classifier merges devices Windows reports as present, so a device is connected
/// unless a source says otherwise.
/// </summary>
public sealed record BluetoothDeviceState(string Name, string Kind, int? BatteryPercent, bool IsConnected = true);
