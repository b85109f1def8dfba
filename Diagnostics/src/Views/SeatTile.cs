/*
 * Paints one tile for a LoadoutSlot. Them slots get a dashed box showing a number and role. Other
 * slots get a card with a status lamp, an optional upper-case heading, a main line, the slot id at
 * top right and an optional alert at bottom right. LayoutText computes the margins and text room
 * for both Render and FitScale. This lets the panel ask each tile how far its name must shrink,
 * then set one TextScale on all tiles.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using App.Session;
using Diagnostics;
using Rendering;
using UiText = Resources.UiText;

namespace Views;

internal sealed class SeatTile : GaugeControlBase
{
    private LoadoutSlot? _h;
    /// <summary>Tỷ lệ cỡ chữ tên dùng chung cho mọi hộp trong dải</summary>
    public double TextScale = 1;
    internal LoadoutSlot? HopData
    {
        get => _h;
        // A slot with the same Key as the current one is ignored: the old object stays and no
        // repaint happens. A null on either side always replaces.
        set { if (_h == null || value == null || _h.Key != value.Key) { _h = value; InvalidateVisual(); } }
    }

    public SeatTile() => Cursor = new Cursor(StandardCursorType.Hand);

    private const double TL_TEN = 0.19;   // tỷ lệ cỡ chữ tên hộp so với chiều cao ô

    private Color StatusColor()   // nền hộp theo trạng thái
    {
        // Any CellColor other than the three listed falls to the default color.
        switch (ReportBuilder.GetCellColor(_h!))
        {
            case CellColor.ChuaDm1: return ThemeColor(UiText.BcZ());
            case CellColor.Do: return ThemeColor(UiText.BDe());
            case CellColor.Vang: return ThemeColor(UiText.BDd());
            default: return ThemeColor(UiText.BDD());
        }
    }

    /// <summary>Tính ô với cỡ chữ đã kẹp; trả bề rộng còn lại cho chữ chính.</summary>
    private double LayoutText(double width, double height, string? alert, out double baseSize, out double leftMargin, out double idSize)
    {
        baseSize = Math.Min(height, width * 0.42);                       // kẹp: hộp hàng không được to bằng hộp gói
        // The left margin is the 10 px inset, the light's diameter and an 8 px gap. The radius
        // must match chamTron in Render. For example, height = 60 gives radius 6 and a margin of 30.
        double lampRadius = Math.Max(2.5, height * 0.1);
        leftMargin = 10d + lampRadius * 2d + 8d;
        // The id size is 15% of the base size but not below ChuMin.
        idSize = Math.Max(ChuMin, baseSize * 0.15);
        // The right column is as wide as the id, or as the alert when that is wider.
        double rightWidth = RenderHelpers.MeasureTextWidth(ReportBuilder.FormatSlotId(_h!), idSize, FontWeight.Normal, null);
        if (alert != null) rightWidth = Math.Max(rightWidth, RenderHelpers.GetCachedFormattedText(alert, Math.Max(ChuMin, baseSize * 0.14), Brushes.Black, FontWeight.Normal, null, 0).Width);
        // For example, width 200 and height 60 give baseSize 60, margin 30 and idSize 10.2; an id
        // 40 wide leaves 200 - 30 - 40 - 14 = 116.
        return width - leftMargin - rightWidth - 14d;
    }

    /// <summary>Hệ số thu nhỏ hàng để mọi hộp khẩu lệnh cùng cỡ chữ; 1 nếu hộp rộng/không cần.</summary>
    public double FitScale()
    {
        double width = Bounds.Width, height = Bounds.Height;
        // Placeholders, tiny tiles and bracketed entries do not take part in the shared scale.
        if (_h == null || _h.Them || width < 30 || height < 18 || _h.IsBracketed) return 1;
        var alert = ReportBuilder.DescribeEntry(_h, out _);
        double baseSize, leftMargin, idSize;
        double room = LayoutText(width, height, alert, out baseSize, out leftMargin, out idSize);
        if (room <= 10) return 1;
        // The name is measured without TextScale, so the result does not depend on the scale
        // already applied.
        double nameWidth = RenderHelpers.GetCachedFormattedText(ReportBuilder.GetDisplayName(_h), Math.Max(ChuMin, baseSize * TL_TEN), Brushes.Black, FontWeight.Bold, null, 0).Width;
        // Room 116 against a name 150 wide gives 116 / 150 * 0.97 ≈ 0.75. The result is never
        // below 0.72.
        return room > 10 && nameWidth > room ? Math.Max(0.72, room / nameWidth * 0.97) : 1;
    }

    public override void Render(DrawingContext g)
    {
        if (_h == null) return;
        double w = Bounds.Width, h = Bounds.Height;   // kích thước khả dụng
        if (w < 30 || h < 18) return;                 // bề rộng quá hẹp

        SmallestFontUsed = double.MaxValue;
        Rect viewBounds = new(0, 0, w, h);
        // The corner radius is 12% of the height, capped at 7.
        double bk = Math.Min(h * 0.12, 7);
        double geIn = 10;
        double stamMienMo = Math.Min(h, w * 0.42);   // kẹp: hộp hàng không được to bằng hộp gói

        // Them slots draw only the number and role, then stop.
        if (_h.Them)
        {
            RenderHelpers.DrawDashedBorder(g, viewBounds, ThemeColor(UiText.BcY()), ThemeColor(UiText.Bcz()), bk);
            var soDau = RenderHelpers.GetCachedFormattedText(UiText.BQx() + _h.SoThem.ToString(), FitFontSize(stamMienMo * 0.3), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())), FontWeight.Bold, null, 0);
            g.DrawText(soDau, new Point(geIn, (h - soDau.Height) / 2));
            // The role gets the width left after both insets, the number and a 6 px gap.
            var ten = RenderHelpers.CreateFormattedTextAtWidth(_h.Role, FitFontSize(stamMienMo * 0.17), RenderHelpers.ToBrush(ThemeColor(UiText.BDB())), w - geIn * 2 - soDau.Width - 6, FontWeight.Normal, null);
            g.DrawText(ten, new Point(geIn + soDau.Width + 6, (h - ten.Height) / 2));
            return;
        }

        // Empty slots get a dashed border; filled ones get a solid card.
        if (ReportBuilder.IsEmptySlot(_h, 0)) RenderHelpers.DrawDashedBorder(g, viewBounds, ThemeColor(UiText.BcY()), ThemeColor(UiText.Bcz()), bk);
        else RenderHelpers.DrawFilledBorder(g, viewBounds, ThemeColor(UiText.Bcx()), ThemeColor(UiText.BcZ()), bk);

        double chamTron = Math.Max(2.5, h * 0.1);
        Color trangThai = StatusColor();
        double giua = h / 2;
        Color maNen = RenderHelpers.AdaptForTheme(this, trangThai);   // đèn riêng hàng: khác màu trạng thái
        // The halo, twice the lamp radius, appears only for these two status colors.
        if (trangThai == ThemeColor(UiText.BDd()) || trangThai == ThemeColor(UiText.BDe()))   // quầng sáng (vàng/đỏ)
            g.DrawEllipse(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(maNen, 55)), null, new Point(geIn + chamTron, giua), chamTron * 2, chamTron * 2);
        // The ring appears only when AdaptForTheme changed the color, so the raw status color
        // still shows as the outline.
        g.DrawEllipse(RenderHelpers.ToBrush(maNen), maNen != trangThai ? new Pen(RenderHelpers.ToBrush(trangThai), Math.Max(1, chamTron * 0.28)) : null,
                      new Point(geIn + chamTron, giua), chamTron, chamTron);

        var moTa = ReportBuilder.DescribeEntry(_h, out var mucDo);
        Color mauMoTa = mucDo == AlertLevel.Cam ? ThemeColor(UiText.BDE()) : mucDo == AlertLevel.Vang ? ThemeColor(UiText.BDd()) : ThemeColor(UiText.BDb());

        double chieuRong = LayoutText(w, h, moTa, out double tenMien, out double leTrai, out double coChuMa);
        FitFontSize(coChuMa);

        string vaiTro = _h.Role ?? UiText.Empty2();
        string chuDoTen, chuDai;
        bool daiTiep;
        // Bracketed entries put the name in the heading and a dimmed role below. With a role, the
        // role is the heading and the name is the main line. Without a role, the main line fills
        // the full height. daiTiep dims the main line for empty slots.
        if (_h.IsBracketed) { chuDoTen = ReportBuilder.GetDisplayName(_h); chuDai = vaiTro; daiTiep = true; }
        else if (vaiTro.Length > 0) { chuDoTen = vaiTro; chuDai = ReportBuilder.GetDisplayName(_h); daiTiep = ReportBuilder.IsEmptySlot(_h, 0); }
        else { chuDoTen = UiText.Empty2(); chuDai = ReportBuilder.GetDisplayName(_h); daiTiep = ReportBuilder.IsEmptySlot(_h, 0); }
        if (chuDoTen.Length > 0)
            RenderHelpers.DrawAlignedText(g, chuDoTen.ToUpperInvariant(), FitFontSize(tenMien * 0.125), RenderHelpers.ToBrush(ThemeColor(UiText.BDa())),
                 new Rect(leTrai, h * 0.10, chieuRong, h * 0.38), RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
        // TextScale is applied only outside the bracketed style, matching FitScale's return of 1
        // for bracketed entries.
        double chamMien = daiTiep && _h.IsBracketed ? FitFontSize(tenMien * 0.15) : FitFontSize(tenMien * TL_TEN * TextScale);
        RenderHelpers.DrawAlignedText(g, chuDai, chamMien, RenderHelpers.ToBrush(ThemeColor(daiTiep ? UiText.BDa() : UiText.BDA())),
             chuDoTen.Length > 0 ? new Rect(leTrai, h * 0.44, chieuRong, h * 0.46)
                                 : new Rect(leTrai, 0, chieuRong, h),
             RenderHelpers.HorizontalAlign.Trai, daiTiep && _h.IsBracketed ? FontWeight.Normal : FontWeight.Bold, null);

        string chuTrai = ReportBuilder.FormatSlotId(_h);
        double chamTrai = RenderHelpers.MeasureTextWidth(chuTrai, coChuMa, FontWeight.Normal, null);
        double cap = RenderHelpers.MeasureLineHeight(coChuMa, FontWeight.Normal, null);   // chiều cao 1 dòng, để căn giữa theo dòng
        // The id is right-aligned 8 px from the edge and centered on one line height inside the
        // heading band (10% to 48% of the height).
        RenderHelpers.DrawSpacedText(g, chuTrai, coChuMa, RenderHelpers.ToBrush(ThemeColor(UiText.BDb())), w - chamTrai - 8,
             h * 0.10 + (h * 0.38 - cap) / 2, FontWeight.Normal, null);

        if (moTa != null)
        {
            // The alert box starts 4 px after the main text room and is right-aligned in the lower
            // band.
            RenderHelpers.DrawAlignedText(g, moTa, FitFontSize(tenMien * 0.14), RenderHelpers.ToBrush(mauMoTa), new Rect(leTrai + chieuRong + 4, h * 0.46, w - leTrai - chieuRong - 10, h * 0.44), RenderHelpers.HorizontalAlign.Phai, FontWeight.Normal, null);
        }
    }
}
