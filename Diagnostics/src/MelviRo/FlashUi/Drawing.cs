using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MelviRo.FlashUi;

public static class Drawing
{
    /// <summary>
    /// A rounded rectangle path. The radius is capped at half the shorter side, and a radius of
    /// zero or less gives plain corners. The caller disposes the path.
    /// </summary>
    public static GraphicsPath Round(RectangleF r, float radius)
    {
        GraphicsPath path = new GraphicsPath();
        float d = Math.Min(2 * radius, Math.Min(r.Width, r.Height));
        if (d <= 0)
        {
            path.AddRectangle(r);
            return path;
        }

        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }
}
