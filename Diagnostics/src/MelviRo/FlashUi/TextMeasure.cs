/*
 * Wraps TextRenderer.MeasureText. Only the overload that takes flags changes anything: it strips
 * NoPadding when NetMoi is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public static class TextMeasure
{
    /// <summary>
    /// Set once at startup, true when Environment.Version reports major version 5 or higher.
    /// </summary>
    public static readonly bool NetMoi = Environment.Version.Major >= 5;

    private static TextFormatFlags AdjustFlags(TextFormatFlags fl)
    {
        if (!NetMoi)
        {
            return fl;
        }

        return fl & ~TextFormatFlags.NoPadding;
    }

    public static Size Measure(string t, Font f)
    {
        return TextRenderer.MeasureText(t, f);
    }

    public static Size Measure(string t, Font f, Size s)
    {
        return TextRenderer.MeasureText(t, f, s);
    }

    public static Size Measure(string t, Font f, Size s, TextFormatFlags fl)
    {
        return TextRenderer.MeasureText(t, f, s, AdjustFlags(fl));
    }
}
