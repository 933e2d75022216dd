using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// Conversions between logical DIPs and physical pixels for a given monitor
/// DPI. A DPI of 0 is treated as 96 (scale 1.0).
/// </summary>
public static class DpiMath
{
    /// <summary>
    /// Convert a length in DIPs to physical pixels. Midpoints round away from
    /// zero, and the result is never less than 1 pixel.
    /// </summary>
    public static int DipToPixels(double dip, uint dpi)
    {
        double scale = dpi == 0 ? 1.0 : dpi / 96.0;
        // At 144 DPI, 10 DIPs gives 15 pixels; a zero or negative length still yields 1.
        return Math.Max(1, (int)Math.Round(dip * scale, MidpointRounding.AwayFromZero));
    }

    public static double PixelsToDip(int pixels, uint dpi)
    {
        double scale = dpi == 0 ? 1.0 : dpi / 96.0;
        // This direction has no minimum, so 0 pixels gives 0 DIPs.
        return pixels / scale;
    }
}
