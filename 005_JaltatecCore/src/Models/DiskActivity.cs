using System;

namespace Jaltatec.Core.Models;

/// <summary>Read/write throughput and a 0-100% active share, which may be derived as the
/// complement of an idle-time percentage.</summary>
public readonly record struct DiskActivity(ulong ReadBytesPerSecond, ulong WriteBytesPerSecond, int ActivePercent = 0)
{
    /// <summary>
    /// CreateSaturating turns NaN and negatives into 0 and oversized values into ulong.MaxValue.
    /// </summary>
    public static DiskActivity FromBytesPerSecond(double read, double write) => new(
       UInt64.CreateSaturating(Math.Round(read)),
       UInt64.CreateSaturating(Math.Round(write)),
       0);

    /// <summary>
    /// A non-finite idle value reads as 0% active. An idle of 12.4 gives 88, and an idle above 100
    /// clamps to 0.
    /// </summary>
    public static int ActivePercentFromIdle(double idlePercent) =>
        double.IsFinite(idlePercent)
            ? (int)Math.Round(Math.Clamp(100 - idlePercent, 0, 100))
            : 0;
}
