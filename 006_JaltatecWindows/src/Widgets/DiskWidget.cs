using System.Diagnostics;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native disk sampler: fixed and removable volumes with their capacity, plus read/write
/// throughput and the active share of all physical disks from the PhysicalDisk(_Total)
/// performance counters.
/// </summary>
public sealed class DiskWidget : SampledWidget<DiskState> {
  /// <summary>Capacities change slowly, and asking a sleeping removable drive wakes it, so volumes are re-read at most this often.</summary>
  private static readonly long DriveRefreshMilliseconds = (long)TimeSpan.FromSeconds(10).TotalMilliseconds;
  private const string Category = "PhysicalDisk";
  private const string TotalInstance = "_Total";

  private readonly ILogger _logger;
  private readonly MetricHistory<DiskActivity> _history = new(DiskState.HistoryCapacity);
  private readonly string? _systemDriveLetter;
  private MetricSeries<DiskVolume> _drives = MetricSeries<DiskVolume>.Empty;
  private long _drivesReadAt = long.MinValue / 2;
  private PerformanceCounter? _read;
  private PerformanceCounter? _write;
  private PerformanceCounter? _idle;
  private bool _countersPrimed;
  private bool _countersUnavailable;

  public DiskWidget(ILogger logger)
    : base(WidgetCatalog.Disk, DiskState.Empty, logger) {
    _logger = logger;
    // "C:\Windows\system32" gives "C:", the form the drive option stores.
    var root = Path.GetPathRoot(Environment.SystemDirectory);
    _systemDriveLetter = root is { Length: >= 2 } ? root[..2] : null;
  }

  protected override DiskState Sample(bool detailed) {
    var now = Environment.TickCount64;
    if (now - _drivesReadAt >= DriveRefreshMilliseconds) {
      var drives = ReadDrives();
      // The same series instance is kept while nothing changed, so views skip their redraw.
      if (!Equals(drives, _drives)) {
        _drives = drives;
      }

      _drivesReadAt = now;
    }

    var activity = ReadActivity();
    var history = activity is { } sample ? _history.Add(sample) : Current.History;
    return new DiskState(_drives, _systemDriveLetter, activity, history);
  }

  private static MetricSeries<DiskVolume> ReadDrives() {
    var volumes = new List<DiskVolume>();
    foreach (var drive in DriveInfo.GetDrives()) {
      try {
        // Network shares, optical drives and RAM disks are not what the widget reports.
        if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable) || !drive.IsReady || drive.Name.Length < 2) {
          continue;
        }

        volumes.Add(new DiskVolume(
          drive.Name[..2],
          drive.VolumeLabel,
          drive.DriveFormat,
          unchecked((ulong)drive.TotalSize),
          unchecked((ulong)drive.TotalFreeSpace)));
      } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
        // A drive ejected mid-read, or one the user may not query, is left out this round.
      }
    }

    return volumes.Count == 0 ? MetricSeries<DiskVolume>.Empty : new MetricSeries<DiskVolume>(volumes);
  }

  /// <summary>
  /// Throughput since the previous read. Rate counters need two reads, so the first returns null,
  /// as does a machine whose performance counters are disabled.
  /// </summary>
  private DiskActivity? ReadActivity() {
    if (_countersUnavailable) {
      return null;
    }

    try {
      _read ??= new PerformanceCounter(Category, "Disk Read Bytes/sec", TotalInstance, readOnly: true);
      _write ??= new PerformanceCounter(Category, "Disk Write Bytes/sec", TotalInstance, readOnly: true);
      _idle ??= new PerformanceCounter(Category, "% Idle Time", TotalInstance, readOnly: true);
      var read = _read.NextValue();
      var write = _write.NextValue();
      var idle = _idle.NextValue();
      if (!_countersPrimed) {
        _countersPrimed = true;
        return null;
      }

      return DiskActivity.FromBytesPerSecond(read, write) with {
        ActivePercent = DiskActivity.ActivePercentFromIdle(idle)
      };
    } catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
      // Counters turned off by policy or a corrupt counter registry: capacities still show.
      _countersUnavailable = true;
      _logger.Warning("Disk performance counters are unavailable; disk activity will not be shown: " + error.Message);
      DisposeCounters();
      return null;
    }
  }

  protected override void DisposeCore() => DisposeCounters();

  private void DisposeCounters() {
    _read?.Dispose();
    _write?.Dispose();
    _idle?.Dispose();
    _read = _write = _idle = null;
  }
}
