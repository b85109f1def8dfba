/*
 * Base class for hand-drawn dashboard tiles. It routes every font size through a minimum and
 * records the smallest size drawn. It also resolves theme colors and redraws when the theme
 * changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Diagnostics;

namespace Views;

/// <summary>Lớp nền cho các ô vẽ tay: cỡ chữ tối thiểu, màu theo theme, vẽ lại khi đổi theme.</summary>
internal abstract class GaugeControlBase : Control, IDashboardSlot
{
    public double ChuMin { get; set; } = 10.2;

    /// <summary>
    /// Derived Render methods reset this to double.MaxValue before drawing, and FitFontSize lowers
    /// it, so after a render it holds the smallest size used.
    /// </summary>
    public double SmallestFontUsed { get; protected set; }

    protected GaugeControlBase()
    {
        ActualThemeVariantChanged += OnThemeChanged;
    }

    protected double FitFontSize(double size)
    {
        // Sizes below ChuMin are raised to it; with the default, 8 becomes 10.2.
        double fitted = Math.Max(ChuMin, size);
        if (fitted < SmallestFontUsed) SmallestFontUsed = fitted;
        return fitted;
    }

    protected Color ThemeColor(string key) => RenderHelpers.FindColorResource(this, key);

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded axis falls back to 160 wide or 64 high; a bounded one takes all the space
        // offered.
        return new Size(double.IsInfinity(availableSize.Width) ? 160 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 64 : availableSize.Height);
    }

    private void OnThemeChanged(object? sender, EventArgs e) => InvalidateVisual();
}
