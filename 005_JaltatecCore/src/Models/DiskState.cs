/*
 * Holds one disk snapshot as an immutable record and derives the values a usage bar needs from it.
 * Choosing the bar volume is handed to DiskAggregation together with the stored system drive
 * letter.
 */
using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// An immutable view of the Disk domain.
/// </summary>
public sealed record DiskState(
    MetricSeries<DiskVolume> Drives,
    string? SystemDriveLetter,
    DiskActivity? Activity,
    MetricSeries<DiskActivity> History)
{
    public const int HistoryCapacity = 20;

    public static DiskState Empty { get; } = new(
        MetricSeries<DiskVolume>.Empty,
        null,
        null,
        MetricSeries<DiskActivity>.Empty);

    public DiskVolume? SystemDrive
    {
        get
        {
            for (var index = 0; index < Drives.Count; index++)
            {
                var drive = Drives[index];
                // Returns the first case-insensitive match, and a null SystemDriveLetter matches
                // only a volume whose Letter is also null.
                if (string.Equals(drive.Letter, SystemDriveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    return drive;
                }
            }

            return null;
        }
    }

    public int? BarUsedPercent => SystemDrive?.UsedPercent;

    /// <summary>
    /// A single volume gets no total, since the total would just repeat that volume.
    /// </summary>
    public DiskVolume? TotalVolume => Drives.Count > 1 ? DiskAggregation.Sum(Drives) : null;

    public DiskVolume? ResolveBarVolume(string? source, string? driveLetter) =>
        DiskAggregation.ResolveBarVolume(Drives, SystemDriveLetter, source, driveLetter);
}
