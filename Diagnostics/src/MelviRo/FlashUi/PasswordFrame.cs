/*
 * Wraps a TextBox as a password field with a painted lock glyph on the left, the box in the middle
 * and a reveal toggle button on the right. The toggle switches PasswordChar between a bullet and
 * '\0' while keeping the selection. Masking is restored whenever the frame loses focus, becomes
 * hidden or the box is disabled. The toggle is enabled only while the box is enabled and not
 * empty. Layout and painting scale every size by Scale and read colours from Colors() each time,
 * so a palette change shows on the next layout or paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Resources;
namespace MelviRo.FlashUi;

public sealed class PasswordFrame : InputFrame
{
    /// <summary>
    /// True on runtime major version 5 or later, where the four-argument Measure removes NoPadding
    /// before measuring.
    /// </summary>
    static readonly bool NetMoi = Environment.Version.Major >= 5;
    readonly TextBox box;
    readonly Button reveal;
    
    static Size Measure(string text, Font font)
    {
        return TextRenderer.MeasureText(text, font);
    }
    
    static Size Measure(string text, Font font, Size proposedSize, TextFormatFlags flags)
    {
        if (NetMoi)
        {
            flags &= ~TextFormatFlags.NoPadding;
        }
        
        return TextRenderer.MeasureText(text, font, proposedSize, flags);
    }
    
    public PasswordFrame(TextBox input, Func<Palette> colors) : base(input, colors)
    {
        box = input;
        box.AutoSize = false;
        Name = UiText.BGp();
        box.AccessibleName = UiText.ax();
        box.UseSystemPasswordChar = false;
        box.PasswordChar = '•';
        reveal = new Button
        {
            Name = UiText.BGQ(),
            Text = UiText.BGq(),
            AccessibleName = UiText.BGR(),
            TabStop = true,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            Margin = Padding.Empty
        };
        reveal.FlatAppearance.BorderSize = 0;
        Controls.Add(reveal);
        reveal.Paint += (c, d) =>
        {
            var e = Colors();
            using (var f = new SolidBrush(e.Input)) d.Graphics.FillRectangle(f, reveal.ClientRectangle);
            // A disabled toggle draws its text in the channel-wise average of Muted and Input; red
            // channels of 160 and 40 give 100.
            var g = reveal.Enabled ? e.Muted : Color.FromArgb((e.Muted.R + e.Input.R) / 2, (e.Muted.G + e.Input.G) / 2, (e.Muted.B + e.Input.B) / 2);
            TextRenderer.DrawText(d.Graphics, reveal.Text, reveal.Font, reveal.ClientRectangle, g, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (reveal.Focused) ControlPaint.DrawFocusRectangle(d.Graphics, Rectangle.Inflate(reveal.ClientRectangle, -3, -3), e.Accent, e.Input);
        };
        reveal.Click += (c, d) =>
        {
            // The selection is saved before the mask change and reapplied afterwards, so the caret
            // and selection are kept.
            var f = box.SelectionStart;
            var g = box.SelectionLength;
            // '\0' shows the text in plain form; a bullet masks it.
            box.PasswordChar = box.PasswordChar == '\0' ? '•' : '\0';
            reveal.Text = box.PasswordChar == '\0' ? UiText.BGr() : UiText.BGq();
            reveal.AccessibleName = box.PasswordChar == '\0' ? UiText.BGS() : UiText.BGR();
            box.Select(f, g);
            Invalidate();
        };
        box.TextChanged += (c, d) => UpdateReveal();
        box.EnabledChanged += (c, d) =>
        {
            if (!box.Enabled) ReStore();
            UpdateReveal();
        };
        UpdateReveal();
    }
    
    void UpdateReveal()
    {
        // The base constructor and the box setup run before reveal is assigned, so layouts or
        // events raised earlier would find it null.
        if (reveal == null)
        {
            return;
        }
        
        // Revealing is offered only when there is text to show and the box accepts input.
        reveal.Enabled = box.Enabled && box.TextLength > 0;
        reveal.Invalidate();
    }

    /// <summary>
    /// Puts masking back and resets the toggle's text and accessible name to their masked forms.
    /// </summary>
    void ReStore()
    {
        if (box == null || reveal == null)
        {
            return;
        }
        
        box.PasswordChar = '•';
        reveal.Text = UiText.BGq();
        reveal.AccessibleName = UiText.BGR();
        Invalidate();
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        ReStore();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) ReStore();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (box == null || reveal == null) return;
        // At Scale 1 this gives pad 10, bar 34 and inset 2, with the toggle at least 60 px wide;
        // at Scale 1.5 it gives 15, 51 and 3, with a minimum of 90 px.
        var pad = Math.Max(8, (int)(10 * Scale));
        var barWidth = (int)(34 * Scale);
        var revealWidth = Math.Max((int)(60 * Scale), Measure(UiText.BGq(), box.Font).Width + pad * 2);
        var inset = Math.Max(2, (int)Math.Ceiling(2.0 * Scale));
        // The box is one text line tall plus ceil(Scale) pixels, capped at the frame height minus
        // both insets and never under 1, then centred vertically after the lock bar.
        var height = Math.Min(Math.Max(1, Height - 2 * inset), Measure(UiText.y(), box.Font, Size.Empty, TextFormatFlags.NoPadding).Height + Math.Max(1, (int)Math.Ceiling(Scale)));
        box.Bounds = new Rectangle(barWidth, Math.Max(inset, (Height - height) / 2), Math.Max(1, Width - barWidth - revealWidth - pad), height);
        // The toggle is flush right within the inset, fills the height between the insets, and
        // never starts left of the lock bar.
        reveal.Bounds = new Rectangle(Math.Max(barWidth, Width - revealWidth - inset), inset, Math.Max(1, revealWidth), Math.Max(1, Height - 2 * inset));
        var p = Colors();
        reveal.Font = box.Font;
        reveal.ForeColor = p.Muted;
        reveal.BackColor = p.Input;
        reveal.FlatAppearance.MouseOverBackColor = reveal.FlatAppearance.MouseDownBackColor = p.Soft;
        UpdateReveal();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (box == null || reveal == null) return;
        var palette = Colors();
        var left = 12f * Scale;
        // The glyph is centred near mid-height: the shackle arc is the upper half of a 7×9 ellipse
        // and the body an 11×8 rectangle starting 5 units lower, all multiplied by Scale.
        var top = Height / 2f - 6f * Scale;
        using (var pen = new Pen(box.Enabled ? palette.Muted : palette.Border, Math.Max(1f, 1.25f * Scale)))
        {
            e.Graphics.DrawArc(pen, left + 2f * Scale, top, 7f * Scale, 9f * Scale, 180f, 180f);
            e.Graphics.DrawRectangle(pen, left, top + 5f * Scale, 11f * Scale, 8f * Scale);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A left click on the frame's own area moves focus into the box.
        if (box != null && box.Enabled && e.Button == MouseButtons.Left) box.Focus();
    }
}
