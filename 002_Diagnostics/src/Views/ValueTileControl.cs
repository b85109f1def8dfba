using System;
using App.Session;
using Avalonia;
using Avalonia.Media;
using Diagnostics;
using UiText = Resources.UiText;
namespace Views;

/// <summary>
/// Ô hiển thị một giá trị: tên, số (co chữ cho vừa chỗ) và đơn vị.
/// </summary>
internal sealed class ValueTileControl : GaugeControlBase
{
    private MetricItem? _o;
    /// <summary>
    /// -1 means the tile has not been drawn yet, so the first refresh repaints unless PhienBan is
    /// also -1.
    /// </summary>
    private int _veLuc = -1;

    internal MetricItem? Reading
    {
        get => _o;
        set { _o = value; InvalidateVisual(); }
    }

    public bool IsFullLayout = true;

    /// <summary>Chỉ vẽ lại khi phiên bản dữ liệu đã đổi.</summary>
    public void RefreshIfChanged()
    {
        if (_o != null && _o.PhienBan != _veLuc) InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        var c = _o; if (c == null) return;
        // The version is recorded before the size check, so a tile too small to draw is not
        // repainted on every refresh.
        _veLuc = c.PhienBan;
        double d = Bounds.Width, h = Bounds.Height;
        if (d < 20 || h < 16) return;
        SmallestFontUsed = double.MaxValue;
        if (IsFullLayout) DrawFull(g, c, d, h); else DrawCompact(g, c, d, h);
    }

    private void DrawFull(DrawingContext c, MetricItem d, double e, double f)
    {
        var bg = new Rect(0, 0, e, f);
        double _r = Math.Min(f * 0.1, 7);
        // The type scale follows the height but is capped at 60% of the width, so narrow tiles
        // shrink their text.
        double groupH = Math.Min(f, e * 0.6);
        double pad = 11;
        var rTop = new Rect(pad, f * 0.1, e - pad * 2, f * 0.28);
        // Without a value the tile shows a dashed border and a placeholder in the bottom-right
        // corner.
        if (!d.HasValue)
        {
            RenderHelpers.DrawDashedBorder(c, bg, ThemeColor(UiText.BcY()), ThemeColor(UiText.Bcz()), _r);
            RenderHelpers.DrawAlignedText(c, (d.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(groupH * 0.135), RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), rTop, RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
            var ft = RenderHelpers.CreateFormattedTextAtWidth(string.IsNullOrEmpty(d.Value) ? UiText.aI() : d.Value, FitFontSize(groupH * 0.16), RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), e - pad * 2, FontWeight.Normal, null);
            c.DrawText(ft, new Point(e - pad - ft.Width, f * 0.86 - ft.Height));
            return;
        }
        RenderHelpers.DrawFilledBorder(c, bg, ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), _r);
        RenderHelpers.DrawAlignedText(c, (d.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(groupH * 0.135), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), rTop, RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        string txt = d.Value ?? UiText.X();
        bool mono = d.Kind == ValueKind.So || d.Mono;
        // Numbers use 0.36 of the height and proportional text uses 0.19. Monospaced text uses
        // 0.36, or 0.27 when longer than nine characters.
        double mulV = d.Kind == ValueKind.So ? 0.36 : !mono ? 0.19 : txt.Length > 9 ? 0.27 : 0.36;
        ArcFlow(c, txt, d.Unit, mono, mulV, e, f, pad, f * 0.4, f * 0.54, f * 0.14, f * 0.05, ThemeColor(d.CanhBao ? UiText.BDd() : UiText.BDA()));
    }

