using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// A single display with its bounds, working area and DPI. <see cref="StableId"/> defaults to an
/// identifier derived from the handle; the DPI-derived <see cref="Scale"/> is computed here.
/// </summary>
public sealed record DisplayInfo(
    nint Handle,
    PixelRect Bounds,
    PixelRect WorkingArea,
    uint Dpi,
    bool IsPrimary)
{
    /// <summary>
    /// Handle 0x1A2B gives "monitor-1A2B". A negative handle prints as sixteen two's-complement hex
    /// digits.
    /// </summary>
    public string StableId { get; init; } = $"monitor-{Handle.ToInt64():X}";

    /// <summary>Device name of the display; empty unless set.</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>Per-monitor DPI as a plain scale factor; a DPI of 0 (unreadable) reads as 1:1.</summary>
    public double Scale => Dpi > 0 ? Dpi / 96.0 : 1.0;
}
