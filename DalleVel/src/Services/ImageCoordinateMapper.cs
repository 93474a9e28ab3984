/*
 * Maps between image pixel coordinates and a display box in which the image is scaled uniformly to
 * fit and then centered, leaving margins on two sides. TryMetrics works out the shared scale and
 * centering offsets from the four size properties on every call, so callers only need to set those
 * properties before converting. Pointer positions are converted to pixels, and pixel rectangles
 * are converted to display rectangles.
 */
using DalleVel.Core.Models;
using Windows.Foundation;

namespace DalleVel.Services;

internal sealed class ImageCoordinateMapper
{
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public double BoxWidth { get; set; }
    public double BoxHeight { get; set; }

    public bool TryPointerToPixel(Point point, out int x, out int y)
    {
        x = 0;
        y = 0;
        if (!TryMetrics(out var scale, out var offsetX, out var offsetY, out var displayWidth, out var displayHeight))
        {
            return false;
        }

        // Points that fall in the margins are rejected, but points exactly on the right or bottom
        // edge are accepted.
        if (point.X < offsetX || point.Y < offsetY || point.X > offsetX + displayWidth || point.Y > offsetY + displayHeight)
        {
            return false;
        }

        // Clamping pulls an edge point back inside the image: at width 100, offsetX + displayWidth
        // maps to 100, which clamps to 99.
        x = (int)Math.Clamp((point.X - offsetX) / scale, 0, PixelWidth - 1);
        y = (int)Math.Clamp((point.Y - offsetY) / scale, 0, PixelHeight - 1);
        return true;
    }

    public Rect ToDisplay(PixelRect rect)
    {
        if (!TryMetrics(out var scale, out var offsetX, out var offsetY, out _, out _))
        {
            return new Rect();
        }

        return new Rect(
            offsetX + rect.X * scale,
            offsetY + rect.Y * scale,
            Math.Max(1, rect.W * scale),
            Math.Max(1, rect.H * scale));
    }

    private bool TryMetrics(
        out double scale,
        out double offsetX,
        out double offsetY,
        out double displayWidth,
        out double displayHeight)
    {
        scale = 0;
        offsetX = 0;
        offsetY = 0;
        displayWidth = 0;
        displayHeight = 0;
        if (PixelWidth <= 0 || PixelHeight <= 0 || BoxWidth <= 0 || BoxHeight <= 0)
        {
            return false;
        }

        // Example: a 200x100 image in a 400x400 box gives scale min(2, 4) = 2, a 400x200 display
        // area and offsets 0 and 100.
        scale = Math.Min(BoxWidth / PixelWidth, BoxHeight / PixelHeight);
        displayWidth = PixelWidth * scale;
        displayHeight = PixelHeight * scale;
        offsetX = (BoxWidth - displayWidth) / 2;
        offsetY = (BoxHeight - displayHeight) / 2;
        return true;
    }
}
