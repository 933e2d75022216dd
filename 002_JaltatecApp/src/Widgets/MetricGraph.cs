using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;


namespace Jaltatec_App.Widgets;


/// <summary>
/// Draws a history as a polyline across a canvas: the last <c>capacity</c> samples span the
/// canvas width, the newest at the right edge, scaled so <c>maximum</c> touches the top.
/// </summary>
internal static class MetricGraph
{
    public static void Update<T>(Canvas canvas, Polyline line, IReadOnlyList<T> values, int capacity, double maximum, Func<T, double> value)
    {
        // Callers redraw on SizeChanged, so the laid-out size is used once there is one.
        var width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
        var height = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
        var points = new PointCollection();
        if (values.Count > 0 && capacity > 1 && width > 0 && height > 0)
        {
            var step = width / (capacity - 1);
            var first = Math.Max(0, values.Count - capacity);
            // A history shorter than the capacity starts part-way in, so the newest sample is
            // always at the right edge.
            var start = capacity - (values.Count - first);
            for (var i = first; i < values.Count; i++)
            {
                var ratio = maximum > 0 ? Math.Clamp(value(values[i]) / maximum, 0, 1) : 0;
                points.Add(new Point((start + i - first) * step, height - ratio * height));
            }
        }

        line.Points = points;
    }
}
