/*
 * Draws an Avalonia circular gauge for a Needle source on a 270° scale. The face (background, rim,
 * green band, red arc) and the ticks are built into two DrawingGroups and rebuilt only when a
 * GaugeState key changes. The value arc, needle, centre knob and texts are drawn on every Render.
 * One static 30 ms DispatcherTimer moves the displayed value of every gauge in the visual tree
 * toward its clamped target. Refresh invalidates only when the source's PhienBan differs from the
 * one seen at the last Render.
 */
using UiText = Resources.UiText;

namespace Mirovia.Preview;

using Diagnostics;
using Views;
using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

/// <summary>Đồng hồ analog: cung cấm (đỏ), vùng xanh, cung giá trị, kim, vạch chia, giá trị số + tên + đơn vị.</summary>
public sealed class DongHoX : Control, IDashboardSlot
{
    /// <summary>
    /// NaN means no displayed value yet: StepNeedle and Render then start it at Min, so a new
    /// source sweeps up from the bottom of the scale.
    /// </summary>
    private double _hien = double.NaN;          // giá trị đang hiển thị (làm mượt)
    private Needle? _kim;

    /// <summary>Vẽ trực tiếp, không dùng cache nền tĩnh.</summary>
    internal bool TuKiemVeTrucTiep;

    /// <summary>
    /// Inputs of the cached face and ticks; record-struct equality compares every member, so any
    /// change in size, range, theme or colour rebuilds both groups.
    /// </summary>
    private GaugeState? _matKey;
    private DrawingGroup? _matTinh, _vachTinh;
    /// <summary>
    /// Source PhienBan captured at the start of the last Render; -1 before the first one.
    /// </summary>
    private int _veLuc = -1;                    // phiên bản giá trị đã vẽ
    /// <summary>
    /// Smallest font recorded while the cache was built, because replaying the cached groups calls
    /// ClampFont no more and would otherwise leave FontSize unlowered.
    /// </summary>
    private double _coVach = double.MaxValue;   // cỡ chữ nhỏ nhất lúc cache nền

    /// <summary>Cỡ chữ tối thiểu.</summary>
    public double ChuMin { get; set; } = 10.2;

    /// <summary>
    /// The constructor wires lifecycle events: a theme change redraws, attaching registers the
    /// gauge in the shared list once and starts the timer, and detaching removes it and stops the
    /// timer when the list becomes empty.
    /// </summary>
    public DongHoX()
    {
        MinWidth = 60;
        MinHeight = 60;
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        AttachedToVisualTree += (_, _) => {
            if (!_song.Contains(this)) _song.Add(this);
            if (!_nhip.IsEnabled) _nhip.Start();
        };
        DetachedFromVisualTree += (_, _) => {
            _song.Remove(this);
            if (_song.Count == 0) _nhip.Stop();
        };
    }

    /// <summary>
    /// Sets the displayed value without invalidating; the next timer step continues animating from
    /// it.
    /// </summary>
    internal void SetDisplayValue(double v)
    {
        _hien = v;
    }

    /// <summary>
    /// Assigning a source resets the displayed value to NaN so the needle restarts from the new
    /// source's Min.
    /// </summary>
    internal Needle? Source
    {
        get => _kim;
        set { _kim = value; _hien = double.NaN; InvalidateVisual(); }
    }

    /// <summary>Cỡ chữ nhỏ nhất đã vẽ (≥ ChuMin).</summary>
    public double FontSize { get; private set; }

    /// <summary>Vẽ lại khi phiên bản giá trị đổi.</summary>
    public void Refresh()
    {
        // Skips the redraw when there is no source or its version was already rendered; animation
        // redraws come from StepNeedle instead.
        if (_kim is not null && _kim.PhienBan != _veLuc) InvalidateVisual();
    }

    /// <summary>Kim tiến dần tới giá trị đích.</summary>
    private void StepNeedle()
    {
        var k = _kim;
        if (k is null) return;
        // Target is Value clamped to [Min, Max], or Min when the reading is invalid, so an offline
        // needle drops to the bottom.
        var dich = k.IsValid ? Math.Max(k.Min, Math.Min(k.Max, k.Value)) : k.Min;
        if (double.IsNaN(_hien)) _hien = k.Min;
        var d = dich - _hien;
        // Snap threshold is 0.05% of the span; once snapped, further ticks do nothing, so a
        // settled gauge stops repainting. With Min 0, Max 100 the threshold is 0.05.
        if (Math.Abs(d) < (k.Max - k.Min) * 0.0005) { if (_hien != dich) { _hien = dich; InvalidateVisual(); } return; }
        // Each tick covers 28% of the remaining gap: from 0 toward 50 the value goes 14, then
        // 24.08, then about 31.3, converging geometrically.
        _hien += d * 0.28;
        InvalidateVisual();
    }

