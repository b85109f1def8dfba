using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// A rounded block on the card colour with an optional heading and a muted hint under it. The
/// Workspace sets the padding so children start below the heading.
/// </summary>
public sealed class Card : Panel
{
    public string Heading;
    public string Hint;
    public bool Headerless;
    public Func<Palette> Colors;
    public float Scale = 1;
    public float Radius = 7;
    public Font HeadingFont;

    public Card()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Margin = Padding.Empty;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette c = Colors != null ? Colors() : Palette.Dark();
        Graphics g = e.Graphics;
        g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Drawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius * Scale))
        {
            using (SolidBrush fill = new SolidBrush(c.Card)) g.FillPath(fill, path);
            using (Pen border = new Pen(c.Border)) g.DrawPath(border, path);
        }

        if (Headerless)
        {
            return;
        }

        // The heading sits 16 px down and the hint 40 px down at scale 1, both left of the padding
        // edge, so they fit in the 61 px the header keeps.
        int left = (int)(18 * Scale), width = Math.Max(1, Width - 2 * left);
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(g, Heading ?? string.Empty, HeadingFont ?? Font, new Rectangle(left, (int)(14 * Scale), width, (int)(24 * Scale)), c.Text, flags);
        if (!string.IsNullOrEmpty(Hint))
        {
            TextRenderer.DrawText(g, Hint, Font, new Rectangle(left, (int)(38 * Scale), width, (int)(18 * Scale)), c.Muted, flags);
        }
    }
}
