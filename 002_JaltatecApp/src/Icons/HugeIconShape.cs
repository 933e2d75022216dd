/*
 * Declares four shape kinds for the widget-icon catalog; members take implicit values zero through
 * three in declaration order, so reordering them changes their numbers.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Jaltatec_App.Icons
{
    /// <summary>Shapes used by the widget-icon catalog.</summary>
    internal enum HugeIconShape
    {
        Path,
        Circle,
        Ellipse,
        Rect,
    }
}
