/*
 * Lays out a bar whose first child sits at the left edge, third at the right edge, and second as
 * close to centered as the side zones and gaps allow. Height comes from the tallest child.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Jaltatec_App;

/// <summary>Lays out exactly three elements as left, center, and right zones.</summary>
public sealed class BarZonesPanel : Panel
{
    public double Gap { get; set; } = 8;

    protected override Size MeasureOverride(Size availableSize)
    {
        var height = 0.0;
        foreach (var child in Children)
        {
            // Infinite width lets each DesiredSize report its natural width, which arrange then
            // reads as each zone's wanted width.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(
            double.IsInfinity(availableSize.Width) ? Children.Sum(child => child.DesiredSize.Width) + Gap * 2 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? height : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // With fewer than three children nothing is arranged.
        if (Children.Count < 3)
            return finalSize;

        var width = finalSize.Width;
        var height = finalSize.Height;
        // The right zone claims width first, then the left takes what remains, and the center gets
        // the rest minus both gaps.
        var rightWidth = Math.Min(Children[2].DesiredSize.Width, width);
        var leftWidth = Math.Min(Children[0].DesiredSize.Width, Math.Max(0, width - rightWidth));
        var centerAvailable = Math.Max(0, width - leftWidth - rightWidth - Gap * 2);
        var centerWidth = Math.Min(Children[1].DesiredSize.Width, centerAvailable);
        // Example: width 300, left 150, right 60, center 100, gap 8 gives center width 74, centerX
        // 113, pushed to 158.
        var centerX = (width - centerWidth) / 2;
        centerX = Math.Max(centerX, leftWidth + Gap);
        centerX = Math.Min(centerX, width - rightWidth - Gap - centerWidth);

        Children[0].Arrange(new Rect(0, 0, leftWidth, height));
        // The lower clamp keeps x non-negative when the zones together overflow the width.
        Children[1].Arrange(new Rect(Math.Max(0, centerX), 0, centerWidth, height));
        Children[2].Arrange(new Rect(width - rightWidth, 0, rightWidth, height));
        return finalSize;
    }
}
