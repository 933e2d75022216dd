/*
 * Combines a list of volumes into one total volume, or picks the single volume a usage bar should
 * show. Sum adds sizes with saturating arithmetic. ResolveBarVolume chooses a volume from a source
 * setting, and FindByLetter matches drive letters case-insensitively.
 */
using System;
using System.Collections.Generic;
using Jaltatec.Core.Localization;

namespace Jaltatec.Core.Models;

/// <summary>Sums volumes and picks the volume a usage bar shows.</summary>
public static class DiskAggregation
{
    public static DiskVolume? Sum(IReadOnlyList<DiskVolume> drives)
    {
        if (drives.Count == 0)
        {
            return null;
        }

        ulong totalBytes = 0;
        ulong freeBytes = 0;
        for (var index = 0; index < drives.Count; index++)
        {
            var drive = drives[index];
            // Free space is capped at the volume's own size, so no drive adds more free bytes than
            // it has total bytes.
            var clampedFree = Math.Min(drive.TotalBytes, drive.FreeBytes);
            totalBytes = SaturatingAdd(totalBytes, drive.TotalBytes);
            freeBytes = SaturatingAdd(freeBytes, clampedFree);
        }

        return new DiskVolume(string.Empty, Strings.Get("disk.total"), string.Empty, totalBytes, freeBytes);
    }

    public static DiskVolume? ResolveBarVolume(
        IReadOnlyList<DiskVolume> drives,
        string? systemDriveLetter,
        string? source,
        string? driveLetter)
    {
        if (drives.Count == 0)
        {
            return null;
        }

        // Source matching ignores case, and any other value, including null, falls through to the
        // system drive alone.
        if (string.Equals(source, "all", StringComparison.OrdinalIgnoreCase))
        {
            return Sum(drives);
        }

        if (string.Equals(source, "specific", StringComparison.OrdinalIgnoreCase))
        {
            var chosen = FindByLetter(drives, driveLetter);
            if (chosen is not null)
            {
                return chosen;
            }

            // An unmatched or blank letter falls back to the system drive and then the first
            // volume, so this branch never returns null for a non-empty list.
            return FindByLetter(drives, systemDriveLetter) ?? drives[0];
        }

        return FindByLetter(drives, systemDriveLetter);
    }

    private static DiskVolume? FindByLetter(IReadOnlyList<DiskVolume> drives, string? letter)
    {
        if (string.IsNullOrWhiteSpace(letter))
        {
            return null;
        }

        for (var index = 0; index < drives.Count; index++)
        {
            var drive = drives[index];
            if (string.Equals(drive.Letter, letter, StringComparison.OrdinalIgnoreCase))
            {
                return drive;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: ulong.MaxValue - 5 plus 10 yields ulong.MaxValue instead of wrapping to 4.
    /// </summary>
    private static ulong SaturatingAdd(ulong left, ulong right) =>
        left > ulong.MaxValue - right ? ulong.MaxValue : left + right;
}
