/*
 * Lays out a top bar whose first child is a background host, followed by five or six content
 * children located by fixed index, with the tabs inside a HangTabPanel at index 2. ComputeLayout
 * runs in both measure and arrange, caps the width at the window's client width, and stores every
 * child's rect in fields that ArrangeOverride then applies. The tabs share the bar's own row when
 * the room between the left item and the right-hand controls exceeds their total width plus 150.
 * Otherwise they wrap into rows below and the bar grows taller. HangTabPanel does no layout of its
 * own and only places its children into the TabRects that ThanhTren writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Diagnostics;
using UiText = Resources.UiText;

namespace Mirovia.Preview
{
    // ---------------------------------------------------------------
    // THANH TRÊN: tab nằm chung hàng khi đủ chỗ,
    // nếu không thì xuống các hàng bên dưới.
    // ---------------------------------------------------------------
    public sealed class ThanhTren : Panel
    {
        /// <summary>
        /// Fixed metrics: outer margin, gap between items, bar row height, height of each wrapped
        /// tab row, and the square size of the right-hand button.
        /// </summary>
        public const double LE = 14, KHE = 8, HANG = 46, HANG_TAB = 38, NUT = 32;
        private readonly RenderHostControl _nen;
        /// <summary>
        /// Rects computed by ComputeLayout and applied by ArrangeOverride, all in this panel's
        /// coordinates.
        /// </summary>
        private Rect _hieu, _xe, _tab, _kn, _gd, _ngat;
        /// <summary>
        /// Total bar height; it stays HANG on one row and grows by HANG_TAB for each wrapped tab
        /// row.
        /// </summary>
        private double _cao = HANG;
        public bool MotHang { get; private set; } = true;

        public ThanhTren()
        {
            _nen = new RenderHostControl(DrawBackground);
            Children.Add(_nen);
        }

        /// <summary>
        /// Child 0 is always the background host added in the constructor, so index maps to
        /// Children[index + 1].
        /// </summary>
        private Control ChildAt(int index) => Children[index + 1];

        private void ComputeLayout(double width)
        {
            // Indexes 0 to 4 are read below, so with fewer children the previous rects are left as
            // they were.
            if (Children.Count < 6) return;
            // Không rộng hơn cửa sổ chứa
            var dinh = TopLevel.GetTopLevel(this);
            if (dinh != null && dinh.ClientSize.Width > 0) width = Math.Min(width, dinh.ClientSize.Width);
            // An unconstrained measure makes DesiredSize give the natural widths that every width
            // choice below relies on.
            foreach (Control con in Children) con.Measure(Size.Infinity);
            // The button is placed from the right edge and centred vertically: (46 - 32) / 2 = 7.
            _gd = new Rect(width - LE - NUT, (HANG - NUT) / 2, NUT, NUT);
            double trPhai = _gd.X - KHE;
            _ngat = default;
            // The optional sixth content child takes its natural width just left of the button,
            // but only when visible; otherwise _ngat stays empty.
            if (Children.Count >= 7 && ChildAt(5).IsVisible)
            {
                double ngatWidth = ChildAt(5).DesiredSize.Width;
                _ngat = new Rect(trPhai - ngatWidth, (HANG - NUT) / 2, ngatWidth, NUT);
                trPhai = _ngat.X - KHE;
            }
            double w2 = width * 0.30;
            double w3 = Math.Min(w2, ChildAt(3).DesiredSize.Width);
            // Right-aligned against the remaining edge, capped at 30% of the width, never left of
            // the margin; its height of 30 gives y = 8.
            _kn = new Rect(Math.Max(LE, trPhai - w3), (HANG - 30) / 2, w3, 30);
            double wl = width * 0.30;
            double wHieu = Math.Min(wl, ChildAt(0).DesiredSize.Width + 8);
            _hieu = new Rect(LE, 0, wHieu, HANG);
            // Tab space runs from 18 past the left item to one gap before the right control.
            double x0 = _hieu.Right + 18;
            double x1 = _kn.X - KHE;
            var mem = (HangTabPanel)ChildAt(2);
            var rongTab = new List<double>();
            double tongRongTab = 0;
            foreach (Control tab in mem.Children)
            {
                // Each tab is capped at the full inner width so a single tab can still fit on a
                // wrapped row.
                double w = Math.Min(tab.DesiredSize.Width, Math.Max(1, width - LE * 2));
                rongTab.Add(w);
                tongRongTab += w + KHE;
            }
            // Example: x0 = 132, x1 = 700 and three tabs of 100 give tongRongTab = 324. Since 568
            // >= 474, the tabs share the row, right-aligned to end at x1, and ChildAt(1) gets 700
            // - 324 - 132 = 244 px.
            bool oMot = x1 - x0 >= tongRongTab + 150;
            _xe = new Rect(x0, 0, Math.Max(0, (oMot ? x1 - tongRongTab : x1) - x0), HANG);
            double x = oMot ? x1 - tongRongTab : LE;
            double y = oMot ? 0 : HANG;
            var moi = new List<Rect>();
            for (int i = 0; i < rongTab.Count; i++)
            {
                // A tab moves to a new row when it would pass the right margin, but never when it
                // is first on its row, so an over-wide tab is still placed.
                if (!oMot && x > LE && x + rongTab[i] > width - LE) { x = LE; y += HANG_TAB; }
                moi.Add(new Rect(x, y, rongTab[i], oMot ? HANG : HANG_TAB));
                x += rongTab[i] + KHE;
            }
            _cao = oMot || rongTab.Count == 0 ? HANG : y + HANG_TAB;
            bool doi = moi.Count != mem.TabRects.Count;
            // Rects are compared with the previous ones so the tab panel is re-arranged only when
            // a tab actually moved, even though this runs on every measure and arrange.
            for (int i = 0; !doi && i < moi.Count; i++) doi = moi[i] != mem.TabRects[i];
            mem.TabRects = moi;
            if (doi) mem.InvalidateArrange();
            // HangTabPanel covers the whole bar from origin (0,0), so TabRects given in this
            // panel's coordinates land unchanged.
            _tab = new Rect(0, 0, width, _cao);
            MotHang = oMot;
            // Measured again, now limited to the space left for it.
            ChildAt(1).Measure(new Size(_xe.Width, HANG));
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // An infinite width falls back to 1366 so the bar still gets a finite layout.
            double width = double.IsInfinity(availableSize.Width) ? 1366 : availableSize.Width;
            ComputeLayout(width);
            return new Size(width, _cao);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Recomputed with the final width, which can differ from the width used in measure.
            ComputeLayout(finalSize.Width);
            if (Children.Count < 6) return finalSize;
            _nen.Arrange(new Rect(0, 0, finalSize.Width, _cao));
            double hHieu = ChildAt(0).DesiredSize.Height;
            ChildAt(0).Arrange(new Rect(_hieu.X, (HANG - hHieu) / 2, _hieu.Width, hHieu));
            ChildAt(1).Arrange(new Rect(_xe.X, (HANG - ChildAt(1).DesiredSize.Height) / 2, _xe.Width, Math.Min(HANG, ChildAt(1).DesiredSize.Height)));
            ChildAt(2).Arrange(_tab);
            ChildAt(3).Arrange(_kn);
            ChildAt(4).Arrange(_gd);
            // When hidden, ChildAt(5) receives the empty _ngat rect.
            if (Children.Count >= 7) ChildAt(5).Arrange(_ngat);
            return new Size(finalSize.Width, _cao);
        }

        private void DrawBackground(DrawingContext g, Size size)
        {
            g.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.BcY())), null, new Rect(size));
            // The half-pixel offset keeps the 1 px bottom line on a single pixel row.
            g.DrawLine(new Pen(RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.BcZ())), 1), new Point(0, size.Height - 0.5), new Point(size.Width, size.Height - 0.5));
        }
    }

    /// <summary>
    /// Measures its tabs without limits and reports zero size, leaving all positioning to ThanhTren
    /// through TabRects.
    /// </summary>
    public sealed class HangTabPanel : Panel
    {
        internal List<Rect> TabRects = new List<Rect>();
        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (Control child in Children) child.Measure(Size.Infinity);
            return new Size(0, 0);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Children beyond the end of TabRects get a zero rect.
            for (int i = 0; i < Children.Count; i++) Children[i].Arrange(i < TabRects.Count ? TabRects[i] : new Rect(0, 0, 0, 0));
            return finalSize;
        }
    }
}
