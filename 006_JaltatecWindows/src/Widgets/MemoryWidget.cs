using System.Diagnostics;
using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native memory sampler: physical and commit totals from GlobalMemoryStatusEx on every tick;
/// detailed demand adds the five programs with the largest working sets.
/// </summary>
public sealed class MemoryWidget : SampledWidget<MemoryState> {
  private const int TopProcessCount = 5;

  [StructLayout(LayoutKind.Sequential)]
  private struct MemoryStatusEx {
    public uint Length;
    public uint MemoryLoad;
    public ulong TotalPhys;
    public ulong AvailPhys;
    public ulong TotalPageFile;
    public ulong AvailPageFile;
    public ulong TotalVirtual;
    public ulong AvailVirtual;
    public ulong AvailExtendedVirtual;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  [return: MarshalAs(UnmanagedType.Bool)]
  private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

  public MemoryWidget(ILogger logger)
    : base(WidgetCatalog.Memory, MemoryState.Empty, logger) {
  }

  protected override MemoryState Sample(bool detailed) {
    var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
    if (!GlobalMemoryStatusEx(ref status)) {
      throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    // The page-file figures are the commit charge: its limit, and how much of it is still free.
    var committed = status.TotalPageFile - Math.Min(status.TotalPageFile, status.AvailPageFile);
    return new MemoryState(
      IsAvailable: true,
      TotalBytes: status.TotalPhys,
      AvailableBytes: status.AvailPhys,
      CommittedBytes: committed,
      CommitLimitBytes: status.TotalPageFile,
      TopProcesses: detailed ? SampleProcesses() : Array.Empty<ProcessMemoryUsage>());
  }

  /// <summary>Working sets added up per program name, largest first.</summary>
  private static IReadOnlyList<ProcessMemoryUsage> SampleProcesses() {
    var totals = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
    foreach (var process in Process.GetProcesses()) {
      using (process) {
        try {
          if (process.Id == 0) {
            continue;
          }

          var name = process.ProcessName;
          totals[name] = totals.GetValueOrDefault(name) + unchecked((ulong)process.WorkingSet64);
        } catch (InvalidOperationException) {
          // The process exited between enumeration and the read.
        }
      }
    }

    return [.. totals
      .OrderByDescending(static entry => entry.Value)
      .Take(TopProcessCount)
      .Select(static entry => new ProcessMemoryUsage(entry.Key, entry.Value))];
  }
}
