using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace Diagnostics;

internal sealed class CenteredCappedPanel : Panel
{
   
    public CenteredCappedPanel(Control c) {
        Children.Add(c);
    }
    /// <summary>
    /// An unbounded width is treated as the cap plus padding, so clamping yields RONG_TOI_DA.
    /// </summary>
    double CapWidth(double w) => LayoutFactory.ClampWidth(double.IsInfinity(w) ? LayoutFactory.RONG_TOI_DA + LayoutFactory.VerticalPadding * 2 :  w);
    protected override Avalonia.Size MeasureOverride(Avalonia.Size s) {
        double w = CapWidth(s.Width), h = 0;
        foreach (Control c in Children) {
            c.Measure(new Avalonia.Size(w, double.PositiveInfinity));
            h = Math.Max(h, c.DesiredSize.Height);
        }
        // Height reserves TREN above the child and VerticalPadding below it.
        return new(double.IsInfinity(s.Width) ? w + LayoutFactory.VerticalPadding * 2 : s.Width, 
            h + LayoutFactory.TREN + LayoutFactory.VerticalPadding);
    }
    protected override Avalonia.Size ArrangeOverride(Avalonia.Size s) {
        // For example, a width of 1000 gives w=972 and x=14. The floor keeps the left offset on a
        // whole pixel.
        double w = CapWidth(s.Width), x = Math.Floor((s.Width - w ) / 2);
        foreach (Control c in Children)
            c.Arrange(new Rect(x, LayoutFactory.TREN, w , c.DesiredSize.Height));
        return s;
    }
}
