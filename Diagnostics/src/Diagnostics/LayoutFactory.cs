/*
 * Holds shared layout sizes and builds themed text blocks and bordered containers for the panels.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using Resources;

namespace Diagnostics;

internal static class LayoutFactory
{
    public const double VerticalPadding = 14;
    public const double RONG_TOI_DA = 1412;
    public const double Gap = 16;
    public const double TREN = 16;
    public const double CO_THAN = 13;
    public const double SecondaryFontSize = 12;
    public const double CO_NHAN = 12;
    public const double CO_NUT_CHINH = 15;
    public const string NHAN_BAN = "Edition: Flash"; 

    /// <summary>
    /// Removes VerticalPadding from both sides, caps the result at RONG_TOI_DA and never returns
    /// less than 1. An available width of 800 gives 772.
    /// </summary>
    public static double ClampWidth(double availableWidth) => Math.Floor( Math.Max(1,Math.Min(RONG_TOI_DA,availableWidth-VerticalPadding*2)));

    public static TextBlock CreateLabel (string text, string foregroundKey="Rg.MoChu") {
        // Null text falls back to UiText.Empty2(), and upper-casing uses the invariant culture, so
        // the result does not depend on the current locale.
        var label = new TextBlock { Text = ( (text??UiText.Empty2()).ToUpperInvariant() ), FontSize = SecondaryFontSize, FontWeight = FontWeight.Bold, 
            LetterSpacing = .4, TextWrapping = TextWrapping.Wrap};
        // Binding to the resource observable, rather than reading the brush once, lets the colour
        // follow theme changes; foregroundKey names the resource key.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable(foregroundKey));
        return label;
    }

    public static TextBlock CreateCaption (string text) {
        var caption = new TextBlock { Text = (text??UiText.Empty2()), FontSize = SecondaryFontSize, TextWrapping = TextWrapping.Wrap};
        // The foreground follows the resource whose key UiText.BDa() returns, so theme changes
        // restyle the caption.
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable(UiText.BDa()));
        return caption;
    }

    public static Border WrapInBorder(Control content ) {
        // Padding is Gap (16) left and right and VerticalPadding (14) top and bottom. The style
        // class comes from UiText.BDo().
        var b = new Border { Child = content, Padding = new Avalonia.Thickness(Gap,VerticalPadding) };
        b.Classes.Add(UiText.BDo());
        b.Padding = new Avalonia.Thickness(Gap,VerticalPadding);
        return b;
    }
}