    /// <summary>
    /// An unbounded width becomes 180 and an unbounded height takes the width. Each unbounded side
    /// reports the square size v, at least MinWidth. With (∞, 100), v = max(60, min(180, 100)) =
    /// 100, giving 100×100.
    /// </summary>
    protected override Size MeasureOverride(Size s)
    {
        var w = double.IsInfinity(s.Width) ? 180 : s.Width;
        var h = double.IsInfinity(s.Height) ? w : s.Height;
        var v = Math.Max(MinWidth, Math.Min(w, h));
        return new Size(double.IsInfinity(s.Width) ? v : w, double.IsInfinity(s.Height) ? v : h);
    }

    /// <summary>
    /// Angles are degrees with screen y pointing down, so the scale ends at 405°, the lower right.
    /// </summary>
    const double DAU = 135, QUET = 270; // bắt đầu ở góc 135° (dưới trái), quét 270° theo chiều kim
    private double AngleOf(double t)
    {
        var k = _kim!;
        // The fraction is clamped to [0, 1] so out-of-range values pin to the ends. With Min 0,
        // Max 200, t = 100 gives f = 0.5 and 135 + 135 = 270°, straight up.
        double f = (t - k.Min) / (k.Max - k.Min);
        return DAU + QUET * Math.Max(0, Math.Min(1, f));
    }

    // Kẹp cỡ chữ ≥ ChuMin và ghi lại cỡ nhỏ nhất đã dùng.
    private double ClampFont(double coChu) { var v = Math.Max(coChu, ChuMin); if (v < FontSize) FontSize = v; return v; }

