using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using global::Windows.Devices.Bluetooth;
using global::Windows.Devices.Enumeration;
using global::Windows.Devices.Radios;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native Bluetooth sampler: the radio's presence and on/off state, and the paired devices that
/// are connected now, classic and Low Energy, merged and classified by
/// <see cref="BluetoothDeviceClassifier"/>. Battery levels come from the device nodes that
/// report one.
/// </summary>
public sealed class BluetoothWidget : SampledWidget<BluetoothState> {
  private const string AddressProperty = "System.Devices.Aep.DeviceAddress";
  private const string ContainerProperty = "System.Devices.Aep.ContainerId";
  private const string CategoryProperty = "System.Devices.Aep.Category";
  private const string MajorClassProperty = "System.Devices.Aep.Bluetooth.Cod.Major";
  private const string MinorClassProperty = "System.Devices.Aep.Bluetooth.Cod.Minor";
  private const string AppearanceProperty = "System.Devices.Aep.Bluetooth.Le.Appearance";
  /// <summary>DEVPKEY_Bluetooth_Battery: the battery percentage the Bluetooth stack reads from hands-free and GATT devices.</summary>
  private const string BatteryProperty = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
  private const string DeviceContainerProperty = "System.Devices.ContainerId";

  private static readonly string[] EndpointProperties = [
    AddressProperty, ContainerProperty, CategoryProperty, MajorClassProperty, MinorClassProperty, AppearanceProperty
  ];

  private readonly ILogger _logger;
  private bool _batteryQueryFailed;

  public BluetoothWidget(ILogger logger)
    : base(WidgetCatalog.Bluetooth, BluetoothState.Empty, logger) {
    _logger = logger;
  }

  protected override BluetoothState Sample(bool detailed) {
    // Only the first Bluetooth radio counts; the async WinRT call is waited on because Sample is
    // synchronous.
    var radio = Radio.GetRadiosAsync().AsTask().GetAwaiter().GetResult()
      .FirstOrDefault(static item => item.Kind == RadioKind.Bluetooth);
    if (radio is null) {
      // No radio at all gives the empty state, unlike the branch below, which reports a radio that
      // is present but off.
      return BluetoothState.Empty;
    }

    var enabled = radio.State == RadioState.On;
    if (!enabled) {
      // With the radio off, no devices or batteries are queried.
      return new BluetoothState(true, false, 0, MetricSeries<BluetoothDeviceState>.Empty);
    }

    // Battery levels are read once per tick and shared by the classic and Low Energy queries.
    var batteries = ReadBatteries();
    var candidates = new List<BluetoothDeviceCandidate>();
    // Classic and Low Energy endpoints go into one list so that Merge sees both.
    AddConnected(candidates, BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected), batteries);
    AddConnected(candidates, BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected), batteries);
    var devices = BluetoothDeviceClassifier.Merge(candidates);
    return new BluetoothState(true, true, devices.Count(static device => device.IsConnected), devices);
  }

  private static void AddConnected(List<BluetoothDeviceCandidate> candidates, string selector, IReadOnlyDictionary<Guid, int> batteries) {
    var endpoints = DeviceInformation.FindAllAsync(selector, EndpointProperties, DeviceInformationKind.AssociationEndpoint)
      .AsTask().GetAwaiter().GetResult();
    foreach (var endpoint in endpoints) {
      var properties = endpoint.Properties;
      var categories = Read(properties, CategoryProperty) as string[];
      var kind = BluetoothDeviceClassifier.Classify(
        categories,
        ToUInt32(Read(properties, MajorClassProperty)),
        ToUInt32(Read(properties, MinorClassProperty)),
        Read(properties, AppearanceProperty) is { } appearance ? Convert.ToUInt16(appearance) : null);
      // The endpoint and the device node that reports the battery are matched by their shared
      // container id.
      int? battery = Read(properties, ContainerProperty) is Guid container && batteries.TryGetValue(container, out var percent)
        ? percent
        : null;
      candidates.Add(new BluetoothDeviceCandidate(endpoint.Name, kind, battery, Read(properties, AddressProperty) as string));
    }
  }

  /// <summary>Battery percent per device container, from every device node that publishes one.</summary>
  private IReadOnlyDictionary<Guid, int> ReadBatteries() {
    var batteries = new Dictionary<Guid, int>();
    // After one failure, batteries are not queried again for the widget's lifetime.
    if (_batteryQueryFailed) {
      return batteries;
    }

    try {
      // "<>[]" keeps only nodes on which the battery property is set.
      var nodes = DeviceInformation.FindAllAsync(
          BatteryProperty + ":<>[]",
          [BatteryProperty, DeviceContainerProperty],
          DeviceInformationKind.Device)
        .AsTask().GetAwaiter().GetResult();
      foreach (var node in nodes) {
        if (Read(node.Properties, DeviceContainerProperty) is Guid container
          && Read(node.Properties, BatteryProperty) is { } value) {
          // When several nodes of one container report a level, the last one read wins.
          batteries[container] = Convert.ToInt32(value);
        }
      }
    } catch (Exception error) {
      // Builds that reject the property in a query simply show no battery levels.
      _batteryQueryFailed = true;
      _logger.Debug("Bluetooth battery levels unavailable: " + error.Message);
    }

    return batteries;
  }

  private static object? Read(IReadOnlyDictionary<string, object> properties, string key) =>
    properties.TryGetValue(key, out var value) ? value : null;

  /// <summary>
  /// A negative value makes Convert.ToUInt32 throw.
  /// </summary>
  private static uint? ToUInt32(object? value) => value is null ? null : Convert.ToUInt32(value);
}
