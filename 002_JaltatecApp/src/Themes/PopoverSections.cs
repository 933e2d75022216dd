/*
 * Walks the visual tree under a root depth-first and sets the top border of each visible Border
 * tagged JaltatecPopoverSection. The first visible section among its siblings gets none, and each
 * later one gets a one-pixel hairline.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jaltatec_App.Themes;

/// <summary>
/// A hairline separates neighbouring visible <c>JaltatecPopoverSection</c> borders; the first visible section
/// gets no top border.
/// </summary>
internal static class PopoverSections
{
    static readonly Thickness Hairline = new(0, 1, 0, 0);

    public static void Apply( DependencyObject root ) => Visit( root );

    static void Visit( DependencyObject node )
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount( node );
        // The flag is local to each call, so sections are compared only with siblings under the
        // same parent, and collapsed sections do not count.
        var visible = false;

        for ( var i = 0; i < count; i++ )
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild( node, i );

            if ( child is Border { Tag: string tag } section && tag == "JaltatecPopoverSection" && section.Visibility == Visibility.Visible )
            {
                var want = visible ? Hairline : default;

                // The border is written only when it differs, which skips redundant property sets
                // when Apply runs again.
                if ( section.BorderThickness != want )
                    section.BorderThickness = want;

                visible = true;
            }

            // Recursion covers every child, including sections, so nested sections get their own
            // sibling count.
            Visit( child );
        }
    }
}
