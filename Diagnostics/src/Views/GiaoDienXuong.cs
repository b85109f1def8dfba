/*
 * Provides two self-drawn gauge controls. TaskListView draws a card with a header and one row per
 * step: a state circle, the step name, and, for the running step, a highlight and an elapsed-time
 * bar. When not every row fits, ComputeRows picks a window of rows that keeps the running step in
 * view. BuocHienThay and GetRowRect call ComputeRows again with the current height, so they agree
 * with what Render draws at that height. ProgressBarView draws a pill-shaped bar filled to a
 * clamped fraction with centred text, and redraws only when the value or text visibly changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using App.Session;
using Diagnostics;
using UiText = Resources.UiText;

namespace Views
{
    /// <summary>Thứ tự công việc hôm nay: tình trạng chạy từng bước ngay trong panel, kèm thẻ tiến độ tự vẽ.</summary>
    internal sealed class TaskListView : GaugeControlBase
    {
        /// <summary>
        /// While rows are cut off, Render appends the running position and the step count to this
        /// header.
        /// </summary>
        public string TieuDe = UiText.BoS();
        private IList<StepInfo> _ds = new List<StepInfo>();
        /// <summary>
        /// -1 means no step is running; an index outside the list is also treated as none by
        /// BuocHienThay.
        /// </summary>
        private int _viTri = -1;
        /// <summary>
        /// _dau, _soHien and _cao are outputs of ComputeRows: the first shown step, the number of
        /// rows shown, and the row height.
        /// </summary>
        private int _dau;
        private int _soHien;
        private double _cao;

        /// <summary>
        /// Stores the list and index as given and schedules a redraw; the row window is recomputed
        /// when drawing.
        /// </summary>
        public void SetItems(IList<StepInfo> steps, int runningIndex) { _ds = steps; _viTri = runningIndex; InvalidateVisual(); }

        /// <summary>Chiều cao cần để hiện <paramref name="count"/> việc.</summary>
        public static double ContentHeight(int count) => 32 + System.Math.Max(1, count) * 28 + 10;

        /// <summary>
        /// Fits rows into height: 32 for the header, 4 to 10 below. Row height is the space
        /// shared over all steps, kept within 28..54. Example: height=182 with 5 steps gives 28 per row
        /// and 5 rows shown.
        /// </summary>
        private void ComputeRows(double height)
        {
            // A null or empty list shows no rows; the row height of 28 keeps GetRowRect finite.
            int stepCount = _ds == null ? 0 : _ds.Count;
            if (stepCount == 0) { _dau = 0; _soHien = 0; _cao = 28; return; }
            // Row height divides the space left below the 32 px header and the 10 px bottom
            // padding.
            double available = System.Math.Max(0, height - 32 - 10);
            double rowHeight = System.Math.Min(54, System.Math.Max(28, available / stepCount));
            // The row count uses only 4 px of bottom padding plus 0.5 of slack, so once rows hit
            // the 28 minimum a short panel shows fewer rows than steps.
            int rowsShown = System.Math.Max(0, System.Math.Min(stepCount, (int)System.Math.Floor((height - 32 - 4 + 0.5) / rowHeight)));
            int firstRow = 0;
            if (rowsShown < stepCount && _viTri >= 0)
            {
                // The running step becomes the second row when three or more rows show, otherwise
                // the first, and the window is then clamped inside the list. Example: height 120,
                // 6 steps, running index 4 gives row height 28, rowsShown = floor(84.5 / 28) = 3
                // and firstRow 3, so steps 3 to 5 show.
                firstRow = _viTri - (rowsShown >= 3 ? 1 : 0);
                firstRow = System.Math.Max(0, System.Math.Min(stepCount - rowsShown, firstRow));
            }
            _dau = firstRow; _soHien = rowsShown; _cao = rowHeight;
        }

        /// <summary>Việc đang chạy có nằm trong các dòng đang hiện hay không.</summary>
        public bool BuocHienThay { get { ComputeRows(Bounds.Height); return _viTri < 0 || _viTri >= _ds.Count || _viTri >= _dau && _viTri < _dau + _soHien; } }

        /// <summary>Ô của dòng việc thứ <paramref name="index"/>.</summary>
        public Rect GetRowRect(int index) { ComputeRows(Bounds.Height); return new Rect(4, 32 + (index - _dau) * _cao, Bounds.Width - 9, _cao - 2); }

        public override void Render(DrawingContext g)
        {
            double rong = Bounds.Width, cao = Bounds.Height;
            // Below 30 px in either direction nothing is drawn, not even the card.
            if (rong < 30 || cao < 30) return;
            SmallestFontUsed = double.MaxValue;
            // Nền card
            RenderHelpers.DrawFilledBorder(g, new Rect(0, 0, rong, cao), ThemeColor(UiText.BcY()), ThemeColor(UiText.BcZ()), 7);
            // An empty list leaves only the card.
            if (_ds.Count == 0) return;

            double leftPad = 13;
            double firstRowY = 32;        // y của dòng đầu — phải khớp với ComputeRows
            ComputeRows(cao);
            double cH = _cao;
            string dau = TieuDe;
            // Example: with 6 steps and running index 4 the header becomes the title, a separator,
            // 5, a separator and 6; with no running step the middle piece is empty.
            if (_soHien < _ds.Count) dau = dau + UiText.aad() + (_viTri >= 0 && _viTri < _ds.Count ? (_viTri + 1) + UiText.aC() : UiText.Empty2()) + _ds.Count;
            var fd = RenderHelpers.GetCachedFormattedText(dau, FitFontSize(12), RenderHelpers.ToBrush(ThemeColor(UiText.BDB())), FontWeight.Bold, null, 0);
            g.DrawText(fd, new Point(leftPad, 11));

            // Circle radius is 29% of the row height, about 8.1 at the 28 px minimum.
            double r = cH * 0.29;
            for (int i = _dau; i < _dau + _soHien && i < _ds.Count; i++)
            {
                var step = _ds[i];
                double y = firstRowY + (i - _dau) * cH;
                // The highlight needs both the running index and the DangLam state, so a step at
                // _viTri in any other state is not highlighted.
                bool dh = i == _viTri && step.Trang == StepState.DangLam;

                // Tô nền cho việc đang làm
                if (dh)
                    g.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.WithAlpha(ThemeColor(UiText.BDC()), 34)), null, new Rect(4, y, rong - 9, cH - 2), 5, 5);

                // Biểu tượng: vòng tròn + ký hiệu trạng thái
                double tamX = leftPad + r, tamY = y + cH / 2;
                // Dat and BoQua get a filled circle with a symbol; DangLam and every other state
                // get an outlined circle with the 1-based step number.
                Color cVong; string glyph; bool doNen = false;
                switch (step.Trang)
                {
                    case StepState.Dat: cVong = ThemeColor(UiText.BDD()); glyph = UiText.aG(); doNen = true; break;
                    case StepState.BoQua: cVong = ThemeColor(UiText.BDB()); glyph = UiText.Vi(); doNen = true; break;
                    case StepState.DangLam: cVong = ThemeColor(UiText.BDC()); glyph = (i + 1).ToString(); break;
                    default: cVong = ThemeColor(UiText.BcZ()); glyph = (i + 1).ToString(); break;
                }
                if (doNen) g.DrawEllipse(RenderHelpers.ToBrush(cVong), null, new Point(tamX, tamY), r, r);
                // The outline stroke scales with the radius but never drops below 1.4.
                g.DrawEllipse(null, new Pen(RenderHelpers.ToBrush(cVong), System.Math.Max(1.4, r * 0.16)), new Point(tamX, tamY), r, r);
                RenderHelpers.DrawTextCentered(g, RenderHelpers.GetCachedFormattedText(glyph, System.Math.Max(9, cH * 0.30), RenderHelpers.ToBrush(doNen ? ThemeColor(UiText.BDH()) : ThemeColor(dh ? UiText.BDA() : UiText.BDa())), FontWeight.Bold, null, 0), new Point(tamX, tamY));

                // Nhãn
                double xc = tamX + r + 9;
                // The label starts 9 px right of the circle and stops 10 px from the right edge;
                // it is bold only on the highlighted row.
                RenderHelpers.DrawAlignedText(g, step.Name, FitFontSize(12.7), RenderHelpers.ToBrush(ThemeColor(dh ? UiText.BDA() : UiText.BDa())), new Rect(xc, y, rong - xc - 10, cH), RenderHelpers.HorizontalAlign.Trai, dh ? FontWeight.Bold : FontWeight.Normal, null);

                // Thanh thời gian trong dòng
                if (dh && step.GiuGiay > 0)
                {
                    // The bar leaves 14 px at the right.
                    double dt = rong - xc - 14;
                    double barHeight = System.Math.Max(2.5, cH * 0.075);
                    double ly = y + cH - barHeight - 5;
                    // The track colour depends on whether the light or the dark theme is active.
                    g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(RenderHelpers.IsLightTheme(this) ? UiText.Bcz() : UiText.BcZ())), null, new Rect(xc, ly, dt, barHeight), barHeight / 2, barHeight / 2);
                    // The ratio is capped at 1, and the GiuGiay > 0 check above keeps the division
                    // defined. Example: TichGiay 15, GiuGiay 60, dt 200 gives a 50 px fill.
                    double fillWidth = dt * System.Math.Min(1, step.TichGiay / step.GiuGiay);
                    if (fillWidth > 1) g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(UiText.BDD())), null, new Rect(xc, ly, fillWidth, barHeight), barHeight / 2, barHeight / 2);
                }
            }
        }
    }

    /// <summary>Thanh tiến độ bo tròn, kèm chữ ở giữa.</summary>
    internal sealed class ProgressBarView : GaugeControlBase
    {
        private double _phan;
        private string _chu = UiText.Empty2();

        public void SetProgress(double fraction, string text)
        {
            // The fraction is clamped to 0..1; a change below 0.002 with the same text skips the
            // redraw.
            fraction = System.Math.Max(0, System.Math.Min(1, fraction));
            if (System.Math.Abs(fraction - _phan) < 0.002 && text == _chu) return;
            // Null text is stored as the empty piece so Render's Length check works.
            _phan = fraction; _chu = text ?? UiText.Empty2();
            InvalidateVisual();
        }

        public override void Render(DrawingContext g)
        {
            double rong = Bounds.Width, cao = Bounds.Height;
            // Nothing is drawn below 10 px wide or 6 px high.
            if (rong < 10 || cao < 6) return;
            SmallestFontUsed = double.MaxValue;
            // A radius of half the height makes the ends fully round.
            double r = cao / 2;
            var khung = new Rect(0, 0, rong, cao);
            g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(UiText.BcY())), null, khung, r, r);
            double dai = rong * _phan;
            // The fill is at least as wide as the height so its rounded ends form. Example: width
            // 200, height 20 and 5% give 10, drawn as 20. A fill of 2 px or less is not drawn.
            if (dai > 2) g.DrawRectangle(RenderHelpers.ToBrush(ThemeColor(UiText.BDD())), null, new Rect(0, 0, System.Math.Max(dai, cao), cao), r, r);
            // Deflating by half a pixel keeps the 1 px border inside the bounds and on whole
            // pixels.
            g.DrawRectangle(null, new Pen(RenderHelpers.ToBrush(ThemeColor(UiText.BcZ())), 1), khung.Deflate(0.5), r, r);
            // The text is centred, so the fill reaches it only past the midpoint; its colour
            // switches once the fraction exceeds 0.62.
            if (_chu.Length > 0)
                RenderHelpers.DrawTextCentered(g, RenderHelpers.GetCachedFormattedText(_chu, FitFontSize(cao * 0.52), RenderHelpers.ToBrush(ThemeColor(_phan > 0.62 ? UiText.BDH() : UiText.BDA())), FontWeight.Bold, null, 0), khung.Center);
        }
    }

}
