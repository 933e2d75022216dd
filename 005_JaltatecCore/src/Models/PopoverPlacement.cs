namespace Jaltatec.Core.Models;

public static class PopoverPlacement
{
    /// <summary>
    /// The portion of <paramref name="display"/> a bar-anchored popover may occupy: the
    /// working area, with its top edge lowered to the bar's bottom edge so the popover
    /// always opens below the bar rather than floating over it. A positive
    /// <paramref name="gapDip"/> also insets the left and right edges by that margin, so
    /// the popover's drop shadow has room to render instead of being clipped at the
    /// working-area boundary where it sits flush against the screen edge; the top and bottom
    /// edges move in by the same margin so there is an equal gap below the bar and above the
    /// screen's lower edge.
    /// </summary>
    public static PixelRect GetAvailableArea(
        DisplayInfo display,
        int barHeightDip,
        double gapDip)
    {
        var workingArea = display.WorkingArea;
        var barBottomPx = display.Bounds.Top + DpiMath.DipToPixels(barHeightDip, display.Dpi);
        // The bar's bottom is clamped into the working area, so a working area that already starts
        // below the bar keeps its own top.
        var top = Math.Min(workingArea.Bottom, Math.Max(workingArea.Top, barBottomPx));
        var gapPx = gapDip > 0 ? DpiMath.DipToPixels(gapDip, display.Dpi) : 0;
        // Capping at (span - 1) / 2 leaves the inset area at least one pixel across when the span
        // has any: width 101 with a 60 px gap gives 50 per side.
        var horizontalGap = Math.Min(gapPx, Math.Max(0, (workingArea.Width - 1) / 2));
        var verticalGap = Math.Min(gapPx, Math.Max(0, (workingArea.Bottom - top - 1) / 2));
        return new PixelRect(
            workingArea.Left + horizontalGap,
            top + verticalGap,
            workingArea.Right - horizontalGap,
            workingArea.Bottom - verticalGap);
    }

    /// <summary>
    /// Places a popover of the given DIP size inside <paramref name="availableArea"/>: its
    /// top edge starts at the available area's top, and its horizontal position prefers the
    /// right-aligned location (<c>availableArea.Left + availableArea.Width - width</c>,
    /// i.e. the right edge of the available area) when
    /// <paramref name="anchorLeftPx"/> is <c>null</c>. Non-null
    /// <paramref name="anchorLeftPx"/> only shifts the left edge within the available
    /// area's bounds so the popover stays on-screen.
    /// </summary>
    public static PixelRect Place(
        PixelRect availableArea,
        uint dpi,
        double widthDip,
        double heightDip,
        int? anchorLeftPx = null)
    {
        // Zero DPI counts as 96; at 144 DPI, 300 DIP becomes 450 px.
        var scale = dpi > 0 ? dpi / 96.0 : 1.0;
        var width = FitExtent(widthDip, scale, availableArea.Width);
        var height = FitExtent(heightDip, scale, availableArea.Height);
        // Width never exceeds the area's, so maxLeft never falls below Left, as Math.Clamp
        // requires.
        var maxLeft = availableArea.Left + availableArea.Width - width;
        var left = Math.Clamp(anchorLeftPx ?? maxLeft, availableArea.Left, maxLeft);
        return new PixelRect(left, availableArea.Top, left + width, availableArea.Top + height);
    }

    private static int FitExtent(double dip, double scale, int availablePixels)
    {
        // Rounds up, at least 1 px, never past the area: 100.2 DIP at scale 1.25 gives 126 px.
        return (int)Math.Min(availablePixels, Math.Max(1, Math.Ceiling(dip * scale)));
    }
}
