using System;
using Jaltatec.Core.Localization;

namespace Jaltatec.Core.Models;

/// <summary>One mounted volume, with pure capacity arithmetic — <see cref="UsedBytes"/> clamps so
/// free > total can never read as negative, and <see cref="UsedPercent"/> guards against a
/// zero-size volume.</summary>
public sealed record DiskVolume(
    string Letter,
    string Label,
    string Format,
    ulong TotalBytes,
    ulong FreeBytes)
{
    public ulong UsedBytes => TotalBytes - Math.Min(TotalBytes, FreeBytes);

    /// <summary>
    /// Math.Round rounds halves to even. With 1000 total and 995 free, 0.5 is shown as 0.
    /// </summary>
    public int UsedPercent => TotalBytes == 0
        ? 0
        : (int)Math.Round(UsedBytes * 100.0 / TotalBytes);
}
