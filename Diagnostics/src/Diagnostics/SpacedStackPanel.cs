/*
 * Stacks visible children with at least Spacing between them. Given extra height, it widens the
 * gaps so the last visible child reaches the bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace Diagnostics;

internal sealed class SpacedStackPanel : Panel
{
    public double Spacing { get; set; } = 16;
    protected override Size MeasureOverride(Size s)
    {
        double w = 0, h = 0;
        int vis = 0;
        foreach (Control c in Children)
        {
            // Every child is measured, hidden ones too, but only visible children count toward
            // size and spacing.
            c.Measure(new Size(s.Width, double.PositiveInfinity));
            if (c.IsVisible)
            {
                w = Math.Max(w, c.DesiredSize.Width);
                h += c.DesiredSize.Height;
                vis++;
            }
        }
        if (vis > 1)
            h += Spacing * (vis - 1);
        return new Size(double.IsInfinity(s.Width) ? w : s.Width, h);
    }
    protected override Size ArrangeOverride(Size s) {
        double n = 0; int kDem = 0;
        foreach (Control c in Children) {
            if (c.IsVisible) { n += c.DesiredSize.Height; kDem++; }
        }
        // With height 300 and three visible children 50 high, g = max(16, 150 / 2) = 75, placing
        // them at 0, 125 and 250.
        double g = kDem > 1 ? Math.Max(Spacing, (s.Height - n) / (kDem- 1)) : 0;
        double y = 0;
        foreach (Control c in Children) {
            // Hidden children still get a zero-height arrange at the current y.
            if (!c.IsVisible) { c.Arrange(new Rect(0, y, s.Width, 0)); continue; }
            c.Arrange(new Rect(0,Math.Round(y), s.Width, c.DesiredSize.Height));
            y += c.DesiredSize.Height + g;
        }
        return s;
    }
}
