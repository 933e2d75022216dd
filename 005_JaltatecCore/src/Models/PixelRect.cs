/*
 * Integer screen rectangle given by its edges; an inverted rectangle reports zero width or height,
 * and comparison can allow a few pixels of slack.
 */
namespace Jaltatec.Core.Models;

public readonly record struct PixelRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Math.Max(0, Right - Left);

    public int Height => Math.Max(0, Bottom - Top);

    public bool ApproximatelyEquals(PixelRect other, int tolerance = 2)
    {
        return Math.Abs(Left - other.Left) <= tolerance &&
               Math.Abs(Top - other.Top) <= tolerance &&
               Math.Abs(Right - other.Right) <= tolerance &&
               Math.Abs(Bottom - other.Bottom) <= tolerance;
    }
}
