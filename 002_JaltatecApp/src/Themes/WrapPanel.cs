/*
 * Lays children out in wrapping lines. MeasureOverride measures each child and adds up line
 * heights. ArrangeOverride repeats the same wrapping walk over the measured DesiredSize values to
 * place each child. Both loops must apply the same wrap rule, or children would land where the
 * measured size did not account for them.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Themes;

/// <summary>
/// Left-to-right flow that wraps children into new lines. Children keep their own desired size; the panel
/// takes the width it is given and reports the total height it needs.
/// </summary>
public sealed class WrapPanel : Panel
{
    public double HorizontalSpacing { get; set; } = 6;
    public double VerticalSpacing { get; set; } = 6;

    protected override Size MeasureOverride( Size availableSize )
    {
        // An unbounded width becomes MaxValue, so nothing wraps and all children sit on one line.
        var limit = double.IsInfinity( availableSize.Width ) ? double.MaxValue : availableSize.Width;
        double x = 0, y = 0, lineHeight = 0, width = 0;

        foreach ( UIElement child in Children )
        {
            // Each child is measured against the full line width, so a child wider than the panel
            // keeps its desired width.
            child.Measure( new Size( limit, availableSize.Height ) );
            var d = child.DesiredSize;

            // A line breaks only when it already holds something. Example: limit 100, spacing 6
            // and widths 40, 40, 40 put the second child at 46–86; the third would need 132, so it
            // starts a new line.
            if ( x > 0 && x + HorizontalSpacing + d.Width > limit )
            {
                width = Math.Max( width, x );
                y += lineHeight + VerticalSpacing;
                x = 0;
                lineHeight = 0;
            }

            if ( x > 0 )
                x += HorizontalSpacing;

            x += d.Width;
            lineHeight = Math.Max( lineHeight, d.Height );
        }

        width = Math.Max( width, x );
        // The height is the finished lines plus the last line's height; with no children the size
        // is 0×0.
        return new Size( width, y + lineHeight );
    }

    protected override Size ArrangeOverride( Size finalSize )
    {
        var limit = finalSize.Width;
        double x = 0, y = 0, lineHeight = 0;

        foreach ( UIElement child in Children )
        {
            var d = child.DesiredSize;

            if ( x > 0 && x + HorizontalSpacing + d.Width > limit )
            {
                y += lineHeight + VerticalSpacing;
                x = 0;
                lineHeight = 0;
            }

            if ( x > 0 )
                x += HorizontalSpacing;

            // Each child gets its desired size at its slot and is not stretched to the line
            // height.
            child.Arrange( new Rect( x, y, d.Width, d.Height ) );
            x += d.Width;
            lineHeight = Math.Max( lineHeight, d.Height );
        }

        // The panel claims the full width it was given, even when its lines are narrower.
        return new Size( finalSize.Width, y + lineHeight );
    }
}
