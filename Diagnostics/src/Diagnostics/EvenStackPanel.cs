/*
 * Stacks children top to bottom at full width and shares any height beyond their combined desired
 * height among them in whole-pixel slices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;


namespace Diagnostics;

internal sealed class EvenStackPanel : Panel
{
    protected override Size MeasureOverride(Size s) {
        double w = 0, h = 0;
        foreach (Control c in Children) {
            c.Measure(new Size(s.Width, double.PositiveInfinity));
            w = Math.Max(w, c.DesiredSize.Width);
            h += c.DesiredSize.Height;
        }
        return new Size(double.IsInfinity(s.Width) ? w : s.Width, h);
    }
    protected override Size ArrangeOverride(Size s) {
        double n = 0;
        foreach (Control c in Children)
            n += c.DesiredSize.Height;
        double g = Math.Max(0, s.Height - n);
        int p = Children.Count;
        double y = 0;
        for (int i = 0; i < p; i++) {
            Control c = Children[i];
            // Differences of floored running shares add up to exactly floor(g). For g = 10 over
            // three children, the extras are 3, 3 and 4. With no children the loop never runs, so
            // nothing divides by zero.
            double h = c.DesiredSize.Height + Math.Floor(g * (i + 1) / p) - Math.Floor(g * i / p);
            c.Arrange(new Rect(0, y, s.Width, h));
            y += h;
        }
        return s;
    }
}
