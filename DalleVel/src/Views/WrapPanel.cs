using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace DalleVel.Views;

/// <summary>子要素を左から右へ並べ、幅が足りなくなったら次の行へ折り返すパネル。</summary>
public sealed class WrapPanel : Panel
{
    private const double Gap = 12;

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in Children)
        {
            // The width is bounded and the height is unbounded, so text children wrap to the panel
            // width.
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }
        // The desired width is the widest row, not the available width.
        return Layout(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, arrange: true);
        return finalSize;
    }

    /// <summary>行を詰めて並べ、全体の大きさを返す。arrange が true なら各要素をその位置に置く。</summary>
    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0, usedWidth = 0;
        foreach (UIElement child in Children)
        {
            Size size = child.DesiredSize;
            // A child that does not fit starts a new row, unless it is already first in its row.
            if (x > 0 && x + size.Width > width)
            {
                x = 0;
                y += rowHeight + Gap;
                rowHeight = 0;
            }
            if (arrange)
            {
                child.Arrange(new Rect(x, y, size.Width, size.Height));
            }
            usedWidth = Math.Max(usedWidth, x + size.Width);
            rowHeight = Math.Max(rowHeight, size.Height);
            // Example with a width of 500, 240-wide children and a 12 gap: the second child goes
            // at 252 (ending at 492), and the third would end at 744, so it wraps.
            x += size.Width + Gap;
        }
        return new Size(usedWidth, y + rowHeight);
    }
}
