/*
 * Draws a tile from a DashboardState with two rows, each showing a name, a right-aligned
 * percentage and a rounded bar. Render stores the data version it drew, so RefreshIfSourceChanged
 * only invalidates after PhienBanMuc changes. InvalidateOnAlarm forces redraws while the DEF row
 * is on and blinking, which lets the second bar switch color with a shared blink phase. Sizes
 * scale with the bounds, and every font passes through FitFontSize.
 */
using System;
using System.Globalization;
using App.Session;
using Avalonia;
using Avalonia.Media;
using Diagnostics;
using FlashTool;
using UiText = Resources.UiText;
namespace Views;

/// <summary>
/// Ô mức dung dịch và DEF: hai dòng tên/giá trị, mỗi dòng có thanh tiến độ; thanh DEF nháy khi có cảnh báo.
/// </summary>
internal sealed class SensorPanelControl : GaugeControlBase
{
    private DashboardState _mo = null!;
    /// <summary>
    /// Starts at -1 so the first version check always triggers a redraw.
    /// </summary>
    private int _veLuc = -1;
    /// <summary>
    /// When positive, this replaces the bounds-derived base used for font sizes.
    /// </summary>
    public double FixedSize;

    public SensorPanelControl() { }

    internal DashboardState Source
    {
        get { return _mo; }
        set { _mo = value; InvalidateVisual(); }
    }

    /// <summary>Chỉ vẽ lại khi phiên bản dữ liệu đã đổi.</summary>
    public void RefreshIfSourceChanged()
    {
        if (_mo != null && _mo.PhienBanMuc != _veLuc) InvalidateVisual();
    }

