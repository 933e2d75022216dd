using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native network-traffic sampler built on <see cref="SampledWidget{TState}"/>. Summarised
/// demand computes the rates and the trend without the per-interface associations;
/// detailed surfaces them, re-reading the adapter's gateway and addresses on every
/// tick — cheap, and it keeps the card honest when the machine roams.
/// </summary>
public sealed class NetworkTrafficWidget : SampledWidget<NetworkTrafficState> {
  /// <summary>
  /// The adapter list is re-enumerated at most every five minutes; address and availability events
  /// clear it sooner.
  /// </summary>
  private static readonly long AdapterRefreshMilliseconds = (long)TimeSpan.FromMinutes(5).TotalMilliseconds;

  private readonly MetricHistory<TrafficBytes> _history = new(NetworkTrafficState.HistoryCapacity);
  private NetworkInterface[]? _adapters;
  private long _adaptersReadAt;
  /// <summary>
  /// Last tick's reading per adapter Id, the baseline for this tick's delta. The two maps are
  /// swapped each tick rather than reallocated.
  /// </summary>
  private Dictionary<string, (TrafficBytes Bytes, long Timestamp)> _previous = new(StringComparer.Ordinal);
  private Dictionary<string, (TrafficBytes Bytes, long Timestamp)> _current = new(StringComparer.Ordinal);
  private readonly object _adaptersGate = new();
  private TrafficBytes _totals;
  private bool _sampled;

  public NetworkTrafficWidget(ILogger logger)
    : base("networkTraffic", NetworkTrafficState.Empty, logger) {
    NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
  }

  /// <summary>
  /// Network change events arrive on another thread, hence the lock. Clearing the cache makes the
  /// next sample re-enumerate.
  /// </summary>
  private void OnNetworkChanged(object? sender, EventArgs e) {
    lock (_adaptersGate) {
      _adapters = null;
    }
  }

  protected override void DisposeCore() {
    NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
    NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
  }

  private NetworkInterface[] GetAdapters() {
    lock (_adaptersGate) {
      var now = Environment.TickCount64;
      if (_adapters is { } cached && now - _adaptersReadAt < AdapterRefreshMilliseconds) {
        return cached;
      }

      // Loopback and tunnel adapters never count towards traffic or become the named interface.
      _adapters = [.. NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.NetworkInterfaceType switch {
        NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel => false,
        _ => true
      })];
      _adaptersReadAt = now;
      return _adapters;
    }
  }

  protected override NetworkTrafficState Sample(bool detailed) {
    var adapters = GetAdapters();
    var now = Stopwatch.GetTimestamp();
    double bytesInPerSecond = 0;
    double bytesOutPerSecond = 0;
    var best = TrafficInterface.None;
    var bestRank = -1;
    // Adapters missing this tick drop out of the baseline. If one returns, its first reading is
    // only a new baseline, so the gap is not counted as traffic.
    _current.Clear();

    foreach (var adapter in adapters) {
      if (adapter.OperationalStatus != OperationalStatus.Up
        || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) {
        continue;
      }

      try {
        var statistics = adapter.GetIPStatistics();
        // The casts are unchecked, so a negative counter is reinterpreted as unsigned instead of
        // throwing in a checked build.
        var sample = new TrafficBytes(unchecked((ulong)statistics.BytesReceived), unchecked((ulong)statistics.BytesSent));
        _current[adapter.Id] = (sample, now);
        // An adapter's first reading only records a baseline and adds nothing to rates or totals.
        if (_previous.TryGetValue(adapter.Id, out var earlier)) {
          var delta = sample.DeltaSince(earlier.Bytes);
          _totals = _totals.Add(delta);
          var (inbound, outbound) = delta.PerSecond(Stopwatch.GetElapsedTime(earlier.Timestamp, now));
          bytesInPerSecond += inbound;
          bytesOutPerSecond += outbound;
        }
      } catch (NetworkInformationException) {
        // A statistics read raced an adapter going away; keep its last reading so the
        // next delta does not count the whole gap as one burst.
        if (_previous.TryGetValue(adapter.Id, out var kept)) {
          _current[adapter.Id] = kept;
        }
      }

      if (detailed) {
        ConsiderInterface(adapter, ref best, ref bestRank);
      }
    }

    var perSecond = TrafficBytes.RoundRates(bytesInPerSecond, bytesOutPerSecond);
    (_previous, _current) = (_current, _previous);
    // The first sample has no baseline and so no real rate. It is kept out of the history, which
    // stays as it was.
    var history = _sampled ? _history.Add(perSecond) : Current.History;
    _sampled = true;
    // Totals keep accumulating under summarised demand, but they and the interface are published
    // only when detailed.
    return new NetworkTrafficState(perSecond, detailed ? _totals : default, history, detailed && bestRank >= 0 ? best : null);
  }

  /// <summary>
  /// Picks the interface the card names: one with a gateway and an IPv4 binding, ranked
  /// above one that just has an address, then by link speed.
  /// </summary>
  private static void ConsiderInterface(NetworkInterface adapter, ref TrafficInterface active, ref int activeRank) {
    try {
      var properties = adapter.GetIPProperties();
      var hasGateway = properties.GatewayAddresses.Any(static item =>
        item.Address.AddressFamily == AddressFamily.InterNetwork && !item.Address.Equals(IPAddress.Any));
      var address = properties.UnicastAddresses.FirstOrDefault(static item => item.Address.AddressFamily == AddressFamily.InterNetwork);
      // Rank runs 0..3: gateway plus IPv4 address is 3, an address alone is 1, a gateway alone is
      // 2.
      var rank = (hasGateway ? 2 : 0) + (address is null ? 0 : 1);
      var speed = adapter.Speed;
      // Best rank starts at -1, so the first adapter read is always taken. Equal ranks go to the
      // faster link.
      if (rank > activeRank || (rank == activeRank && speed > active.LinkBitsPerSecond)) {
        active = new TrafficInterface(adapter.Name, InterfaceType(adapter.NetworkInterfaceType), address?.Address.ToString(), speed);
        activeRank = rank;
      }
    } catch (NetworkInformationException) {
      // Properties raced an adapter going away; do not name it this round.
    }
  }

  internal static string InterfaceType(NetworkInterfaceType type) => type switch {
    NetworkInterfaceType.Wireless80211 => "Wi-Fi",
    NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or
      NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "Ethernet",
    NetworkInterfaceType.Ppp => "PPP",
    NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => Strings.Get("network.type.cellular"),
    _ => Strings.Get("network.type.other")
  };
}
