using System;
using Jaltatec.Core.Interfaces;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace Jaltatec_App;

/// <summary>
/// Shared Measure → DesiredSize → validated height for the popover surfaces.
/// </summary>
internal static class PopoverLayout
{
    /// <summary>
    /// Asks <c>panel</c> how tall it wants to be for <c>available</c> DIP and returns that height
    /// when it's usable, else <c>fallbackHeight</c> — logging a warning for an invalid height and
    /// an error when measuring throws.
    /// </summary>
    public static double MeasureHeight(
        FrameworkElement panel, Size available, double fallbackHeight,
        ILogger logger, string name)
    {
        try
        {
            // DesiredSize is only updated by Measure, so this must run first.
            panel.Measure(available);
            double h = panel.DesiredSize.Height;
            // Rejects NaN, infinity, zero and negative heights, so callers never receive them.
            if (double.IsFinite(h) && h > 0)
                return h;
            logger.Warning($"{name} returned an invalid layout height ({h} DIP); using {fallbackHeight} DIP.");
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed; the caller still gets fallbackHeight.
            logger.Error($"Could not measure {name} at {available.Width} × {available.Height} DIP; using {fallbackHeight} DIP.", ex, null);
        }
        return fallbackHeight;
    }
}
