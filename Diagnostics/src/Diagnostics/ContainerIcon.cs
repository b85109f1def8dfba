/*
 * Draws a rounded rectangle body with an arched loop rising from its top edge, using strokes only.
 * All coordinates are fractions of the control's bounds. The stroke uses FillBrush, or gray when
 * it is unset.
 */
using System;
using Avalonia;
using Avalonia.Media;
namespace Diagnostics;

/// <summary>
/// Biểu tượng nhỏ vẽ theo kích thước ô.
/// </summary>
internal sealed class ContainerIcon : Avalonia.Controls.Control
{
    public Avalonia.Media.IBrush? FillBrush { get; set; }

    public ContainerIcon() { Width = 16; Height = 16; }

    public override void Render(Avalonia.Media.DrawingContext g)
    {
        double w = Bounds.Width, h = Bounds.Height;
        var b = FillBrush ?? Avalonia.Media.Brushes.Gray;
        // Stroke width is 12% of the width, but never under 1.2; at the default 16 wide it is
        // 1.92.
        var p = new Pen(b, Math.Max(1.2, w * 0.12), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        g.DrawRectangle(null, p, new Rect(w * 0.12, h * 0.44, w * 0.76, h * 0.52), w * 0.12, w * 0.12);
        double x1 = w * 0.27, x2 = w * 0.73, yArc = h * 0.35;
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(new Point(x1, h * 0.44), false);
            gc.LineTo(new Point(x1, yArc));
            // The horizontal radius is half the gap between the two legs, so the arc meets both
            // exactly. The figure stays open, so no line closes it along the bottom.
            gc.ArcTo(new Point(x2, yArc), new Size((x2 - x1) / 2, h * 0.31), 0, false, SweepDirection.Clockwise);
            gc.LineTo(new Point(x2, h * 0.44));
            gc.EndFigure(false);
        }
        g.DrawGeometry(null, p, geo);
    }
}