    /// <summary>Phần nền tĩnh (mặt, vùng, vạch, chữ vạch) vẽ vào nhóm riêng để cache.</summary>
    public override void Render(DrawingContext g)
    {
        // The local copy shadows the Source property for the rest of Render and the local
        // functions.
        var Source = _kim;
        if (Source is null) return;
        // Records the rendered version first, so a Refresh during drawing does not see it as
        // stale.
        _veLuc = Source.PhienBan;
        if (double.IsNaN(_hien)) _hien = Source.Min;
        bool sang = RenderHelpers.IsLightTheme(this);
        double w = Bounds.Width, h = Bounds.Height, canh = Math.Min(w, h);
        // Below 40 px on the shorter side nothing is drawn, not even the cached face.
        if (canh < 40) return;
        // Reset so the ClampFont calls of this pass leave the minimum font actually used.
        FontSize = double.MaxValue;
        // The radius is 0.455 of the shorter side, leaving a margin around the rim.
        var Center = new Point(w / 2, h / 2); double Radius = canh * 0.455;

        var CenterColor = RenderHelpers.FindColorResource(this, UiText.GaugeCenterKey());
        var CenterMidColor = RenderHelpers.FindColorResource(this, UiText.GaugeCenterMidKey());
        var CenterHighColor = RenderHelpers.FindColorResource(this, UiText.GaugeCenterHighKey());
        var DarkBackColor = RenderHelpers.FindColorResource(this, UiText.GaugeDarkBackKey());
        var vien = RenderHelpers.FindColorResource(this, UiText.GaugeRimKey());
        var vienMo = RenderHelpers.FindColorResource(this, UiText.GaugeRimDimKey());
        var chuSo = RenderHelpers.FindColorResource(this, UiText.GaugeValueTextKey());
        var nhan = RenderHelpers.FindColorResource(this, UiText.GaugeLabelKey());
        var DimColor = RenderHelpers.FindColorResource(this, UiText.GaugeDimKey());
        var chuPhu = RenderHelpers.FindColorResource(this, UiText.GaugeCaptionKey());
        var diem = RenderHelpers.FindColorResource(this, UiText.GaugeAccentKey());
        var GoodColor = RenderHelpers.FindColorResource(this, UiText.GaugeGoodKey());
        var AlertColor = RenderHelpers.FindColorResource(this, UiText.GaugeAlertKey());
        var vang = RenderHelpers.FindColorResource(this, UiText.GaugeWarnKey());
        var mauKim = RenderHelpers.FindColorResource(this, UiText.GaugeNeedleKey());
        // Alarm tint: BaoDong 2 or more uses the alert colour, 1 uses the warning colour, 0 keeps
        // the given colour.
        Color TintForLevel(Color m) => Source.BaoDong >= 2 ? AlertColor : Source.BaoDong == 1 ? vang : m;

        // rCung is the radius shared by every arc and tick; the stroke is at least 2 px thick.
        double rCung = Radius * 0.855, day = Math.Max(2, Radius * 0.052);

        // Mặt tĩnh: nền + viền + vùng xanh + cung đỏ, và vạch chia (không phụ thuộc kim) — cache vào DrawingGroup.
        var key = new GaugeState(Bounds.Size, ChuMin, Source.Min, Source.Max, Source.LowerBound, Source.VungTu, Source.VungDen, Source.Spec.Vach, Source.Spec.ChiaNhan, sang,
                          CenterColor, CenterMidColor, CenterHighColor, DarkBackColor, vien, vienMo, nhan, DimColor, GoodColor, AlertColor);
        // The direct path draws face and ticks straight into the context every frame and bypasses
        // the cache.
        if (TuKiemVeTrucTiep) DrawFace(g);
        else
        {
            // Any key difference rebuilds face and ticks together; _coVach captures the FontSize
            // lowered by DrawTicks.
            if (_matKey != key)
            {
                _matTinh = new DrawingGroup();
                using (var d = _matTinh.Open()) DrawFace(d);
                _vachTinh = new DrawingGroup();
                using (var d = _vachTinh.Open()) DrawTicks(d);
                _coVach = FontSize; _matKey = key;
            }
            // Restores the cached minimum before the text below lowers it further through
            // ClampFont.
            FontSize = _coVach; _matTinh!.Draw(g);
        }
        // Cung nở (từ 135° đi thuận tới vị trí giá trị hiện tại) — phụ thuộc giá trị => vẽ mỗi lần
        if (Source.IsValid && _hien > Source.Min)
        {
            double daKim = AngleOf(_hien);
            // An arc under 0.3° is skipped, so a value just above Min draws no sliver.
            if (daKim - DAU > 0.3)
                g.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(TintForLevel(diem), 210)), day, null, PenLineCap.Round, PenLineJoin.Miter), RenderHelpers.CreateArcGeometry(Center, rCung, DAU, daKim));
        }
        // Ticks are drawn after the value arc so they sit on top of it.
        if (TuKiemVeTrucTiep) DrawTicks(g);
        else _vachTinh!.Draw(g);

        // Kim: tam giác từ tâm ra, có bóng đổ và đuôi tròn.
        var gocKim = AngleOf(_hien) * Math.PI / 180;
        // The needle reaches 0.9 of the arc radius. Its base corners lie half a width either side
        // of centre, perpendicular to the needle angle.
        var dai = rCung * 0.9;
        double dx = gocKim + Math.PI / 2, nuaDay = Math.Max(1.4, Radius * 0.026), duoiKim = rCung * 0.16;
        var xe = new Point(Center.X + Math.Cos(dx) * nuaDay, Center.Y + Math.Sin(dx) * nuaDay);
        var xw = new Point(Center.X - Math.Cos(dx) * nuaDay, Center.Y - Math.Sin(dx) * nuaDay);
        var mu = new Point(Center.X + Math.Cos(gocKim) * dai, Center.Y + Math.Sin(gocKim) * dai);
        // The shadow is the same triangle offset down-right by bong and drawn first, so it shows
        // beneath the needle.
        double bong = Math.Max(1.0, Radius * 0.020);
        g.DrawGeometry(RenderHelpers.ToBrush(Color.FromArgb(sang ? (byte)40 : (byte)90, 0, 0, 0)), null,
                       Triangle(xe + new Point(bong, bong), xw + new Point(bong, bong), mu + new Point(bong, bong))); // bóng dưới kim
        var kimBrush = RenderHelpers.ToBrush(Source.IsValid ? mauKim : DimColor);
        g.DrawGeometry(kimBrush, null, Triangle(xe, xw, mu));
        // The round tail sits on the opposite side of the centre, 0.16 of the arc radius away.
        g.DrawEllipse(kimBrush, null, new Point(Center.X - Math.Cos(gocKim) * duoiKim, Center.Y - Math.Sin(gocKim) * duoiKim), nuaDay, nuaDay);
        double nut = Radius * 0.062; // nút giữa + chấm tâm
        g.DrawEllipse(RenderHelpers.ToBrush(diem), null, Center, nut, nut);                              // nút giữa
        g.DrawEllipse(RenderHelpers.ToBrush(DarkBackColor), null, Center, nut * 0.42, nut * 0.42);       // chấm tâm

        // Nhãn: hệ số nhân vạch (chỉ khi > 1) — ngay dưới nút giữa
        if (Source.Spec.ChiaNhan > 1)
            RenderHelpers.DrawTextCentered(g, RenderHelpers.CreateFormattedText(UiText.ScalePrefix() + (Source.Spec.ChiaNhan).ToString(UiText.TickNumberFormat(), CultureInfo.InvariantCulture),
                ClampFont(canh * 0.038), RenderHelpers.ToBrush(chuPhu), FontWeight.Normal, null, FontStretch.Normal), new Point(Center.X, Center.Y + Radius * 0.25));

        // Số trung tâm (nổi bật)
        var soText = Source.IsValid ? Source.Value.ToString(Source.Spec.DinhDang, CultureInfo.InvariantCulture) : UiText.NoValueText();
        double kichSo = ClampFont(canh * 0.112);
        double wSo = RenderHelpers.MeasureTextWidth(soText, kichSo, FontWeight.SemiBold, null), hSo = RenderHelpers.MeasureLineHeight(kichSo, FontWeight.SemiBold, null);
        RenderHelpers.DrawSpacedText(g, soText, kichSo, RenderHelpers.ToBrush(Source.IsValid ? TintForLevel(chuSo) : DimColor), Center.X - wSo / 2, (Center.Y + Radius * 0.47) - hSo / 2, FontWeight.SemiBold, null);
        // Tên dưới số; đơn vị ở dưới cùng
        RenderHelpers.DrawTextCentered(g, RenderHelpers.CreateFormattedTextAtWidth(Source.Name, ClampFont(canh * 0.047), RenderHelpers.ToBrush(nhan), Radius * 1.5, FontWeight.Bold, null), new Point(Center.X, Center.Y + Radius * 0.7));
        // Bottom line: the unit when valid, the unit plus offline text when invalid; an active
        // alarm with a reason replaces either with the unit plus the reason.
        string dv;
        if (Source.IsValid) dv = Source.Unit;
        else dv = (Source.Unit.Length > 0 ? Source.Unit + UiText.UnitSeparator() : UiText.Empty2()) + UiText.OfflineText();
        if (Source.BaoDong > 0 && Source.LyDoBaoDong.Length > 0) dv = (Source.Unit.Length > 0 ? Source.Unit + UiText.UnitSeparator() : UiText.Empty2()) + Source.LyDoBaoDong;
        RenderHelpers.DrawTextCentered(g, RenderHelpers.CreateFormattedTextAtWidth(dv, ClampFont(canh * 0.042), RenderHelpers.ToBrush(Source.BaoDong > 0 ? TintForLevel(chuPhu) : chuPhu), Radius * 1.2, FontWeight.Normal, null), new Point(Center.X, Center.Y + Radius * 0.84));

        // Mặt: nền tròn chuyển sắc, viền, vùng xanh, cung nền và cung đỏ
        void DrawFace(DrawingContext d)
        {
            // The gradient origin sits above centre, offsetting the highlight upward.
            var nen = new RadialGradientBrush
            {
                Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.5, 0.375, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative)
            };
            // The light theme fades CenterColor to CenterMidColor; the dark theme fades
            // CenterHighColor to DarkBackColor.
            nen.GradientStops.Add(new GradientStop(sang ? CenterColor : CenterHighColor, 0));
            nen.GradientStops.Add(new GradientStop(sang ? CenterMidColor : DarkBackColor, 1));
            d.DrawEllipse(nen, null, Center, Radius, Radius);
            d.DrawEllipse(null, new Pen(RenderHelpers.ToBrush(vien), Math.Max(1, canh * (sang ? 0.011 : 0.007)), null, PenLineCap.Flat, PenLineJoin.Miter), Center, Radius, Radius);
            // The green band needs both bounds set and VungDen above VungTu; a wide translucent
            // stroke is laid first as a halo, then a solid stroke.
            if (!double.IsNaN(Source.VungTu) && !double.IsNaN(Source.VungDen) && Source.VungDen > Source.VungTu)
            {
                var vung = RenderHelpers.CreateArcGeometry(Center, rCung, AngleOf(Source.VungTu), AngleOf(Source.VungDen));
                d.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(GoodColor, 70)), day * 2.1, null, PenLineCap.Flat, PenLineJoin.Miter), vung);
                d.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(GoodColor), day, null, PenLineCap.Flat, PenLineJoin.Miter), vung);
            }
            // The dim track spans the full 270° scale.
            d.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(vienMo), day, null, PenLineCap.Flat, PenLineJoin.Miter), RenderHelpers.CreateArcGeometry(Center, rCung, DAU, DAU + QUET));
            // The red arc runs from LowerBound to Max when LowerBound is set and lies below Max.
            if (!double.IsNaN(Source.LowerBound) && Source.LowerBound < Source.Max)
                d.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(AlertColor, 190)), day, null, PenLineCap.Flat, PenLineJoin.Miter),
                               RenderHelpers.CreateArcGeometry(Center, rCung, AngleOf(Source.LowerBound), AngleOf(Source.Max)));
        }

        // Vạch chia: vạch lớn có số, vạch nhỏ ở giữa
        void DrawTicks(DrawingContext d)
        {
            double coSo = ClampFont(canh * 0.056);
            var butLon = new Pen(RenderHelpers.ToBrush(nhan), Math.Max(1, Radius * 0.02), null, PenLineCap.Flat, PenLineJoin.Miter);
            var butNho = new Pen(RenderHelpers.ToBrush(DimColor), Math.Max(1, Radius * 0.01), null, PenLineCap.Flat, PenLineJoin.Miter);
            // Half-step spacing alternates major and minor ticks. With Min 0 and Vach 20, values
            // 0, 20, 40 are major and 10, 30 minor.
            double buoc = Source.Spec.Vach / 2;
            var chu = RenderHelpers.ToBrush(nhan);
            // A tolerance of 0.001·Vach absorbs floating-point drift so the tick at Max is still
            // drawn.
            for (double v = Source.Min; v <= Source.Max + Source.Spec.Vach * 0.001; v += buoc)
            {
                double du = (v - Source.Min) % Source.Spec.Vach;
                // The remainder can land just under Vach instead of near 0 after repeated
                // additions, so both sides count as major.
                bool lon = du < Source.Spec.Vach * 0.001 || Math.Abs(du - Source.Spec.Vach) < Source.Spec.Vach * 0.001;
                double goc = AngleOf(v);
                // Major ticks start at 0.885 of the arc radius, minor ones at 0.935; both end at
                // 0.965.
                d.DrawLine(lon ? butLon : butNho, RenderHelpers.PointOnCircle(Center, rCung * (lon ? 0.885 : 0.935), goc), RenderHelpers.PointOnCircle(Center, rCung * 0.965, goc));
                // Labels are divided by ChiaNhan; the multiplier itself is shown under the centre
                // knob when above 1.
                if (lon)
                    RenderHelpers.DrawTextCentered(d, RenderHelpers.GetCachedFormattedText((v / Source.Spec.ChiaNhan).ToString(UiText.TickNumberFormat(), CultureInfo.InvariantCulture),
                        coSo, chu, FontWeight.Normal, null, 0), RenderHelpers.PointOnCircle(Center, rCung * 0.78, goc));
            }
        }
    }

    private static StreamGeometry Triangle(Point a, Point b, Point c)
    {
        // Builds one closed, filled three-point figure for the needle and its shadow.
        var hinh = new StreamGeometry();
        using (var ctx = hinh.Open())
        {
            ctx.BeginFigure(a, true);
            ctx.LineTo(b);
            ctx.LineTo(c);
            ctx.EndFigure(true);
        }
        return hinh;
    }

    /// <summary>
    /// About 33 ticks per second.
    /// </summary>
    static readonly DispatcherTimer _nhip = new() { Interval = TimeSpan.FromMilliseconds(30) }; // cùng nhịp cho mọi đồng hồ
    /// <summary>
    /// Gauges currently in a visual tree, added on attach and removed on detach.
    /// </summary>
    static readonly List<DongHoX> _song = new();

    static DongHoX()
    {
        // Each tick runs through ErrorReporter.InvokeSafely and iterates a snapshot of the list,
        // so gauges attaching or detaching during a step do not disturb the loop.
        _nhip.Tick += (_, _) => ErrorReporter.InvokeSafely(() =>
        {
            foreach (var d in _song.ToArray()) d.StepNeedle();
        }, UiText.TickerContext());
    }

    /// <summary>
    /// Key for the cached layers, compared in Render; its Value slot carries LowerBound, and
    /// FontScale carries ChuMin.
    /// </summary>
    private readonly record struct GaugeState(Size Size, double FontScale, double Min, double Max, double Value, double VungTu, double VungDen,
        double Vach, double Chia, bool Sang, Color CenterColor, Color CenterMidColor, Color CenterHighColor, Color BackColor,
        Color Vien, Color VienMo, Color Nhan, Color DimColor, Color GoodColor, Color AlertColor);
}
