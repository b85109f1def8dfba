/*
 * Lays out children in a single row when their widths plus spacing fit, and otherwise in a
 * two-column grid; every cell has the same height. MeasureOverride caches each child's padded
 * width in _can and the tallest height, never less than CaoToiThieu, in _cao. FitsOneRow and
 * ArrangeOverride reuse those caches, so arranging depends on a previous measure of the same
 * children.
 */
using Avalonia;
using Avalonia.Controls;

namespace Diagnostics;

sealed class WrapPanel2 : Panel
{
    public double Spacing = 10, CaoToiThieu = 44;
    private double[] _can = [];
    private double _cao;

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = Children.Count;
        _can = new double[count];
        _cao = CaoToiThieu;
        double total = 0;
        for (int i = 0; i < count; i++)
        {
            Children[i].Measure(Size.Infinity);
            // Each width is rounded up and padded by 4 before the row-fit test.
            _can[i] = Math.Ceiling(Children[i].DesiredSize.Width) + 4;
            _cao = Math.Max(_cao, Children[i].DesiredSize.Height);
            total += _can[i];
        }
        // With unbounded width, the panel asks for exactly one row: the sum of widths plus the
        // gaps.
        double width = double.IsInfinity(availableSize.Width) ? total + Spacing * Math.Max(0, count - 1) : availableSize.Width;
        // In the two-column case, 5 children give (5+1)/2 = 3 rows.
        int rows = FitsOneRow(width) ? 1 : (count + 1) / 2;
        double height = count == 0 ? 0 : rows * _cao + (rows - 1) * Spacing;
        for (int i = 0; i < count; i++)
            Children[i].Measure(new(width, _cao));
        return new(width, height);
    }

    private bool FitsOneRow(double width)
    {
        double sum = 0;
        foreach (double item in _can)
            sum += item;
        return sum <= width - Spacing * Math.Max(0, _can.Length - 1);
    }

    /// <summary>
    /// Uses the arranged Bounds width, so it reflects the last layout pass.
    /// </summary>
    internal bool LaMotHang => FitsOneRow(Bounds.Width);

    protected override Size ArrangeOverride(Size finalSize)
    {
        int count = Children.Count;
        if (count == 0) return finalSize;
        double width = finalSize.Width;
        if (FitsOneRow(width))
        {
            double free = width - Spacing * (count - 1), sum = 0, widest = 0;
            foreach (double item in _can)
            {
                sum += item;
                widest = Math.Max(widest, item);
            }
            // Example: width 420, spacing 10, widths 80/100/60 give free = 400, and 100*3 <= 400,
            // so the first two get floor(400/3) = 133 each and the last gets 420-286 = 134. With
            // widths 200/100 at width 360, free = 350 and 400 > 350, so extra = 25; the first gets
            // 225 and the last gets 360-235 = 125.
            bool equalWidths = widest * count <= free;
            double extra = equalWidths ? 0 : (free - sum) / count, x = 0;
            for (int i = 0; i < count; i++)
            {
                double itemWidth = i == count - 1 ? width - x : (equalWidths ? Math.Floor(free / count) : Math.Floor(_can[i] + extra));
                Children[i].Arrange(new(x, 0, Math.Max(0, itemWidth), _cao));
                x += itemWidth + Spacing;
            }
        }
        else
        {
            // Even indices go to the left column of width half, odd indices take the remaining
            // width on the right, and the row index is i/2.
            double half = Math.Floor((width - Spacing) / 2);
            for (int i = 0; i < count; i++)
                Children[i].Arrange(new((i % 2) * (half + Spacing), (i / 2) * (_cao + Spacing), i % 2 == 1 ? width - half - Spacing : half, _cao));
        }
        return finalSize;
    }
}
