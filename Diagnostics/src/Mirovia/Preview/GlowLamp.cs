/*
 * Draws one dashboard status lamp from a StatusRow: a rounded card, an icon, a bold name and a
 * line of text. A single static 500 ms DispatcherTimer flips PhaSang and raises NhayDoi. Each lamp
 * listens only while it is attached to the visual tree, and repaints only when its row is Bat and
 * set to blink. Render resolves theme colours on every pass, picks the styling from the theme and
 * the row state, shrinks the two text lines to fit, then draws the icon. The icon is either a font
 * glyph, when GaugeArtwork.GetIconName gives a key, or vector paths cached per SystemKind.
 * RefreshIfRevised compares the row's PhienBan with the value recorded at the last render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using App.Session;
using Diagnostics;
using Views;
using UiText = global::Resources.UiText;

namespace Mirovia.Preview;

public sealed class GlowLamp : Control, IDashboardSlot
{
    // Nhip 500ms chung cho moi den: cac den dang nhay cung pha voi nhau.
    private static readonly DispatcherTimer s_nhay = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Starting with an empty delegate lets NhayDoi() be raised with no subscribers and no null
    /// check.
    /// </summary>
    private static event Action NhayDoi = delegate { };
    /// <summary>
    /// Static, so every lamp reads the same phase, and it starts true.
    /// </summary>
    internal static bool PhaSang = true;
    /// <summary>
    /// Filled lazily by LayHinh and shared by all lamps.
    /// </summary>
    private static readonly Dictionary<SystemKind, List<PathItem>> _hinh = new();
    /// <summary>
    /// Runs once, on first use of the type; the shown code starts the timer and never stops it.
    /// </summary>
    static GlowLamp()
    {
        // The toggle and the broadcast both run inside ErrorReporter.InvokeSafely, using the
        // lamp-timer context text.
        s_nhay.Tick += (_, _) => ErrorReporter.InvokeSafely(() =>
        {
            PhaSang = !PhaSang;
            NhayDoi();
        }, UiText.LampTimerContext());
        s_nhay.Start();
    }
    /// <summary>
    /// PhienBan value seen by the last Render; -1 means no render has happened yet.
    /// </summary>
    private int _veLuc = -1;
    /// <summary>
    /// Lower bound for Fit; text is never shrunk below this size.
    /// </summary>
    public double ChuMin { get; set; } = 10.2;
    public GlowLamp()
    {
        MinWidth = 60; MinHeight = 40;
        // Colours are looked up again on every Render, so a repaint is enough to follow the theme.
        ActualThemeVariantChanged += OnThemeDoi;
        // Den chi nghe nhip chung khi dang nam tren cay hien thi.
        AttachedToVisualTree += (_, _) => NhayDoi += OnNhip;
        // Unsubscribing on detach removes this lamp from the static event, so detached lamps stop
        // repainting and are no longer referenced by it.
        DetachedFromVisualTree += (_, _) => NhayDoi -= OnNhip;
    }
    /// <summary>
    /// Steady or unlit lamps look the same on every tick, so only lit blinking lamps repaint.
    /// </summary>
    private void OnNhip() { if (_den != null && _den.Nhay && _den.Status == ItemState.Bat) InvalidateVisual(); }
    private StatusRow? _den;
    /// <summary>
    /// The setter always invalidates, even when given the same row.
    /// </summary>
    internal StatusRow? LampState { get => _den; set { _den = value; InvalidateVisual(); } }
    // Co chu nho nhat da dung o lan ve gan nhat.
    public double FittedTextSize { get; private set; }
    /// <summary>
    /// Cheap poll: it repaints only when the row's version differs from the one last drawn.
    /// </summary>
    public void RefreshIfRevised() { if (_den != null && _den.PhienBan != _veLuc) InvalidateVisual(); }
    /// <summary>
    /// With infinite space the lamp asks for 110x72; otherwise it takes all the space it is
    /// offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 110 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 72 : availableSize.Height);

    private static string Fill(ItemColor color) => color switch
    {
        ItemColor.Vang => UiText.LampYellow(),
        ItemColor.Cam => UiText.LampOrange(),
        ItemColor.Do => UiText.LampRed(),
        _ => UiText.LampDefault(),
    };

    // Thu nho co chu tung buoc 0.25 cho vua khung, khong nho hon ChuMin.
    private FormattedText Fit(string text, double want, double maxW, FontWeight weight, IBrush brush)
    {
        // Starts at the wanted size but never below ChuMin; for example, want 9 gives 10.2 and no
        // shrinking.
        double size = Math.Max(ChuMin, want);
        var formatted = RenderHelpers.GetCachedFormattedText(text, size, brush, weight, null, 0);
        // Example: want 13, maxW 100, and text 120 wide at size 13, so the loop tries 12.75, 12.5
        // and so on until the text fits or the size reaches ChuMin.
        while (size > ChuMin && formatted.Width > maxW)
        {
            size = Math.Max(ChuMin, size - 0.25);
            formatted = RenderHelpers.GetCachedFormattedText(text, size, brush, weight, null, 0);
        }
        // Still too wide at the minimum size, so the text is built against maxW instead.
        if (formatted.Width > maxW) formatted = RenderHelpers.CreateFormattedTextAtWidth(text, size, brush, maxW, weight, null);
        // Keeps the smallest size used across the name and text calls of one render.
        FittedTextSize = Math.Min(FittedTextSize, size);
        return formatted;
    }

    public override void Render(DrawingContext g)
    {
        // The field is read once, so the whole pass uses a single row.
        var den = _den;
        if (den is null) return;
        // The version is recorded before the size check, so a lamp too small to draw still counts
        // as current.
        _veLuc = den.PhienBan;
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 18 || h < 18) return;
        // Reset here so the two Fit calls below can lower it; an early return keeps the previous
        // value.
        FittedTextSize = double.MaxValue;
        bool lightTheme = RenderHelpers.IsLightTheme(this);
        var rect = new Rect(0, 0, w, h);
        // Corner radius is 9% of the height, capped at 6: h=40 gives 3.6, and h=72 gives 6.
        double r = Math.Min(h * 0.09, 6);
        bool nhay = den.Status == ItemState.Bat;
        // A lit lamp is bright when it does not blink, or when it blinks and the shared phase is
        // bright; otherwise it shows the dim lit look.
        bool phaSang = nhay && (!den.Nhay || PhaSang);

        var mau = RenderHelpers.FindColorResource(this, Fill(den.Level));
        var trang = RenderHelpers.FindColorResource(this, UiText.SurfaceKey());
        var xam = RenderHelpers.FindColorResource(this, UiText.LampBackgroundKey());
        var xamVien = RenderHelpers.FindColorResource(this, UiText.LampBorderKey());
        var xamChu = RenderHelpers.FindColorResource(this, UiText.LampMutedBorderKey());
        var nen = RenderHelpers.FindColorResource(this, UiText.LampBlendKey());
        var nenVien = RenderHelpers.FindColorResource(this, UiText.LampDimKey());
        var vienMo = RenderHelpers.FindColorResource(this, UiText.LampIconKey());
        var chuMo = RenderHelpers.FindColorResource(this, UiText.LampTextKey());
        var nenNhan = RenderHelpers.FindColorResource(this, UiText.IconBackgroundKey());

        // Radial glow that fades from alpha 64 at the centre to 0 at the edge; it is used only on
        // the dark theme.
        IBrush Cart(Avalonia.Media.Color color) =>
            new RadialGradientBrush { Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative), GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative), RadiusX = new RelativeScalar(0.6, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.95, RelativeUnit.Relative), GradientStops = { new GradientStop(RenderHelpers.WithAlpha(color, 64), 0), new GradientStop(RenderHelpers.WithAlpha(color, 0), 1) } };
        Avalonia.Media.Color pir, mauTen, mauChu;
        // Set only on the dark theme in the bright phase, and passed on as the icon glow.
        Avalonia.Media.Color? hao = null;
        if (!lightTheme)
        {
            // Dark theme: a lit lamp gets a mau-tinted fill and border (stronger when bright), Tat
            // gets a plain grey card, and any other state gets a dashed border.
            if (nhay)
                RenderHelpers.DrawFilledBorder(g, rect, RenderHelpers.BlendColors(xam, mau, phaSang ? 0.10 : 0.05), RenderHelpers.BlendColors(xamVien, mau, phaSang ? 0.55 : 0.35), r);
            else if (den.Status == ItemState.Tat)
                RenderHelpers.DrawFilledBorder(g, rect, xam, xamChu, r);
            else
                RenderHelpers.DrawDashedBorder(g, rect, xam, xamChu, r);
            pir = phaSang ? RenderHelpers.BlendColors(mau, Colors.White, 0.14)
                : nhay ? RenderHelpers.BlendColors(vienMo, mau, 0.45)
                : den.Status == ItemState.Tat ? RenderHelpers.BlendColors(vienMo, nenVien, 0.4)
                : RenderHelpers.WithAlpha(vienMo, 115);
            if (phaSang) hao = mau;
            mauTen = phaSang ? mau
                : nhay ? RenderHelpers.BlendColors(vienMo, mau, 0.45)
                : den.Status == ItemState.Tat ? RenderHelpers.BlendColors(nenVien, nen, 0.3)
                : chuMo;
            mauChu = nhay ? RenderHelpers.BlendColors(mau, nen, 0.55) : chuMo;
        }
        else
        {
            // Light theme: a bright lamp fills the whole card with the adapted colour, and all
            // foreground uses its contrasting colour.
            var dac = RenderHelpers.AdaptForTheme(this, mau);
            if (phaSang)
            {
                g.DrawRectangle(RenderHelpers.ToBrush(dac), null, rect, r, r);
                var sang = RenderHelpers.GetContrastingColor(dac);
                mauChu = sang; mauTen = sang; pir = sang;
            }
            else if (nhay)
            {
                g.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.BlendColors(trang, dac, 0.18)), null, rect, r, r);
                double day = 2;
                // The 2 px pen is drawn on a rect deflated by half its width, so the stroke stays
                // inside the bounds.
                g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(dac), day, null, PenLineCap.Flat, PenLineJoin.Miter, 10), rect.Deflate(day / 2), r, r);
                pir = mauTen = mau;
                mauChu = nenVien;
            }
            else if (den.Status == ItemState.Tat)
            {
                RenderHelpers.DrawFilledBorder(g, rect, trang, xamVien, r);
                pir = vienMo; mauTen = nenVien; mauChu = chuMo;
            }
            else
            {
                RenderHelpers.DrawDashedBorder(g, rect, xam, xamVien, r);
                pir = RenderHelpers.WithAlpha(vienMo, 150); mauTen = chuMo; mauChu = chuMo;
            }
        }

        // Leaves 2 px on each side for text.
        double khungChu = w - 4;
        // Wanted sizes are min(15, 15.5% of h) and min(13, 12.5% of h); at h=72 that is 11.16 and
        // 9, and Fit raises 9 to ChuMin.
        var ten = Fit(den.Name, Math.Min(15, h * 0.155), khungChu, FontWeight.Bold, RenderHelpers.ToBrush(mauTen));
        var chu = Fit(den.Text, Math.Min(13, h * 0.125), khungChu, FontWeight.Normal, RenderHelpers.ToBrush(mauChu));
        // Chu nam sat day, ten nam ngay tren chu.
        double yChu = Math.Max(2, h - 2 - chu.Height);
        // The name sits 1 px above the text, and both are clamped to y >= 2.
        double yTen = Math.Max(2, yChu - 1 - ten.Height);
        // Icon height is half the lamp, or the room above the name less a 6% top margin and 2 px,
        // with a floor of 1; at h=72 and yTen=40 this is min(36, 33.68) = 33.68.
        double chieuHinh = Math.Max(1, Math.Min(h * 0.5, yTen - h * 0.06 - 2));
        var key = GaugeArtwork.GetIconName(den.Hinh);
        Geometry? geo = null;
        Rect goc = default;
        double side = chieuHinh * 1.45;
        if (key != null)
        {
            // The glyph is built at size 40; only its bounds' proportions matter, because it is
            // rescaled later.
            geo = RenderHelpers.CreateFormattedText(key, 40, Brushes.Black, FontWeight.SemiBold, RenderHelpers.AltFont, FontStretch.Condensed).BuildGeometry(new Point(0, 0))!;
            goc = geo.Bounds;
            // A wide glyph widens the box to its width at 40% of the icon height plus 55% padding,
            // capped at 86% of the lamp width.
            side = Math.Min(w * 0.86, Math.Max(side, goc.Width * chieuHinh * 0.4 / Math.Max(1, goc.Height) + chieuHinh * 0.55));
        }
        var iconRect = new Rect((w - side) / 2, h * 0.06, side, chieuHinh);
        // Status KhongCo outlines the icon with a 3-on, 2-off dash.
        var pirStyle = den.Status == ItemState.KhongCo ? new DashStyle([3, 2], 0) : null;
        if (!lightTheme)
        {
            // Dark theme: a rounded plate with radius 17% of the icon height, tinted when lit,
            // with a radial glow when bright.
            g.DrawRectangle(RenderHelpers.ToBrush(nhay ? RenderHelpers.BlendColors(nenNhan, mau, phaSang ? 0.07 : 0.04) : nenNhan), null, iconRect, chieuHinh * 0.17, chieuHinh * 0.17);
            if (phaSang) g.DrawRectangle(Cart(mau), null, iconRect, chieuHinh * 0.17, chieuHinh * 0.17);
            var vien = phaSang ? RenderHelpers.BlendColors(xamVien, mau, 0.55) : nhay ? RenderHelpers.BlendColors(xamChu, mau, 0.35) : RenderHelpers.BlendColors(xamChu, Colors.Black, 0.15);
            g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(vien), 0.9, pirStyle, PenLineCap.Flat, PenLineJoin.Miter, 10), iconRect, chieuHinh * 0.17, chieuHinh * 0.17);
        }
        else if (geo != null)
        {
            // Uses the same scale factor as TiepAn, so this frame wraps the drawn glyph plus
            // 30%/26% padding; the light theme draws no frame for vector art.
            double vua = Math.Min(iconRect.Height * 0.4 / Math.Max(1, goc.Height), iconRect.Width * 0.84 / Math.Max(1, goc.Width));
            double rongS = goc.Width * vua + chieuHinh * 0.30, caoS = goc.Height * vua + chieuHinh * 0.26;
            var mat = new Rect(iconRect.X + (iconRect.Width - rongS) / 2, iconRect.Y + (iconRect.Height - caoS) / 2, rongS, caoS);
            g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(pir), Math.Max(1.2, chieuHinh * 0.045), pirStyle, PenLineCap.Flat, PenLineJoin.Miter, 10), mat, caoS * 0.16, caoS * 0.16);
        }

        if (geo != null) TiepAn(g, geo, goc, iconRect, RenderHelpers.ToBrush(pir), hao);
        else NgoaiHinh(g, den.Hinh, iconRect, RenderHelpers.ToBrush(pir), hao);
        g.DrawText(ten, new Point((w - ten.Width) / 2, yTen));
        g.DrawText(chu, new Point((w - chu.Width) / 2, yChu));
    }

    private static void TiepAn(DrawingContext g, Geometry geo, Rect goc, Rect khung, IBrush brush, Avalonia.Media.Color? glow)
    {
        // Scales the glyph to the smaller of 40% of the box height and 84% of the box width;
        // Math.Max(1, ...) avoids dividing by zero-size bounds.
        double vua = Math.Min(khung.Height * 0.4 / Math.Max(1, goc.Height), khung.Width * 0.84 / Math.Max(1, goc.Width));
        // Moves the glyph centre to the origin, scales it, then moves it to the box centre.
        var matran = Matrix.CreateTranslation(-(goc.X + goc.Width / 2), -(goc.Y + goc.Height / 2))
                   * Matrix.CreateScale(vua, vua)
                   * Matrix.CreateTranslation(khung.X + khung.Width / 2, khung.Y + khung.Height / 2);
        using var _ = g.PushTransform(matran);
        if (glow != null)
        {
            // Two translucent halo strokes, alpha 34 and then 70, go under the fill; their widths
            // are in glyph units because they are drawn under the transform.
            g.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(glow.Value, 34)), goc.Height * 0.34, null, PenLineCap.Flat, PenLineJoin.Round, 10), geo);
            g.DrawGeometry(null, new Pen(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(glow.Value, 70)), goc.Height * 0.15, null, PenLineCap.Flat, PenLineJoin.Round, 10), geo);
        }
        g.DrawGeometry(brush, null, geo);
    }

    // Ve hinh vector tren luoi 64x64, co quang sang khi den dang sang.
    private static void NgoaiHinh(DrawingContext g, SystemKind key, Rect inset, IBrush brush, Avalonia.Media.Color? glow)
    {
        // Maps the 64-unit grid to 1.04 times the inset height, so the art slightly overflows the
        // inset. For example, a 30 px inset gives scale = 0.4875.
        double scale = inset.Height * 1.04 / 64;
        // Scale first, then translate, so grid point (32,32) lands on the inset centre.
        using var transform = g.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(inset.Center.X - 32 * scale, inset.Center.Y - 32 * scale));
        var list = LayHinh(key);
        if (glow != null)
        {
            // Halo passes add 8 and then 3.6 to each path's width before the normal pass.
            foreach (var item in list) Net(g, item, RenderHelpers.ToBrush(RenderHelpers.WithAlpha(glow.Value, 36)), 8);
            foreach (var item in list) Net(g, item, RenderHelpers.ToBrush(RenderHelpers.WithAlpha(glow.Value, 76)), 3.6);
        }
        foreach (var item in list) Net(g, item, brush, 0);
    }
    private static void Net(DrawingContext g, PathItem item, IBrush brush, double them)
    {
        // Filled items get an outline only during halo passes.
        if (item.IsFilled) { g.DrawGeometry(brush, them > 0 ? new Pen(brush, them, null, PenLineCap.Flat, PenLineJoin.Round) : null, item.Path); return; }
        // Halo passes force round caps and joins so the glow has no sharp corners.
        var cap = (item.DauTron || them > 0) ? PenLineCap.Round : PenLineCap.Flat;
        g.DrawGeometry(null, new Pen(brush, item.Day + them, null, cap, them > 0 ? PenLineJoin.Round : PenLineJoin.Miter, 3), item.Path);
    }

    /// <summary>
    /// Day is the stroke width; DauTron defaults to round caps.
    /// </summary>
    private sealed class PathItem { public Geometry Path = null!; public bool IsFilled; public double Day; public bool DauTron = true; }
    private static List<PathItem> LayHinh(SystemKind key)
    {
        // Paths are cached per SystemKind in a static map and shared by every lamp. The map is never
        // cleared.
        if (_hinh.TryGetValue(key, out var co)) return co;
        var ds = new List<PathItem>();
        foreach (var nt in GaugeArtwork.BuildLabels(key))
        {
            var gm = Geometry.Parse(nt.Text);
            // A transform is attached only when scale or offset differ from identity.
            if (nt.Scale != 1 || nt.Offset != 0)
                gm.Transform = new MatrixTransform(Matrix.CreateScale((double)nt.Scale, (double)nt.Scale) * Matrix.CreateTranslation(0, (double)nt.Offset));
            // IsTitle items are filled rather than stroked.
            ds.Add(new PathItem { Path = gm, IsFilled = nt.IsTitle, Day = nt.Day, DauTron = nt.DauTron });
        }
        // Nhom can nhan chu thi them chu vao giua hinh.
        if (GaugeArtwork.IsAbsCategory(key))
        {
            var gl = RenderHelpers.CreateFormattedText(UiText.AbsBadgeText(), 11.6, Brushes.Black, FontWeight.Bold, RenderHelpers.AltFont, FontStretch.Condensed).BuildGeometry(new Point(0, 0))!;
            // Centres the badge glyph's bounds on grid point (32,32).
            var r = gl.Bounds; gl.Transform = new MatrixTransform(Matrix.CreateTranslation(32 - r.X - r.Width / 2, 32 - r.Y - r.Height / 2));
            ds.Add(new PathItem { Path = gl, IsFilled = true });
        }
        // Every result is cached, including an empty list.
        _hinh[key] = ds;
        return ds;
    }
    private void OnThemeDoi(object? sender, EventArgs e) => InvalidateVisual();
}
