using System.Diagnostics;
using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native CPU sampler. Every tick differences the machine's idle/kernel/user times
/// (GetSystemTimes) against the previous tick; detailed demand adds per-processor loads and the
/// five busiest processes, which need baselines of their own and so appear from the second
/// detailed tick on.
/// </summary>
public sealed class CpuWidget : SampledWidget<CpuState> {
  private const int TopProcessCount = 5;
  /// <summary>SystemProcessorPerformanceInformation for NtQuerySystemInformation.</summary>
  private const int SystemProcessorPerformanceInformation = 8;

  [StructLayout(LayoutKind.Sequential)]
  private struct ProcessorPerformance {
    public long IdleTime;
    public long KernelTime;
    public long UserTime;
    public long DpcTime;
    public long InterruptTime;
    public uint InterruptCount;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

  [DllImport("ntdll.dll")]
  private static extern int NtQuerySystemInformation(int informationClass, [Out] ProcessorPerformance[] information, int length, out int returnLength);

  private readonly MetricHistory<int> _history = new(CpuState.HistoryCapacity);
  private CpuTimes? _previous;
  private CpuTimes[]? _previousProcessors;
  /// <summary>Last CPU time per process id, the baseline for the next detailed tick's shares.</summary>
  private Dictionary<int, (string Name, TimeSpan Time)> _previousProcesses = [];
  private long _previousProcessesAt;

  public CpuWidget(ILogger logger)
    : base(WidgetCatalog.Cpu, CpuState.Empty, logger) {
  }

  protected override CpuState Sample(bool detailed) {
    if (!GetSystemTimes(out var idle, out var kernel, out var user)) {
      throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    var times = new CpuTimes(unchecked((ulong)idle), unchecked((ulong)kernel), unchecked((ulong)user));
    var previous = _previous;
    _previous = times;
    var uptimeMinutes = Environment.TickCount64 / 60_000;
    // The first reading is only a baseline, so nothing is reported as usage yet.
    if (previous is null) {
      return Current with { UptimeMinutes = uptimeMinutes };
    }

    var usage = times.UsageSince(previous.Value);
    var history = _history.Add(usage.Total);
    if (!detailed) {
      // Per-processor and process baselines go stale while nobody looks; the next detailed run
      // starts them afresh.
      _previousProcessors = null;
      _previousProcesses.Clear();
      return new CpuState(true, usage, history, MetricSeries<int>.Empty, uptimeMinutes, MetricSeries<ProcessCpuUsage>.Empty);
    }

    return new CpuState(true, usage, history, SampleProcessors(), uptimeMinutes, SampleProcesses());
  }

  /// <summary>Busy percent of each logical processor of the process's group since the last tick.</summary>
  private MetricSeries<int> SampleProcessors() {
    var count = Environment.ProcessorCount;
    var buffer = new ProcessorPerformance[count];
    var status = NtQuerySystemInformation(SystemProcessorPerformanceInformation, buffer,
      count * Marshal.SizeOf<ProcessorPerformance>(), out var returned);
    if (status != 0) {
      _previousProcessors = null;
      return MetricSeries<int>.Empty;
    }

    // Only as many entries as the kernel filled in (processors of other groups are not listed).
    var filled = Math.Min(count, returned / Marshal.SizeOf<ProcessorPerformance>());
    var current = new CpuTimes[filled];
    for (var index = 0; index < filled; index++) {
      current[index] = new CpuTimes(
        unchecked((ulong)buffer[index].IdleTime),
        unchecked((ulong)buffer[index].KernelTime),
        unchecked((ulong)buffer[index].UserTime));
    }

    var previous = _previousProcessors;
    _previousProcessors = current;
    if (previous is null || previous.Length != current.Length) {
      return MetricSeries<int>.Empty;
    }

    var loads = new int[filled];
    for (var index = 0; index < filled; index++) {
      loads[index] = current[index].UsageSince(previous[index]).Total;
    }

    return new MetricSeries<int>(loads);
  }

  /// <summary>
  /// The five processes that used the most CPU since the last detailed tick, with instances of
  /// one program (same name) added together.
  /// </summary>
  private MetricSeries<ProcessCpuUsage> SampleProcesses() {
    var now = Stopwatch.GetTimestamp();
    var elapsed = _previousProcessesAt == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(_previousProcessesAt, now);
    var current = new Dictionary<int, (string Name, TimeSpan Time)>(_previousProcesses.Count);
    var shares = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    foreach (var process in Process.GetProcesses()) {
      using (process) {
        try {
          // The idle pseudo-process is the unused share, not a program.
          if (process.Id == 0) {
            continue;
          }

          var name = process.ProcessName;
          var time = process.TotalProcessorTime;
          current[process.Id] = (name, time);
          // A process seen for the first time, or a reused id, only records its baseline.
          if (_previousProcesses.TryGetValue(process.Id, out var before) && before.Name == name) {
            var share = CpuTimes.ProcessShare(before.Time, time, elapsed, Environment.ProcessorCount);
            if (share > 0) {
              shares[name] = shares.GetValueOrDefault(name) + share;
            }
          }
        } catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) {
          // Protected processes refuse their times, and a process may exit mid-read.
        }
      }
    }

    _previousProcesses = current;
    _previousProcessesAt = now;
    return new MetricSeries<ProcessCpuUsage>(shares
      .OrderByDescending(static entry => entry.Value)
      .Take(TopProcessCount)
      .Select(static entry => new ProcessCpuUsage(entry.Key, Math.Round(Math.Min(entry.Value, 1) * 100, 1))));
  }
}
