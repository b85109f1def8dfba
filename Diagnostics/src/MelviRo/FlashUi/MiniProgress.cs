/*
 * Draws a compact horizontal progress bar with a right-aligned percentage label, reading its value
 * through a delegate. RefreshIfChanged polls the delegate and invalidates only on a change.
 * Painting reads the value again and clamps it to 0–100.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public sealed class MiniProgress : Control
{
    private readonly Workspace ui;
    private readonly Func<int> value;
    /// <summary>
    /// Starts at -1 so the first poll invalidates, unless the delegate itself returns -1.
    /// </summary>
    private int last = -1;

    public MiniProgress(Workspace workspace, Func<int> progress)
    {
        ui = workspace;
        value = progress;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Margin = Padding.Empty;
        Dock = DockStyle.Fill;
    }

    public void RefreshIfChanged()
    {
        int current = value();
        if (current != last)
        {
            last = current;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Palette colors = ui.Colors();
        float scale = ui.Scale;
        Graphics graphics = e.Graphics;
        graphics.Clear(colors.Card);
        int percent = Math.Max(0, Math.Min(100, value()));
        int labelWidth = (int)(46 * scale);
        int barHeight = Math.Max(3, (int)(5 * scale));
        // The bar leaves 46 scaled pixels for the label plus 6 for spacing. At Width 200 and scale
        // 1, the bar is 148 pixels and 50% fills 74.
        int barWidth = Math.Max(1, Width - labelWidth - (int)(6 * scale));
        int y = (Height - barHeight) / 2;
        using (SolidBrush brush = new SolidBrush(colors.Disabled))
        {
            graphics.FillRectangle(brush, 0, y, barWidth, barHeight);
        }

        using (SolidBrush brush2 = new SolidBrush(colors.Accent))
        {
            graphics.FillRectangle(brush2, 0, y, barWidth * percent / 100, barHeight);
        }

        TextRenderer.DrawText(graphics, percent + Resources.UiText.PercentSuffix(), ui.Font(12f, true), new Rectangle(barWidth, 0, Width - barWidth, Height), colors.Text, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }
}
