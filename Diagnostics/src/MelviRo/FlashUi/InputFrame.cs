using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// The rounded field around one input. A text box loses its own border and sits centred on one
/// text line; any other control (a combo) keeps its height and fills the width inside the frame.
/// The border takes the accent colour while the input has focus.
/// </summary>
public class InputFrame : Panel
{
    private readonly Control input;
    protected readonly Func<Palette> Colors;
    public float Scale = 1;
    public float Radius = 4;

    public InputFrame(Control input, Func<Palette> colors)
    {
        this.input = input;
        Colors = colors;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Margin = Padding.Empty;
        if (input is TextBox box)
        {
            box.BorderStyle = BorderStyle.None;
        }

        input.Dock = DockStyle.None;
        input.Margin = Padding.Empty;
        Controls.Add(input);
        input.GotFocus += (_, _) => Invalidate();
        input.LostFocus += (_, _) => Invalidate();
        input.EnabledChanged += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // At scale 1 the input starts 10 px in, and a frame 36 px tall centres a 17 px text line.
        int pad = Math.Max(4, (int)(10 * Scale));
        int inset = Math.Max(2, (int)Math.Ceiling(2 * Scale));
        int width = Math.Max(1, Width - 2 * pad);
        if (input is TextBox)
        {
            int height = Math.Min(Math.Max(1, Height - 2 * inset), input.Font.Height + Math.Max(1, (int)Math.Ceiling(Scale)));
            input.Bounds = new Rectangle(pad, Math.Max(inset, (Height - height) / 2), width, height);
        }
        else
        {
            // A combo decides its own height from its font; it is only centred.
            input.Bounds = new Rectangle(inset + 1, Math.Max(0, (Height - input.Height) / 2), Math.Max(1, Width - 2 * inset - 2), input.Height);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette c = Colors();
        Graphics g = e.Graphics;
        // The corners outside the rounded field take the parent's colour.
        g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Drawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius * Scale))
        {
            using (SolidBrush fill = new SolidBrush(c.Input)) g.FillPath(fill, path);
            Color line = !input.Enabled ? c.Disabled : input.ContainsFocus ? c.Accent : c.Border;
            using (Pen border = new Pen(line)) g.DrawPath(border, path);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click on the frame's margin focuses the input, as a click on a plain box would.
        if (e.Button == MouseButtons.Left && input.Enabled && input.CanFocus) input.Focus();
    }
}
