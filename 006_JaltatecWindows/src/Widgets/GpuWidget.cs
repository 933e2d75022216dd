using System.Diagnostics;
using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Native GPU sampler for the main hardware adapter. DXGI names the adapter, its LUID and its
/// dedicated VRAM; the "GPU Engine" counters give 3D-engine utilisation and the
/// "GPU Adapter Memory" counters the dedicated memory in use, both matched to the adapter by
/// its LUID token (<see cref="GpuMetricsParser"/>).
/// </summary>
public sealed class GpuWidget : SampledWidget<GpuState> {
  private const int DxgiErrorNotFound = unchecked((int)0x887A0002);
  /// <summary>DXGI_ADAPTER_FLAG_SOFTWARE: the Basic Render Driver, which is no real GPU.</summary>
  private const uint DxgiAdapterFlagSoftware = 2;
  /// <summary>Adapters are enumerated again at most this often when none was found.</summary>
  private static readonly long AdapterRetryMilliseconds = (long)TimeSpan.FromMinutes(1).TotalMilliseconds;

  private sealed record Adapter(string Name, string LuidToken, ulong DedicatedMemoryBytes);

  private readonly ILogger _logger;
  private Adapter? _adapter;
  private long _adapterReadAt = long.MinValue / 2;
  /// <summary>Last raw engine sample per counter instance, the baseline for utilisation.</summary>
  private Dictionary<string, CounterSample> _previousEngines = new(StringComparer.Ordinal);
  private bool _countersUnavailable;

  public GpuWidget(ILogger logger)
    : base(WidgetCatalog.Gpu, GpuState.Empty, logger) {
    _logger = logger;
  }

  protected override GpuState Sample(bool detailed) {
    var now = Environment.TickCount64;
    if (_adapter is null && now - _adapterReadAt >= AdapterRetryMilliseconds) {
      _adapterReadAt = now;
      _adapter = ReadMainAdapter();
    }

    if (_adapter is not { } adapter) {
      return GpuState.Empty;
    }

    int? usage = null;
    ulong? used = null;
    if (!_countersUnavailable) {
      try {
        usage = ReadUtilization(adapter.LuidToken);
        used = ReadDedicatedUsage(adapter.LuidToken);
      } catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) {
        // Older drivers publish no GPU counters; the adapter and its VRAM size still show.
        _countersUnavailable = true;
        _logger.Warning("GPU performance counters are unavailable: " + error.Message);
      }
    }

    return new GpuState(
      IsAvailable: true,
      AdapterName: adapter.Name,
      UsagePercent: usage,
      DedicatedMemoryUsedBytes: used,
      DedicatedMemoryTotalBytes: adapter.DedicatedMemoryBytes == 0 ? null : adapter.DedicatedMemoryBytes);
  }

  /// <summary>Summed 3D-engine utilisation since the previous read; null on the first read.</summary>
  private int? ReadUtilization(string luidToken) {
    var data = new PerformanceCounterCategory("GPU Engine").ReadCategory()["Utilization Percentage"];
    var current = new Dictionary<string, CounterSample>(StringComparer.Ordinal);
    var samples = new List<(string Name, double Value)>();
    if (data is not null) {
      foreach (InstanceData instance in data.Values) {
        current[instance.InstanceName] = instance.Sample;
        if (_previousEngines.TryGetValue(instance.InstanceName, out var before)) {
          samples.Add((instance.InstanceName, CounterSample.Calculate(before, instance.Sample)));
        }
      }
    }

    var primed = _previousEngines.Count > 0;
    _previousEngines = current;
    return primed ? GpuMetricsParser.Aggregate3DUsagePercent(samples, luidToken) : null;
  }

  private static ulong? ReadDedicatedUsage(string luidToken) {
    var data = new PerformanceCounterCategory("GPU Adapter Memory").ReadCategory()["Dedicated Usage"];
    if (data is null) {
      return null;
    }

    var samples = new List<(string Name, double Value)>(data.Count);
    foreach (InstanceData instance in data.Values) {
      samples.Add((instance.InstanceName, instance.RawValue));
    }

    return GpuMetricsParser.AggregateDedicatedMemoryUsedBytes(samples, luidToken);
  }

  /// <summary>The hardware adapter with the most dedicated memory, or null when DXGI lists none.</summary>
  private Adapter? ReadMainAdapter() {
    IDxgiFactory1? factory = null;
    try {
      var factoryId = typeof(IDxgiFactory1).GUID;
      if (CreateDXGIFactory1(in factoryId, out factory) < 0 || factory is null) {
        return null;
      }

      Adapter? best = null;
      for (uint index = 0; ; index++) {
        var result = factory.EnumAdapters1(index, out var adapter);
        if (result == DxgiErrorNotFound || result < 0 || adapter is null) {
          break;
        }

        try {
          if (adapter.GetDesc1(out var description) < 0 || (description.Flags & DxgiAdapterFlagSoftware) != 0) {
            continue;
          }

          var memory = (ulong)description.DedicatedVideoMemory;
          if (best is null || memory > best.DedicatedMemoryBytes) {
            best = new Adapter(
              description.Description.TrimEnd('\0').Trim(),
              GpuMetricsParser.FormatLuidToken(description.AdapterLuidHighPart, description.AdapterLuidLowPart),
              memory);
          }
        } finally {
          Marshal.ReleaseComObject(adapter);
        }
      }

      return best;
    } catch (Exception error) when (error is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException) {
      _logger.Debug("DXGI adapter enumeration failed: " + error.Message);
      return null;
    } finally {
      if (factory is not null) {
        Marshal.ReleaseComObject(factory);
      }
    }
  }

  [DllImport("dxgi.dll")]
  private static extern int CreateDXGIFactory1(in Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDxgiFactory1? factory);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct DxgiAdapterDesc1 {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Description;
    public uint VendorId;
    public uint DeviceId;
    public uint SubSysId;
    public uint Revision;
    public nuint DedicatedVideoMemory;
    public nuint DedicatedSystemMemory;
    public nuint SharedSystemMemory;
    public uint AdapterLuidLowPart;
    public int AdapterLuidHighPart;
    public uint Flags;
  }

  /// <summary>
  /// IDXGIFactory1. The vtable lists the inherited IDXGIObject and IDXGIFactory slots first; only
  /// EnumAdapters1 is called, the others only hold their places.
  /// </summary>
  [ComImport]
  [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IDxgiFactory1 {
    void SetPrivateData();
    void SetPrivateDataInterface();
    void GetPrivateData();
    void GetParent();
    void EnumAdapters();
    void MakeWindowAssociation();
    void GetWindowAssociation();
    void CreateSwapChain();
    void CreateSoftwareAdapter();
    [PreserveSig]
    int EnumAdapters1(uint index, out IDxgiAdapter1? adapter);
    [PreserveSig]
    [return: MarshalAs(UnmanagedType.Bool)]
    bool IsCurrent();
  }

  /// <summary>IDXGIAdapter1, with the IDXGIObject and IDXGIAdapter slots ahead of GetDesc1.</summary>
  [ComImport]
  [Guid("29038f61-3839-4626-91fd-086879011a05")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IDxgiAdapter1 {
    void SetPrivateData();
    void SetPrivateDataInterface();
    void GetPrivateData();
    void GetParent();
    void EnumOutputs();
    void GetDesc();
    void CheckInterfaceSupport();
    [PreserveSig]
    int GetDesc1(out DxgiAdapterDesc1 description);
  }
}
