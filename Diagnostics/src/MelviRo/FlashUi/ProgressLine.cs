/*
 * Draws a caption with a right-aligned percentage on a label line and a full-width bar beneath it.
 * The value comes from a delegate read on each paint and clamped to 0–100.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public sealed class ProgressLine : Control
{
    private readonly Workspace ui;
    private readonly Func<int> value;

    public ProgressLine(Workspace workspace, Func<int> progress)
    {
        ui = workspace;
        value = progress;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette colors = ui.Colors();
        int percent = Math.Max(0, Math.Min(100, value()));
        Graphics graphics = e.Graphics;
        graphics.Clear(colors.Card);
        int labelHeight = (int)(23 * ui.Scale);
        TextRenderer.DrawText(graphics, Resources.UiText.ProgressCaption(), ui.Font(12f), new Rectangle(0, 0, Width, labelHeight), colors.Muted, TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(graphics, percent + Resources.UiText.PercentSuffix(), ui.Font(12f, true), new Rectangle(0, 0, Width, labelHeight), colors.Text, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        // The bar starts 27 scaled pixels down and is at least 3 pixels tall. The fill uses
        // integer math: 250 pixels at 33% fills 82.
        int barTop = (int)(27 * ui.Scale);
        using (SolidBrush brush = new SolidBrush(colors.Disabled))
        {
            graphics.FillRectangle(brush, 0, barTop, Width, Math.Max(3, (int)(6 * ui.Scale)));
        }

        using (SolidBrush brush2 = new SolidBrush(colors.Accent))
        {
            graphics.FillRectangle(brush2, 0, barTop, Width * percent / 100, Math.Max(3, (int)(6 * ui.Scale)));
        }
    }
}
