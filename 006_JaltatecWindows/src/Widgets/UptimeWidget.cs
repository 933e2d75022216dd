using Jaltatec.Core.Models;
using Jaltatec.Widgets.Abstractions;
using Microsoft.Win32;
using WidgetDemand = Jaltatec.Widgets.Abstractions.WidgetDemand;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Tick-based uptime widget. Unlike the traffic widget there is no system counter to
/// difference, so the boot time is anchored once — from the tick count's age against
/// UTC now — and seconds are computed against it on demand.
/// </summary>
public sealed class UptimeWidget : IWidget {
  private readonly object _gate = new();
  private readonly Timer _timer;
  private IWidgetStateSink? _state;
  private WidgetDemand _demand = WidgetDemand.Off;
  /// <summary>
  /// Fixed on the first tick and reused, so later wall-clock changes do not move the boot time.
  /// </summary>
  private DateTimeOffset? _bootTimeUtc;
  private string? _windowsVersion;
  private bool _disposed;

  public UptimeWidget() {
    _timer = new Timer(_ => Tick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
  }

  public WidgetManifest Manifest { get; } = new(
      "uptime",
      "Uptime",
      "1.0.0",
      WidgetApi.Current,
      WidgetRuntimeKind.Native,
      []);

  public ValueTask InitializeAsync(IWidgetContext context, CancellationToken cancellationToken) {
    _state = context.State;
    return ValueTask.CompletedTask;
  }

  public ValueTask SetDemandAsync(WidgetDemand demand, CancellationToken cancellationToken) {
    lock (_gate) {
      if (_disposed || demand == _demand) {
        return ValueTask.CompletedTask;
      }

      _demand = demand;
      var interval = demand switch {
        WidgetDemand.Detail => TimeSpan.FromSeconds(5),
        WidgetDemand.Bar => TimeSpan.FromSeconds(30),
        _ => (TimeSpan?)null
      };
      // A due time of zero gives a fresh reading the moment the widget becomes held. Off parks
      // the timer without disposing it.
      _ = _timer.Change(interval is null ? Timeout.InfiniteTimeSpan : TimeSpan.Zero, interval ?? Timeout.InfiniteTimeSpan);
    }

    return ValueTask.CompletedTask;
  }

  private void Tick() {
    lock (_gate) {
      if (_disposed || _demand == WidgetDemand.Off || _state is null) {
        return;
      }
    }

    // The tick count is read before the wall clock so both describe the same instant.
    var tickCount = Environment.TickCount64;
    var now = DateTimeOffset.UtcNow;
    // Example: a tick count of 3,600,000 ms read at 12:00 UTC anchors boot at 11:00 UTC.
    var boot = _bootTimeUtc ?? (_bootTimeUtc = now - TimeSpan.FromMilliseconds(tickCount)).Value;
    if (_windowsVersion is null) {
      _windowsVersion = ReadWindowsVersion();
    }

    // Published every tick with no equality check, since the tick count always differs.
    _state.Publish(WidgetSnapshot.ReadyDeferred(
        new UptimePayload(tickCount, boot, _windowsVersion),
        now,
        null));
  }

  public ValueTask DisposeAsync() {
    lock (_gate) {
      if (_disposed) {
        return ValueTask.CompletedTask;
      }

      _disposed = true;
      // The timer is stopped under the lock; disposal is awaited outside it.
      _ = _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    return _timer.DisposeAsync();
  }

  /// <summary>
  /// "Windows 11 (build 22631)" — the marketing name matters to people, so the registry's
  /// installation type maps it; when that is unknown the bare product name and the build stand.
  /// </summary>
  private static string ReadWindowsVersion() {
    var version = Environment.OSVersion.Version;
    var product = "Windows";
    try {
      var installationType = Registry.GetValue(
          @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
          "InstallationType",
          null) as string;
      if (string.Equals(installationType, "Client", StringComparison.Ordinal)) {
        // Client builds from 22000 up are named Windows 11. For example, 22631 gives "Windows 11
        // (build 22631)", and 19045 gives "Windows 10 (build 19045)".
        product = version.Build >= 22000 ? "Windows 11" : "Windows 10";
      } else if (string.Equals(installationType, "Server", StringComparison.Ordinal)
          || string.Equals(installationType, "Server Core", StringComparison.Ordinal)) {
        product = "Windows Server";
      }
    } catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException) {
      // Version probing must never break an uptime reading; the bare product stands.
    }

    // Invariant formatting keeps the build number free of culture-specific digit grouping.
    return FormattableString.Invariant($"{product} (build {version.Build})");
  }
}
