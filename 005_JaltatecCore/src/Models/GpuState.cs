using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// Point-in-time snapshot of GPU utilization and dedicated VRAM for one
/// adapter.
/// </summary>
public sealed record GpuState(
    bool IsAvailable,
    string? AdapterName,
    int? UsagePercent,
    ulong? DedicatedMemoryUsedBytes,
    ulong? DedicatedMemoryTotalBytes)
{
    /// <summary>
    /// State with no data available.
    /// </summary>
    public static GpuState Empty { get; } = new(
        IsAvailable: false,
        AdapterName: null,
        UsagePercent: null,
        DedicatedMemoryUsedBytes: null,
        DedicatedMemoryTotalBytes: null);

    /// <summary>
    /// Dedicated VRAM used as a 0-100 percent, or null when either value is
    /// missing or the total is zero. Clamped to 0-100 because the used value
    /// can momentarily exceed the total.
    /// </summary>
    public int? DedicatedMemoryUsedPercent
    {
        get
        {
            // A missing value returns null rather than 0, and a zero total returns null instead of
            // dividing by zero.
            if (DedicatedMemoryUsedBytes is not { } used || DedicatedMemoryTotalBytes is not { } total || total == 0)
            {
                return null;
            }

            // Computing in double avoids overflowing used * 100 in ulong. Math.Round rounds halves
            // to even, so 1 of 8 bytes (12.5) gives 12.
            double percent = Math.Clamp(used * 100.0 / total, 0, 100);
            return (int)Math.Round(percent);
        }
    }
}
