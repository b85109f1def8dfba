/*
 * Centers its children horizontally in a width capped by LayoutFactory.ClampWidth, shifting them
 * down by TREN and reserving VerticalPadding below. Measure and arrange both go through CapWidth,
 * so children are placed at the same width they were measured at.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace Diagnostics;

internal sealed class CenteredCappedPanel : Panel
{
   
    public CenteredCappedPanel(Control child) {
        Children.Add(child);
    }
    /// <summary>
    /// An unbounded width becomes 1412 + 28 = 1440, which ClampWidth trims back to exactly
    /// RONG_TOI_DA, 1412.
    /// </summary>
    double CapWidth(double w) => LayoutFactory.ClampWidth(double.IsInfinity(w) ? LayoutFactory.RONG_TOI_DA + LayoutFactory.VerticalPadding * 2 :  w);
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize) {
        double w = CapWidth(availableSize.Width), h = 0;
        foreach (Control child in Children) {
            child.Measure(new Avalonia.Size(w, double.PositiveInfinity));
            h = Math.Max(h, child.DesiredSize.Height);
        }
        // With infinite width it reports the capped width plus both paddings.
        return new(double.IsInfinity(availableSize.Width) ? w + LayoutFactory.VerticalPadding * 2 : availableSize.Width, 
            h + LayoutFactory.TREN + LayoutFactory.VerticalPadding);
    }
    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize) {
        // For a panel 2000 wide, w is 1412 and x is floor(588 / 2) = 294.
        double w = CapWidth(finalSize.Width), x = Math.Floor((finalSize.Width - w ) / 2);
        foreach (Control child in Children)
            child.Arrange(new Rect(x, LayoutFactory.TREN, w , child.DesiredSize.Height));
        return finalSize;
    }
}
