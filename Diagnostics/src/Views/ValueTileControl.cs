/*
 * Draws one reading as a tile in one of two layouts. The full layout puts the name on top with a
 * large right-aligned value below. The compact layout adds a colored stripe on the left edge.
 * Render stores the item's version, so RefreshIfChanged only invalidates once PhienBan moves on.
 * Both layouts pass the value and unit to ArcFlow, which shrinks the value's font to fit the space
 * left of the unit and draws the unit just after it.
 */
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
    /// Starts at -1 so the first check always triggers a redraw.
    /// </summary>
    private int _veLuc = -1;

    internal MetricItem? Reading
    {
        get => _o;
        set { _o = value; InvalidateVisual(); }
    }

    /// <summary>
    /// Render uses DrawFull when this is true and DrawCompact otherwise.
    /// </summary>
    public bool IsFullLayout = true;

    /// <summary>Chỉ vẽ lại khi phiên bản dữ liệu đã đổi.</summary>
    public void RefreshIfChanged()
    {
        if (_o != null && _o.PhienBan != _veLuc) InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        var item = _o; if (item == null) return;
        // The version is stored before the size check, so a tile too small to draw is not redrawn
        // again for the same version.
        _veLuc = item.PhienBan;
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 20 || h < 16) return;
        SmallestFontUsed = double.MaxValue;
        if (IsFullLayout) DrawFull(g, item, w, h); else DrawCompact(g, item, w, h);
    }

    private void DrawFull(DrawingContext g, MetricItem item, double w, double h)
    {
        var bg = new Rect(0, 0, w, h);
        double _r = Math.Min(h * 0.1, 7);
        // Name and placeholder sizes scale from min(h, 0.6w); a 200 by 80 tile gives 80, so the
        // name is 10.8 before the floor.
        double groupH = Math.Min(h, w * 0.6);
        double pad = 11;
        var rTop = new Rect(pad, h * 0.1, w - pad * 2, h * 0.28);
        // Without a value, the tile gets a dashed border and muted colors. It shows Value if
        // non-empty, otherwise a placeholder, right-aligned with its bottom at 86% of the height.
        if (!item.HasValue)
        {
            RenderHelpers.DrawDashedBorder(g, bg, ThemeColor(UiText.BcY()), ThemeColor(UiText.Bcz()), _r);
            RenderHelpers.DrawAlignedText(g, (item.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(groupH * 0.135), RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), rTop, RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
            var ft = RenderHelpers.CreateFormattedTextAtWidth(string.IsNullOrEmpty(item.Value) ? UiText.aI() : item.Value, FitFontSize(groupH * 0.16), RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), w - pad * 2, FontWeight.Normal, null);
            g.DrawText(ft, new Point(w - pad - ft.Width, h * 0.86 - ft.Height));
            return;
        }
        RenderHelpers.DrawFilledBorder(g, bg, ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), _r);
        RenderHelpers.DrawAlignedText(g, (item.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(groupH * 0.135), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), rTop, RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        string txt = item.Value ?? UiText.X();
        bool mono = item.Kind == ValueKind.So || item.Mono;
        // Numeric values use 0.36 of the height and non-monospaced text 0.19. Monospaced text uses
        // 0.27 when longer than nine characters, otherwise 0.36.
        double mulV = item.Kind == ValueKind.So ? 0.36 : !mono ? 0.19 : txt.Length > 9 ? 0.27 : 0.36;
        ArcFlow(g, txt, item.Unit, mono, mulV, w, h, pad, h * 0.4, h * 0.54, h * 0.14, h * 0.05, ThemeColor(item.CanhBao ? UiText.BDd() : UiText.BDA()));
    }

    private void DrawCompact(DrawingContext g, MetricItem item, double w, double h)
    {
        var bg = new Rect(0, 0, w, h);
        RenderHelpers.DrawFilledBorder(g, bg, ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), Math.Min(h * 0.14, 6));
        // A 3-wide stripe on the left edge covers the middle 64% of the height, and its color
        // shows whether a value exists.
        g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(item.HasValue ? UiText.BDc() : UiText.Bcz())), null, new Rect(0, h * 0.18, 3, h * 0.64), 1.5, 1.5);
        double pad = w * 0.055 + 4;
        RenderHelpers.DrawAlignedText(g, (item.Name ?? UiText.X()).ToUpperInvariant(), FitFontSize(Math.Min(h, w * 0.6) * 0.165), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), new Rect(pad, h * 0.1, w - pad - w * 0.04, h * 0.3), RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        string txt = item.HasValue ? item.Value ?? UiText.X() : UiText.aI();
        double mul = item.HasValue ? (item.Kind == ValueKind.Chu && txt.Length > 9 ? 0.27 : 0.4) : 0.4;
        // Compact mode always measures as monospaced and passes 4.5% of the width as the right
        // margin, instead of reusing the left padding.
        ArcFlow(g, txt, item.Unit, true, mul, w, h, pad, h * 0.37, h * 0.6, h * 0.155, h * 0.055, ThemeColor(item.HasValue ? item.CanhBao ? UiText.BDd() : UiText.BDA() : UiText.BDB()), w * 0.045);
    }

    /// <summary>Vẽ số căn phải trong vùng giá trị, co chữ khi tràn; đơn vị đặt ngay sau số.</summary>
    private void ArcFlow(DrawingContext g, string so, string donVi, bool mono, double mulV, double w, double h, double left, double top, double vungH, double coDonVi, double nangDonVi, Color mau, double lePhai = -1)
    {
        // A negative lePhai means the right margin equals left.
        if (lePhai < 0) lePhai = left;
        bool coDVi = !string.IsNullOrEmpty(donVi);
        double dngDV = FitFontSize(coDonVi);
        var ftDV = coDVi ? RenderHelpers.GetCachedFormattedText(donVi, dngDV, RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), FontWeight.Normal, null, 0) : null;
        double rongDV = ftDV != null ? ftDV.Width + 4 : 0;
        // The value's right edge is where the unit starts. With w=200, a 30-wide unit plus a 4 gap
        // and a margin of 11, that edge is 155, leaving 144 for the value when left is 11.
        double xDen = w - rongDV - lePhai;
        double width = xDen - left;
        var dam = FontWeight.SemiBold;
        double fontSize = h * mulV;
        Func<double, double> measure = size => mono
            ? RenderHelpers.MeasureTextWidth(so, size, dam, null)
            : RenderHelpers.GetCachedFormattedText(so, size, Brushes.Black, FontWeight.Bold, null, 0).Width;
        double textWidth = measure(fontSize);
        // An over-wide value scales its font by width/textWidth with 4% slack: 180 wide at size 36
        // in 144 gives 36*0.8*0.96 = 27.65. This step is skipped when the width is 10 or less.
        if (textWidth > width && width > 10) { fontSize = fontSize * width / textWidth * 0.96; textWidth = measure(fontSize); }
        // The ChuMin floor can push the size back up, so the width is measured again and may still
        // overflow.
        fontSize = FitFontSize(fontSize);
        textWidth = measure(fontSize);
        // Non-monospaced line height comes from a fixed string rather than the value, so it does
        // not vary with the value's characters.
        double chieu = mono ? RenderHelpers.MeasureLineHeight(fontSize, dam, null) : RenderHelpers.GetCachedFormattedText(UiText.Bkj(), fontSize, Brushes.Black, FontWeight.Bold, null, 0).Height;
        double drawY = top + (vungH - chieu) / 2;
        // If the text still overflows after the floor, it is drawn through a width-limited text
        // and right-aligned at xDen.
        if (textWidth > width && width > 10)
        {
            var ft = RenderHelpers.CreateFormattedTextAtWidth(so, fontSize, RenderHelpers.ToBrush(mau), width, FontWeight.Bold, mono ? RenderHelpers.DigitFont : null);
            g.DrawText(ft, new Point(xDen - ft.Width, drawY));
        }
        else if (mono) RenderHelpers.DrawSpacedText(g, so, fontSize, RenderHelpers.ToBrush(mau), xDen - textWidth, drawY, dam, null);
        else { g.DrawText(RenderHelpers.GetCachedFormattedText(so, fontSize, RenderHelpers.ToBrush(mau), FontWeight.Bold, null, 0), new Point(xDen - textWidth, drawY)); }
        // The unit starts 4 after xDen, with its bottom placed nangDonVi above the bottom of the
        // value's line.
        if (ftDV != null) g.DrawText(ftDV, new Point(xDen + 4, drawY + chieu - ftDV.Height - nangDonVi));
    }
}
