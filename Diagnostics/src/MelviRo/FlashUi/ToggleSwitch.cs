using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// A check box drawn as a sliding switch: a pill that fills with the accent colour when on, its
/// knob at the right, and the text beside it. Colours come from the control's own BackColor and
/// ForeColor, so a theme pass that sets those also restyles the switch.
/// </summary>
public sealed class ToggleSwitch : CheckBox
{
    public Color OnColor = Color.FromArgb(53, 192, 160);

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        AutoSize = false;
        Cursor = Cursors.Hand;
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor.A == 255 ? BackColor : Parent != null ? Parent.BackColor : SystemColors.Control);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track is 1.8 font heights wide and 0.9 tall; the knob is inset by 2 px.
        int h = Math.Max(10, (int)(Font.Height * 0.9f)), w = (int)(h * 2f);
        RectangleF track = new RectangleF(1.5f, (Height - h) / 2f, w, h);
        Color off = Palette.Mix(BackColor, ForeColor, 0.35);
        Color fill = !Enabled ? Palette.Mix(BackColor, ForeColor, 0.15) : Checked ? OnColor : off;
        using (GraphicsPath path = Drawing.Round(track, h / 2f))
        using (SolidBrush brush = new SolidBrush(fill))
            g.FillPath(brush, path);
        float knob = h - 4;
        float x = Checked ? track.Right - knob - 2 : track.X + 2;
        using (SolidBrush brush = new SolidBrush(Enabled ? Color.White : Palette.Mix(BackColor, ForeColor, 0.4)))
            g.FillEllipse(brush, x, track.Y + 2, knob, knob);
        int textLeft = w + 10;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(textLeft, 0, Math.Max(1, Width - textLeft), Height),
            Enabled ? ForeColor : Palette.Mix(BackColor, ForeColor, 0.5), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -1, -1));
    }
}
