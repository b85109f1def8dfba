/*
 * Plots power and torque against engine speed from a TorqueChart built from a PowerCurve. Render
 * fills the background and, if the chart carries a message, shows only that message centered.
 * Otherwise it draws a grid with four bands, power labels on the left, torque labels on the right
 * and rpm marks below, then both series through Paint. The chart object supplies normalisation and
 * label text; this control maps normalised values into a plot area inside fixed margins.
 */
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
    /// <summary>
    /// Starts from a chart built with a null curve, so Render has an object before any curve is
    /// loaded.
    /// </summary>
    private TorqueChart _bd = TorqueChart.CreateFromEngine(null!);

    internal TorqueChart Curve => _bd;

    public void LoadCurve(PowerCurve curve)
    {
        _bd = TorqueChart.CreateFromEngine(curve);
        InvalidateVisual();
    }

    internal void SetCurve(TorqueChart chart)
    {
        // A null chart falls back to the same null-curve chart used at construction.
        _bd = chart ?? TorqueChart.CreateFromEngine(null!);
        InvalidateVisual();
    }

    public override void Render(DrawingContext g)
    {
        double w = Bounds.Width, h = Bounds.Height;
        SmallestFontUsed = double.MaxValue;
        g.DrawRectangle(RenderHelpers.FindBrushResource(this, UiText.BcX()), null, new Rect(0, 0, w, h));
        // Controls smaller than 80 by 60 get only the background.
        if (w < 80 || h < 60) return;
        var bieu = _bd;
        var nen = RenderHelpers.FindBrushResource(this, UiText.BDa());
        var vien = RenderHelpers.FindBrushResource(this, UiText.BDA());
        var mau = RenderHelpers.FindBrushResource(this, UiText.BDC());
        var muc = RenderHelpers.FindBrushResource(this, UiText.BDd());
        double dInside = FitFontSize(14), tit = FitFontSize(12.7), d2f = FitFontSize(18);
        // A non-null message replaces the whole plot; it is wrapped and centered within 10 units
        // of each side.
        if (bieu.ChuTrong != null)
        {
            var waitTT = RenderHelpers.CreateFormattedText(bieu.ChuTrong, dInside, nen, FontWeight.Normal, null, FontStretch.Normal);
            waitTT.MaxTextWidth = Math.Max(1, w - 20); waitTT.TextAlignment = Avalonia.Media.TextAlignment.Center;
            g.DrawText(waitTT, new Point(10, (h - waitTT.Height) / 2));
            return;
        }
        // Fixed margins leave room for the axis labels: 56 on each side, 30 above and 52 below. A
        // 400 by 300 control gets a 288 by 218 plot.
        double left = 56, right = 56, top = 30, bottom = 52;
        double vungW = w - left - right, vungH = h - top - bottom;
        if (vungW < 20 || vungH < 20) return;
        Func<double, double> X = rpm => left + bieu.NormalizeRpm(rpm) * vungW;
        // The Y axis is inverted: normalised 0 maps to the bottom edge and 1 to the top. With
        // top=30, vungH=200 and a normalised value of 0.25, the point is at 30+150=180.
        Func<double, double> Yk = kw => top + (vungH - bieu.NormalizeKw(kw) * vungH);
        Func<double, double> Yn = nm => top + (vungH - bieu.NormalizeNm(nm) * vungH);
        var grid = new Pen(RenderHelpers.FindBrushResource(this, UiText.BcZ()), 1);
        // Draws five lines at quarters of the plot height, top first, each labelled by index.
        // NhanKw and NhanNm therefore need at least five entries.
        for (int i = 0; i <= 4; i++)
        {
            // Rounding and then adding 0.5 puts the 1-wide line on a single pixel row instead of
            // blurring it across two.
            double y = Math.Round(top + vungH * i / 4d) + 0.5;
            g.DrawLine(grid, new Point(left, y), new Point(w - right, y));
            var ft1 = RenderHelpers.CreateFormattedText(bieu.NhanKw[i], tit, mau, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft1, new Point(4, y - ft1.Height / 2));
            var ft2 = RenderHelpers.CreateFormattedText(bieu.NhanNm[i], tit, muc, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft2, new Point(w - right + 6, y - ft2.Height / 2));
        }
        foreach (int mark in bieu.MocRpm)
        {
            double x = Math.Round(X(mark)) + 0.5;
            g.DrawLine(grid, new Point(x, top), new Point(x, top + vungH));
            var ft = RenderHelpers.CreateFormattedText(mark.ToString(), tit, nen, FontWeight.Normal, null, FontStretch.Normal);
            g.DrawText(ft, new Point(x - ft.Width / 2, top + vungH + 4));
        }
        g.DrawLine(new Pen(nen), new Point(left, top + vungH), new Point(w - right, top + vungH)); // trục rpm
        g.DrawText(RenderHelpers.CreateFormattedText(UiText.rE(), tit, mau, FontWeight.Normal, null, FontStretch.Normal), new Point(4, 6));
        g.DrawText(RenderHelpers.CreateFormattedText(UiText.Wj(), tit, muc, FontWeight.Normal, null, FontStretch.Normal), new Point(w - right + 6, 6));
        g.DrawText(RenderHelpers.CreateFormattedText(bieu.NhanRpm, tit, nen, FontWeight.Normal, null, FontStretch.Normal), new Point(w - right + 6, top + vungH + 4));
        // Power is plotted first, and torque is drawn over it.
        Paint(g, bieu.Diem, X, Yk, mau, true);
        Paint(g, bieu.Diem, X, Yn, muc, false);
        // With CoDinh set, the title is large and bold and a dashed vertical line marks RpmDinh.
        // Otherwise the title uses the plain message size and no marker is drawn.
        if (bieu.CoDinh)
        {
            g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuDinh, d2f, vien, w - left - 12, FontWeight.Bold, null), new Point(left + 6, 4));
            // vạch rpm mặc định: nét đứt [4,2]
            double xd = X(bieu.RpmDinh);
            g.DrawLine(new Pen(mau, 1, new DashStyle(new double[] { 4, 2 }, 0)), new Point(xd, top), new Point(xd, top + vungH));
        }
        else g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuDinh, dInside, nen, w - left - 12, FontWeight.Normal, null), new Point(left + 6, 6));
        // The footer sits 22 above the bottom edge, inside the bottom margin.
        g.DrawText(RenderHelpers.CreateFormattedTextAtWidth(bieu.ChuChan, tit, nen, w - left - 12, FontWeight.Normal, null), new Point(left + 6, h - 22));
    }

    /// <summary>
    /// Places each point at its rpm and at its power when coVien is true, otherwise at its torque.
    /// Only DuMau points are filled and joined, in list order. Other points are hollow rings that
    /// break nothing, so the line runs straight past them.
    /// </summary>
    private static void Paint(DrawingContext g, List<ChartPoint> points, Func<double, double> X, Func<double, double> Y, IBrush mau, bool coVien)
    {
        var duongChon = new List<Point>();
        var outline = new Pen(mau, 1.2);
        foreach (var point in points)
        {
            var tt = new Point(X(point.Rpm), Y(coVien ? point.Kw : point.Nm));
            if (point.DuMau) { duongChon.Add(tt); g.DrawEllipse(mau, null, tt, 3.2, 3.2); }
            else g.DrawEllipse(null, outline, tt, 2.8, 2.8);
        }
        // A line needs at least two sampled points; a single one stays a dot.
        if (duongChon.Count > 1)
        {
            var geo = new StreamGeometry(); using (var gc = geo.Open())
            {
                gc.BeginFigure(duongChon[0], false);
                for (int i = 1; i < duongChon.Count; i++) gc.LineTo(duongChon[i]);
                gc.EndFigure(false);
            }
            g.DrawGeometry(null, new Pen(mau, 2.2, lineJoin: PenLineJoin.Round), geo);
        }
    }
}
