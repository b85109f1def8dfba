/*
 * Paints a one-row bar from the FaultSummary (DongMa) of a DashboardState. At left is a rounded
 * pill with a count or fallback text, and at right a fixed label. Between them it draws either a
 * code column, an optional repeat badge, a description and an extra count, or a single fallback
 * message. Render records PhienBanMa, so InvalidateIfChanged can be polled and repaints only when
 * that version has moved. Any press on the bar calls Clicked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using App.Session;
using Diagnostics;
using Rendering;
using UiText = Resources.UiText;
namespace Views;

internal sealed class InfoBar : GaugeControlBase
{
    private DashboardState? _h;
    internal DashboardState? Board { get => _h; set { _h = value; InvalidateVisual(); } }
    private int _veLuc = -1;
    public Action Clicked = () => { };

    public InfoBar() { Cursor = new Cursor(StandardCursorType.Hand); PointerPressed += OnPressed; }

    /// <summary>
    /// Does nothing while Board is null.
    /// </summary>
    public void InvalidateIfChanged() { if (_h != null && _h.PhienBanMa != _veLuc) InvalidateVisual(); }

    public override void Render(DrawingContext g)
    {
        if (_h == null) return;
        // The version is recorded before the size check, so a bar too small to draw still counts
        // as up to date.
        _veLuc = _h.PhienBanMa;
        FaultSummary kPhieu = _h.DongMa;
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 60 || h < 14) return;

        SmallestFontUsed = double.MaxValue;
        g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(UiText.BDH())), null, new Rect(Bounds.Size));
        g.DrawLine(new Pen(RenderHelpers.ToBrush(ThemeColor(UiText.BcZ())), 1), new Point(0, .5), new Point(w, .5));

        double ge = 12;
        bool lightTheme = RenderHelpers.IsLightTheme(this);
        string đa = kPhieu.CoDm1 ? kPhieu.SoDang + UiText.BQY() : UiText.BQy();
        // One color when CoDm1 is false; otherwise one color when SoDang > 0 and another when it
        // is 0.
        Color mauDm1 = kPhieu.CoDm1 ? (kPhieu.SoDang > 0 ? ThemeColor(UiText.BDd()) : ThemeColor(UiText.BDD())) : ThemeColor(UiText.BDB());
        // In a light theme with CoDm1 the pill is solid with contrasting text. Otherwise it is the
        // status color at alpha 48, with text in the full status color.
        bool nổi = lightTheme && kPhieu.CoDm1;
        Color khung = nổi ? RenderHelpers.AdaptForTheme(this, mauDm1) : RenderHelpers.WithAlpha(mauDm1, 48);
        var dongDm1 = RenderHelpers.GetCachedFormattedText(đa, FitFontSize(h*.36), RenderHelpers.ToBrush(nổi ? RenderHelpers.GetContrastingColor(khung) : mauDm1), FontWeight.Bold, null, 0);
        // The pill spans 22% to 78% of the height with 7 px padding per side. A radius of half its
        // height rounds the ends; for example, h = 30 gives height 16.8 and radius 8.4.
        var khungDm1 = new Rect(ge, h*.22, dongDm1.Width + 14, h*.56);
        g.DrawRectangle(RenderHelpers.ToBrush(khung), null, khungDm1, khungDm1.Height / 2, khungDm1.Height / 2);
        RenderHelpers.DrawTextCentered(g, dongDm1, khungDm1.Center);

        var dongMa = RenderHelpers.GetCachedFormattedText(UiText.BQZ(), FitFontSize(h*.4), RenderHelpers.ToBrush(ThemeColor(UiText.BDC())), FontWeight.Bold, null, 0);
        g.DrawText(dongMa, new Point(w - ge - dongMa.Width, (h - dongMa.Height) / 2));
        // For example, w = 600, a label 80 wide and the pill's right edge at 60 give xMa = 70 and
        // phongMa = 600 - 12 - 80 - 12 - 70 = 426.
        double xMa = khungDm1.Right + 10, phongMa = w - ge - dongMa.Width - 12 - xMa;
        double cachMoTa = FitFontSize(h*.4);

        string chuCu;
        // The code layout needs a code and more than 60 px; otherwise the fallback message is
        // used.
        if (kPhieu.Ma != null && phongMa > 60)
        {
            string codeText = DiagnosticReportBuilder.ParseCount(kPhieu.Ma, out int codeCount);
            // The right bound of the middle area, fixed before xMa advances.
            double maGọn = xMa + phongMa;
            // The code column is its text width plus 4, capped at 45% of the room: 191.7 when
            // phongMa is 426.
            double cachMa = FitFontSize(h*.4), phongVan = Math.Min(RenderHelpers.MeasureTextWidth(codeText, cachMa, FontWeight.SemiBold, null) + 4, phongMa * .45);
            double caoMa = RenderHelpers.MeasureLineHeight(cachMa, FontWeight.SemiBold, null);   // chiều cao 1 dòng
            var mauChu = RenderHelpers.ToBrush(ThemeColor(kPhieu.CoBang ? UiText.BDC() : UiText.BDb()));
            // Text that fits is drawn spaced; longer text is laid out at the capped width in
            // DigitFont.
            if (RenderHelpers.MeasureTextWidth(codeText, cachMa, FontWeight.SemiBold, null) + 4 <= phongVan)
                RenderHelpers.DrawSpacedText(g, codeText, cachMa, mauChu, xMa, (h - caoMa) / 2, FontWeight.SemiBold, null);
            else { var fm = RenderHelpers.CreateFormattedTextAtWidth(codeText, cachMa, mauChu, phongVan, FontWeight.SemiBold, RenderHelpers.DigitFont); g.DrawText(fm, new Point(xMa, (h - fm.Height) / 2)); }
            // xMa advances by the full column width whatever the text's drawn width.
            xMa += phongVan + 8;
            // The outlined count badge appears only when the code repeats more than once.
            if (codeCount > 1)
            {
                var fb = RenderHelpers.GetCachedFormattedText(codeCount + UiText.BAA(), FitFontSize(h*.28), RenderHelpers.ToBrush(ThemeColor(UiText.BDd())), FontWeight.Bold, null, 0);
                var kb = new Rect(xMa, h*.26, fb.Width + 4, h*.48);
                g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.BlendColors(ThemeColor(UiText.BDH()), ThemeColor(UiText.BDd()), .45)), 1), kb, 3, 3);
                RenderHelpers.DrawTextCentered(g, fb, kb.Center);
                xMa += kb.Width + 10;
            }
            string chuThem = kPhieu.Them > 0 ? UiText.BQz() + kPhieu.Them + UiText.BqA() : UiText.Empty2();
            // The black brush only serves to measure; the width plus 6 is reserved at the right
            // end.
            double cẩm = chuThem.Length > 0 ? RenderHelpers.GetCachedFormattedText(chuThem, cachMoTa, Brushes.Black, FontWeight.Normal, null, 0).Width + 6 : 0;
            double quai = maGọn - xMa - cẩm;
            FormattedText? veMoTa = null;
            // The description is drawn only with more than 30 px to spare.
            if (quai > 30)
            {
                veMoTa = RenderHelpers.CreateFormattedTextAtWidth(kPhieu.NoiDung, cachMoTa, RenderHelpers.ToBrush(ThemeColor(UiText.BDA())), quai, FontWeight.Normal, null);
                g.DrawText(veMoTa, new Point(xMa, (h - veMoTa.Height) / 2));
            }
            if (chuThem.Length > 0)
            {
                // The extra text goes 8 px after the description's drawn width, clamped so it ends
                // by maGọn. With no description it sits at xMa + 8.
                double xThem = Math.Min(maGọn - cẩm, xMa + Math.Max(0, Math.Min(quai, veMoTa?.Width ?? 0)) + 8);
                var fThem = RenderHelpers.GetCachedFormattedText(chuThem, cachMoTa, RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), FontWeight.Normal, null, 0);
                g.DrawText(fThem, new Point(xThem, (h - fThem.Height) / 2));
            }
        }
        else
        {
            // Chu is used when non-empty; otherwise one of two texts is chosen by CoDm1.
            chuCu = kPhieu.Chu.Length > 0 ? kPhieu.Chu : (kPhieu.CoDm1 ? UiText.Bqa() : UiText.BqB());
            double phong = w - ge - dongMa.Width - 12 - xMa;
            if (phong > 30)
            {
                // The color also depends on whether Chu supplied the text.
                var fm = RenderHelpers.CreateFormattedTextAtWidth(chuCu, cachMoTa, RenderHelpers.ToBrush(ThemeColor(kPhieu.Chu.Length > 0 ? UiText.BDA() : UiText.BDa())), phong, FontWeight.Normal, null);
                g.DrawText(fm, new Point(xMa, (h - fm.Height) / 2));
            }
        }
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e) => Clicked();
}