    /// <summary>Vẽ lại để nháy khi cảnh báo DEF đang bật.</summary>
    public void InvalidateOnAlarm()
    {
        var ngh = _mo != null ? _mo.FindDial(SystemKind.Def) : null;
        // Invalidates only while the row is both on and blinking; each resulting Render picks up
        // the current blink phase.
        if (ngh != null && ngh.Nhay && ngh.Status == ItemState.Bat) InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        if (_mo == null) { return; }
        // The version is stored before the size check, so a tile too small to draw still counts as
        // current.
        _veLuc = _mo.PhienBanMuc;
        MeasurementSet bieu = _mo.Section;
        // A null source label is replaced in place on the measurement set, so the Length check
        // below can read it.
        if (bieu.Nguon == null) { bieu.Nguon = UiText.X(); }
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 40 || h < 30) return;
        SmallestFontUsed = double.MaxValue;
        RenderHelpers.DrawFilledBorder(g, new Rect(0, 0, w, h), ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), Math.Min(h * 0.1, 7));
        double left = 11;
        // Fonts scale from the smaller of the height and 0.48 of the width. A 200 by 100 tile
        // gives min(100, 96) = 96, so labels are 12.96 and values 14.4 before the ChuMin floor.
        double groupY = FixedSize > 0 ? FixedSize : Math.Min(h, w * 0.48);
        double coc = FitFontSize(groupY * 0.135), d2f = FitFontSize(groupY * 0.15);
        double wContent = w - left * 2;
        double rowY = h * 0.06, rowH = h * 0.2;
        string nlText = bieu.CoNl ? bieu.Nl.ToString(UiText.HO(), CultureInfo.InvariantCulture) + UiText.uG() : UiText.aI();
        RenderHelpers.DrawAlignedText(g, (UiText.aJh() + (bieu.Nguon.Length > 0 ? UiText.nb() + bieu.Nguon : UiText.X())).ToUpperInvariant(), coc, RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), new Rect(left, rowY, wContent * 0.62, rowH), RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        DrawMi(g, nlText, d2f, ThemeColor(bieu.CoNl ? UiText.BDA() : UiText.BDB()), new Rect(left + wContent * 0.55, rowY, wContent * 0.45, rowH));
        rowY += rowH + h * 0.02;
        double ctm = Math.Max(4, h * 0.15);
        // The reading is a percentage, so 0–100 maps to a bar fraction of 0–1. Without a reading,
        // the bar shows only its track.
        DrawGroup(g, new Rect(left, rowY, wContent, ctm), bieu.CoNl ? bieu.Nl / 100.0 : 0, ThemeColor(UiText.BDC()), down: bieu.CoNl);
        rowY += ctm + h * 0.07;
        string defText = bieu.CoDef ? bieu.Def.ToString(UiText.nP(), CultureInfo.InvariantCulture) + UiText.uG() : UiText.aI();
        // The second label adds the concentration when present, otherwise the DEF temperature
        // converted through UnitConverter, otherwise nothing.
        string AxisName = (UiText.aiy() + (bieu.CoNongDo ? UiText.BQX() + bieu.NongDo.ToString(UiText.HO(), CultureInfo.InvariantCulture) + UiText.uG() : bieu.CoNhiet ? UiText.nb() + UnitConverter.ConvertUnit(bieu.NhietDef, UiText.WG()).ToString(UiText.nP(), CultureInfo.InvariantCulture) + UiText.aL() + UnitConverter.NormalizeUnit(UiText.WG()) : UiText.X())).ToUpperInvariant();
        RenderHelpers.DrawAlignedText(g, AxisName, coc, RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), new Rect(left, rowY, wContent * 0.62, rowH), RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        DrawMi(g, defText, d2f, ThemeColor(bieu.CoDef ? UiText.BDA() : UiText.BDB()), new Rect(left + wContent * 0.55, rowY, wContent * 0.45, rowH));
        rowY += rowH + h * 0.02;
        StatusRow ngh = _mo.FindDial(SystemKind.Def);
        // When the DEF row is on, a blinking row uses one color while the shared phase is off and
        // another while it is on, and a steady row uses the latter. When the row is off, a third
        // color is used.
        Color fillf = ngh.Status == ItemState.Bat ? (ngh.Nhay && !Mirovia.Preview.GlowLamp.PhaSang ? ThemeColor(UiText.BDc()) : ThemeColor(UiText.BDd())) : ThemeColor(UiText.BDD());
        DrawGroup(g, new Rect(left, rowY, wContent, Math.Max(3, h * 0.1)), bieu.CoDef ? bieu.Def / 100.0 : 0, fillf, down: bieu.CoDef);
    }

    private static void DrawMi(DrawingContext g, string so, double size, Color mau, Rect r)
    {
        double ro = RenderHelpers.MeasureTextWidth(so, size, FontWeight.SemiBold, null), cao = RenderHelpers.MeasureLineHeight(size, FontWeight.SemiBold, null);
        // Right-aligns the text by starting at the rectangle's right edge minus its measured
        // width, and centers it vertically on the line height.
        RenderHelpers.DrawSpacedText(g, so, size, RenderHelpers.ToBrush(mau), r.Right - ro, r.Y + (r.Height - cao) / 2, FontWeight.SemiBold, null);
    }

    private void DrawGroup(DrawingContext g, Rect r, double fraction, Color mau, bool down)
    {
        // Clamped to 0..1, so a reading above 100 fills the bar exactly and a negative one fills
        // nothing.
        fraction = Math.Max(0, Math.Min(1, fraction));
        double coB = r.Height / 2;
        g.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.IsLightTheme(this) ? ThemeColor(UiText.Bcz()) : ThemeColor(UiText.BDH())), null, r, coB, coB);
        // The fill is drawn only when down is true and the fraction is above 1%. Its width is at
        // least the bar height, so both rounded ends stay whole: 3% of a 200-wide, 12-high bar
        // draws 12 wide, not 6.
        if (down && fraction > 0.01) g.DrawRectangle(RenderHelpers.ToBrush(mau), null, new Rect(r.X, r.Y, Math.Max(r.Height, r.Width * fraction), r.Height), coB, coB);
        g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(ThemeColor(UiText.BcZ())), 1), r, coB, coB);
    }
}
