using System;
using System.Collections.Generic;
using App.Session;
using Avalonia;
using Avalonia.Media;
using Diagnostics;
using FlashTool;
using UiText = Resources.UiText;

namespace Views;

/// <summary>
/// Biểu đồ công suất (kW) và mô-men (Nm) theo vòng tua; điểm đủ mẫu được nối thành đường,
/// điểm thiếu mẫu chỉ vẽ vòng rỗng.
/// </summary>
internal sealed class TorqueCurveChart : GaugeControlBase
{
    private TorqueChart _bd = TorqueChart.CreateFromEngine(null!);

    internal TorqueChart Curve => _bd;

    public void LoadCurve(PowerCurve c)
    {
        _bd = TorqueChart.CreateFromEngine(c);
        InvalidateVisual();
    }

    internal void SetCurve(TorqueChart c)
    {
        _bd = c ?? TorqueChart.CreateFromEngine(null!);
        InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        double d = Bounds.Width, e = Bounds.Height;
        // Reset so that FitFontSize records only the sizes used in this pass.
        SmallestFontUsed = double.MaxValue;
        g.DrawRectangle(RenderHelpers.FindBrushResource(this, UiText.BcX()), null, new Rect(0, 0, d, e));
        // Below 80×60 only the background is drawn.
        if (d < 80 || e < 60) return;
        var bieu = _bd;
        var nen = RenderHelpers.FindBrushResource(this, UiText.BDa());
        var vien = RenderHelpers.FindBrushResource(this, UiText.BDA());
        var mau = RenderHelpers.FindBrushResource(this, UiText.BDC());
        var muc = RenderHelpers.FindBrushResource(this, UiText.BDd());
        double dInside = FitFontSize(14), tit = FitFontSize(12.7), d2f = FitFontSize(18);
        // A ChuTrong message replaces the whole chart: it is centred and nothing else is drawn.
        if (bieu.ChuTrong != null)
        {
            var waitTT = RenderHelpers.CreateFormattedText(bieu.ChuTrong, dInside, nen, FontWeight.Normal, null, FontStretch.Normal);
            waitTT.MaxTextWidth = Math.Max(1, d - 20); waitTT.TextAlignment = Avalonia.Media.TextAlignment.Center;
            g.DrawText(waitTT, new Point(10, (e - waitTT.Height) / 2));
            return;
        }
        // The 56 px side margins hold the kW and Nm scale labels. The bottom 52 px hold the rpm
        // labels and the footer text.
        double l = 56, rj = 56, t = 30, b2 = 52;
        double vungW = d - l - rj, vungH = e - t - b2;
        if (vungW < 20 || vungH < 20) return;
        Func<double, double> X = rpm => l + bieu.NormalizeRpm(rpm) * vungW;
        // The Y axis is inverted: normalised 0 maps to the bottom edge and 1 to the top. With
        // t=30, vungH=200 and a normalised value of 0.25, the point is at 30+150=180.
        Func<double, double> Yk = kw => t + (vungH - bieu.NormalizeKw(kw) * vungH);
        Func<double, double> Yn = nm => t + (vungH - bieu.NormalizeNm(nm) * vungH);
        var grid = new Pen(RenderHelpers.FindBrushResource(this, UiText.BcZ()), 1);
        for (int o = 0; o <= 4; o++)
        {
            // Rounding plus 0.5 centres the 1 px line on a pixel row, so it stays sharp instead of
            // blurring across two rows.
            double y = Math.Round(t + vungH * o / 4d) + 0.5;
            g.DrawLine(grid, new Point(l, y), new Point(d - rj, y));
            // NhanKw and NhanNm are read at indexes 0..4, so each needs at least five labels.
            // Index 0 goes on the top grid line.
            var ft1 = RenderHelpers.CreateFormattedText(bieu.NhanKw[o], tit, mau, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft1, new Point(4, y - ft1.Height / 2));
            var ft2 = RenderHelpers.CreateFormattedText(bieu.NhanNm[o], tit, muc, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft2, new Point(d - rj + 6, y - ft2.Height / 2));
        }
        foreach (int r in bieu.MocRpm)
        {
            double x = Math.Round(X(r)) + 0.5;
            g.DrawLine(grid, new Point(x, t), new Point(x, t + vungH));
            var ft = RenderHelpers.CreateFormattedText(r.ToString(), tit, nen, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft, new Point(x - ft.Width / 2, t + vungH + 4));
        }
        g.DrawLine(new Pen(nen), new Point(l, t + vungH), new Point(d - rj, t + vungH)); // trục rpm
        g.DrawText(RenderHelpers.CreateFormattedText(UiText.rE(), tit, mau, FontWeight.Normal, null, FontStretch.Normal), new Point(4, 6));
        g.DrawText(RenderHelpers.CreateFormattedText(UiText.Wj(), tit, muc, FontWeight.Normal, null, FontStretch.Normal), new Point(d - rj + 6, 6));
        g.DrawText(RenderHelpers.CreateFormattedText(bieu.NhanRpm, tit, nen, FontWeight.Normal, null, FontStretch.Normal), new Point(d - rj + 6, t + vungH + 4));
        // The kW series is drawn first and the Nm series over it. The bool selects which value of
        // each point is plotted.
        Paint(g, bieu.Diem, X, Yk, mau, true);
        Paint(g, bieu.Diem, X, Yn, muc, false);
        if (bieu.CoDinh)
        {
            g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuDinh, d2f, vien, d - l - 12, FontWeight.Bold, null), new Point(l + 6, 4));
            // vạch rpm mặc định: nét đứt [4,2]
            double xd = X(bieu.RpmDinh);
            g.DrawLine(new Pen(mau, 1, new DashStyle(new double[] { 4, 2 }, 0)), new Point(xd, t), new Point(xd, t + vungH));
        }
        else g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuDinh, dInside, nen, d - l - 12, FontWeight.Normal, null), new Point(l + 6, 6));
        g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuChan, tit, nen, d - l - 12, FontWeight.Normal, null), new Point(l + 6, e - 22));
    }

    private static void Paint(DrawingContext c, List<ChartPoint> dt, Func<double, double> X, Func<double, double> Y, IBrush mau, bool coVien)
    {
        var duongChon = new List<Point>();
        var outline = new Pen(mau, 1.2);
        foreach (var v in dt)
        {
            var tt = new Point(X(v.Rpm), Y(coVien ? v.Kw : v.Nm));
            // Only fully sampled points go into the line. Unsampled points get a hollow ring, and
            // the line runs straight past them.
            if (v.DuMau) { duongChon.Add(tt); c.DrawEllipse(mau, null, tt, 3.2, 3.2); }
            else c.DrawEllipse(null, outline, tt, 2.8, 2.8);
        }
        // A line needs two points, so a single sampled point shows only as a dot.
        if (duongChon.Count > 1)
        {
            var geo = new StreamGeometry(); using (var gc = geo.Open())
            {
                gc.BeginFigure(duongChon[0], false);
                for (int i = 1; i < duongChon.Count; i++) gc.LineTo(duongChon[i]);
                gc.EndFigure(false);
            }
            c.DrawGeometry(null, new Pen(mau, 2.2, lineJoin: PenLineJoin.Round), geo);
        }
    }
}
