/*
 * Draws a logo scaled down from a 64-unit square to the control's height, then six letters laid
 * out left to right with extra spacing between them. BuildLetters makes one formatted text per
 * letter and returns their total width. MeasureOverride uses that width for the desired size, and
 * Render uses the same texts to place each letter. Both derive the font size from BrandHeight in
 * the same way. Letter color depends on the theme, so a theme change triggers a redraw.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using UiText = Resources.UiText;

namespace Diagnostics;

/// <summary>Logo và chữ thương hiệu; logo 64x64 được co theo chiều cao trước khi vẽ.</summary>
internal sealed class BrandWordmark : Avalonia.Controls.Control
{
    public double BrandHeight { get; set; } = 40;

    public BrandWordmark() => ActualThemeVariantChanged += (_, _) => InvalidateVisual();

    private double BuildLetters(out Avalonia.Media.FormattedText[] fts)
    {
        fts = new Avalonia.Media.FormattedText[6];
        double tong = 0;
        // Font size is set so that 0.7 of it equals 0.46 of BrandHeight; at the default height of
        // 40 this is 40*0.46/0.7 ≈ 26.3.
        double sizeFont = BrandHeight * 0.46 / 0.7;
        for (int i = 0; i < 6; i++)
        {
            fts[i] = new Avalonia.Media.FormattedText(UiText.BdD().Substring(i, 1), CultureInfo.InvariantCulture, Avalonia.Media.FlowDirection.LeftToRight, new Avalonia.Media.Typeface(new Avalonia.Media.FontFamily(UiText.Bdd()), Avalonia.Media.FontStyle.Normal, Avalonia.Media.FontWeight.Black, Avalonia.Media.FontStretch.Normal), sizeFont, RenderHelpers.IsLightTheme(this) ? RenderHelpers.FindBrushResource(this, UiText.BDA()) : Avalonia.Media.Brushes.White);
            // Spacing is added after every letter except the sixth, so the total covers only the
            // gaps between letters.
            tong += fts[i].WidthIncludingTrailingWhitespace + (i < 5 ? sizeFont * 0.16 : 0); // khoảng cách chữ 0.16em
        }
        return tong;
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size s)
    {
        double w = BuildLetters(out _);
        // The width reserves BrandHeight*1.36 for the logo area, then the letters, then 2 of
        // slack; at height 40 that is 54.4 + letters + 2.
        return new Avalonia.Size(BrandHeight * 1.36 + w + 2, BrandHeight);
    }

    public override void Render(Avalonia.Media.DrawingContext g)
    {
        // The logo is drawn in 64-unit coordinates, so scaling by BrandHeight/64 fits its 60-unit
        // square into the height; at 40 the factor is 0.625.
        double fac = BrandHeight / 64;
        using (g.PushTransform(Avalonia.Matrix.CreateScale(fac, fac)))
            AppSetup.DrawLogo(g, new Avalonia.Rect(2, 2, 60, 60));
        Avalonia.Media.FormattedText[] fts;
        BuildLetters(out fts);
        double sizeFont = BrandHeight * 0.46 / 0.7;
        double x = BrandHeight * 1.36;
        // Centers a band 0.46*BrandHeight tall vertically, then shifts it by how far the first
        // letter's baseline falls below that band height.
        double y = (BrandHeight - BrandHeight * 0.46) / 2 - (fts[0].Baseline - BrandHeight * 0.46);
        for (int i = 0; i < 6; i++)
        {
            g.DrawText(fts[i], new Point(x, y));
            x += fts[i].WidthIncludingTrailingWhitespace + sizeFont * 0.16;
        }
    }
}