    private void DrawCompact(DrawingContext c, MetricItem d, double e, double f)
    {
        var bg = new Rect(0, 0, e, f);
        RenderHelpers.DrawFilledBorder(c, bg, ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), Math.Min(f * 0.14, 6));
        c.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(d.HasValue ? UiText.BDc() : UiText.Bcz())), null, new Rect(0, f * 0.18, 3, f * 0.64), 1.5, 1.5);
        double pad = e * 0.055 + 4;
        RenderHelpers.DrawAlignedText(c, (d.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(Math.Min(f, e * 0.6) * 0.165), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), new Rect(pad, f * 0.1, e - pad - e * 0.04, f * 0.3), RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        // The compact layout always measures as monospaced and shows the placeholder when there is
        // no value.
        string txt = d.HasValue ? d.Value ?? UiText.X() : UiText.aI();
        double mul = d.HasValue ? (d.Kind == ValueKind.Chu && txt.Length > 9 ? 0.27 : 0.4) : 0.4;
        // The compact layout uses a narrower right margin (4.5% of the width) than its left
        // padding.
        ArcFlow(c, txt, d.Unit, true, mul, e, f, pad, f * 0.37, f * 0.6, f * 0.155, f * 0.055, ThemeColor(d.HasValue ? d.CanhBao ? UiText.BDd() : UiText.BDA() : UiText.BDB()), e * 0.045);
    }

    /// <summary>Vẽ số căn phải trong vùng giá trị, co chữ khi tràn; đơn vị đặt ngay sau số.</summary>
    private void ArcFlow(DrawingContext c, string so, string donVi, bool mono, double mulV, double w, double h, double l, double t, double vungH, double coDonVi, double nangDonVi, Color mau, double lePhai = -1)
    {
        // A negative lePhai means the right margin equals the left padding.
        if (lePhai < 0) lePhai = l;
        bool coDVi = !string.IsNullOrEmpty(donVi);
        double dngDV = FitFontSize(coDonVi);
        var ftDV = coDVi ? RenderHelpers.GetCachedFormattedText(donVi, dngDV, RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), FontWeight.Normal, null, 0) : null;
        // The unit is drawn 4 px after the number, so that gap is reserved together with the unit
        // width.
        double rongDV = ftDV != null ? ftDV.Width + 4 : 0;
        double xDen = w - rongDV - lePhai;
        double width = xDen - l;
        var dam = FontWeight.SemiBold;
        double setX = h * mulV;
        Func<double, double> measure = s => mono
            ? RenderHelpers.MeasureTextWidth(so, s, dam, null)
            : RenderHelpers.GetCachedFormattedText(so, s, Brushes.Black, FontWeight.Bold, null, 0).Width;
        double ftwx = measure(setX);
        // Shrink in proportion, with 4% slack. For width 100 and a measured 125 at size 36:
        // 36×0.8×0.96 ≈ 27.6. Under 10 px of room, no shrinking is tried.
        if (ftwx > width && width > 10) { setX = setX * width / ftwx * 0.96; ftwx = measure(setX); }
        // The minimum-size clamp can push the size back above the fit, so the text is measured
        // again. Any overflow then goes to width-limited text.
        setX = FitFontSize(setX);
        ftwx = measure(setX);
        // The height comes from a fixed sample string rather than from the value, so the vertical
        // position does not shift with the value's glyphs.
        double chieu = mono ? RenderHelpers.MeasureLineHeight(setX, dam, null) : RenderHelpers.GetCachedFormattedText(UiText.Bkj(), setX, Brushes.Black, FontWeight.Bold, null, 0).Height;
        double drawY = t + (vungH - chieu) / 2;
        if (ftwx > width && width > 10)
        {
            var ft = RenderHelpers.CreateFormattedTextAtWidth(so, setX, RenderHelpers.ToBrush(mau), width, FontWeight.Bold, mono ? RenderHelpers.DigitFont : null);
            c.DrawText(ft, new Point(xDen - ft.Width, drawY));
        }
        else if (mono) RenderHelpers.DrawSpacedText(c, so, setX, RenderHelpers.ToBrush(mau), xDen - ftwx, drawY, dam, null);
        else { c.DrawText(RenderHelpers.GetCachedFormattedText(so, setX, RenderHelpers.ToBrush(mau), FontWeight.Bold, null, 0), new Point(xDen - ftwx, drawY)); }
        // The bottom of the unit lines up with the bottom of the number line, raised by nangDonVi.
        if (ftDV != null) c.DrawText(ftDV, new Point(xDen + 4, drawY + chieu - ftDV.Height - nangDonVi));
    }
}
