/*
 * Shows one diagnostics dashboard in two interchangeable layouts over a shared DashboardState: a
 * fixed 1360×620 canvas scaled by a LayoutTransformControl, and a compact vertically scrolling
 * stack used when the scale would fall below five sixths. Every lamp, gauge, tile, action bar and
 * footer is made through the Create methods, which record it in a list, so each reading is shown
 * by two controls and RefreshFromModel updates both sets after Model.Apply. Size changes pick the
 * layout and, for the canvas, its size and minimum font; the inner LayoutPanel then splits its
 * height into bands, places children on whole pixels and stores the band edge and title rectangles
 * its background painter draws. Clicks on the action bar or footer switch the main window to the
 * action tab and select a location there.
 */
using System;
using System.Collections.Generic;
using Mirovia.Preview;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using Avalonia.Controls.Primitives;
using Diagnostics;
using UiText = Resources.UiText;

namespace Views
{
    /// <summary>Tờ khai giả lập - cùng toạ độ dữ liệu, canvas cố định, phóng lay-out</summary>
    internal sealed class DashboardPanel : UserControl, IDashboardHost
    {
        /// <summary>
        /// Design size of the canvas; the scale is the smaller of the two ratios of actual size to
        /// this size.
        /// </summary>
        public const double DesignWidth = 1360, DesignHeight = 620;
        public const double CHU_TOI_THIEU = 10;
        /// <summary>Chữ nhỏ trên thiết kế</summary>
        public const double CHU_NHO_THIET_KE = 12;
        /// <summary>Tỉ lệ canvas dưới mức này thì chuyển sang lưới gọn</summary>
        public const double NGUONG_GAP = 5.0 / 6.0;
        /// <summary>Chữ sàn trên màn hình khi canvas phóng</summary>
        private const double CHU_SAN = 10.2;
        /// <summary>
        /// Stays 1 until the control first gets a non-empty size.
        /// </summary>
        public double ScaleFactor { get; private set; } = 1;
        /// <summary>Canvas dưới ngưỡng thì dùng lưới gọn cuộn dọc</summary>
        public bool GapGon { get; private set; }

        /// <summary>
        /// Fixed canvas panel; TinhTyLe sets its Width and Height in design units so that after
        /// scaling it fills the control.
        /// </summary>
        private readonly LayoutPanel _khung;
        /// <summary>Mô hình chung cho khung cố định lẫn lưới gọn</summary>
        internal readonly DashboardState Model = new DashboardState();
        /// <summary>
        /// Both layouts sit in the same grid cell; TinhTyLe shows one and hides the other.
        /// </summary>
        private readonly Grid _goc = new();
        private readonly LayoutTransformControl _rong = new();
        /// <summary>
        /// Horizontal scrolling is off so the compact stack is laid out at the viewer's width and
        /// its WrapPanels wrap.
        /// </summary>
        private readonly ScrollViewer _gon = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        /// <summary>
        /// These lists hold the controls of both layouts, filled by the Create methods, and are
        /// what RefreshFromModel walks.
        /// </summary>
        private readonly List<GlowLamp> _den = new();
        private readonly List<DongHoX> _kim = new();
        private readonly List<ValueTileControl> _o = new();
        private readonly List<SensorPanelControl> _muc = new();
        private readonly List<TilePanel> _hop = new();
        private readonly List<InfoBar> _ma = new();
        private readonly UniformGrid _gonDen = new();
        private readonly UniformGrid _gonKim = new();
        /// <summary>
        /// Read once at construction; it fixes the gauge order and the number of large gauges for
        /// the life of this control.
        /// </summary>
        private readonly bool _duong;

        public DashboardPanel()
        {
            // Must be set before LayoutPanel is built, because its constructor reads GaugeOrder,
            // which depends on this flag.
            _duong = global::App.Session.SessionConfig.TestDuong;        // khớp bảng đồng hồ lúc mở
            _khung = new LayoutPanel(this);

            _rong.Child = _khung;
            // Builds the compact stack after the canvas, so each list holds the canvas controls
            // first and the compact ones after.
            Dung();

            _goc.Children.Add(_rong);
            _goc.Children.Add(_gon);
            Content = _goc;
            // The layout is chosen again on every size change; nothing is chosen before the first
            // one.
            SizeChanged += (_, _) => TinhTyLe();
        }

        private void TinhTyLe()
        {
            var w = Bounds.Width; var h = Bounds.Height;
            // A zero or negative size leaves scale, layout and visibility unchanged.
            if (w <= 0 || h <= 0) return;
            // At 1224×600 the ratios are 0.9 and about 0.968, so the scale is 0.9, above the 5/6
            // threshold; at 1020×620 it is 0.75 and the compact stack is used.
            ScaleFactor = Math.Min(w / DesignWidth, h / DesignHeight);
            GapGon = ScaleFactor < NGUONG_GAP;
            _rong.IsVisible = !GapGon;
            _gon.IsVisible = GapGon;
            if (!GapGon)
            {
                _rong.LayoutTransform = new ScaleTransform(ScaleFactor, ScaleFactor);
                // lùi nguyên pixel ở phía lấp đầy canvas - không viền hở;
                // chữ sàn tính lại theo tỉ lệ mỗi lần đo
                _khung.Width = Math.Floor((w - 1) / ScaleFactor);
                // At 1224×600 and scale 0.9 this gives floor(1223/0.9)=1358 by floor(599/0.9)=665,
                // so the panel's shape follows the control rather than 1360×620.
                _khung.Height = Math.Floor((h - 1) / ScaleFactor);
                // Dividing the on-screen floor by the scale keeps text at least 10.2 pixels after
                // scaling; at 0.9 it is about 11.33 design units.
                _khung.ChuMin = CHU_SAN / ScaleFactor;
                return;
            }
            // bố cục dọc: đèn theo cột 112, kim tối thiểu hai cột
            double rong = w - 24;
            int n1 = _gonDen.Children.Count;
            // Rows come from how many 112-wide columns fit, then columns are spread evenly over
            // those rows: 9 lamps at 476 wide fit 4 columns, giving 3 rows and then 3 columns
            // instead of 4+4+1.
            int d1 = (int)Math.Ceiling((double)n1 / Math.Max(1, (int)(rong / 112)));
            _gonDen.Columns = (int)Math.Ceiling((double)n1 / d1);
            int n2 = _gonKim.Children.Count;
            // As many 150-wide gauge columns as fit, capped by the gauge count but never fewer
            // than two.
            _gonKim.Columns = Math.Max(2, Math.Min(n2, (int)(rong / 150)));
            double o = rong / _gonKim.Columns;
            // Each gauge row is as tall as a column is wide, capped at 230; 5 gauges at 476 wide
            // give 3 columns of about 158.7 and two rows, about 317.3 high.
            _gonKim.Height = Math.Ceiling((double)n2 / _gonKim.Columns) * Math.Min(o, 230);
        }

        /// <summary>Thứ tự kim - cờ TEST thêm kim tốc độ sau kim chính</summary>
        internal string[] GaugeOrder
        {
            get
            {
                // A new array on each call: five keys without the test flag, six with it, the
                // speed gauge coming right after the main gauge.
                if (!_duong) return new[] { UiText.GaugeKeyA(), UiText.GaugeKeyB(), UiText.MainGaugeKey(), UiText.GaugeKeyC(), UiText.GaugeKeyD() };
                return new[] { UiText.GaugeKeyA(), UiText.GaugeKeyB(), UiText.MainGaugeKey(), UiText.SpeedGaugeKey(), UiText.GaugeKeyC(), UiText.GaugeKeyD() };
            }
        }

        internal bool HasActiveSpeedGauge
        {
            get
            {
                // Gauges of both layouts are checked; IsEffectivelyVisible also counts hidden
                // ancestors, so only a speed gauge in the shown layout returns true.
                foreach (var d in _kim)
                    if (d.Source?.Key == UiText.SpeedGaugeKey() && d.IsEffectivelyVisible) return true;
                return false;
            }
        }

        /// <summary>
        /// Each Create method registers the new control for refresh; callers only add it to their
        /// own visual tree.
        /// </summary>
        internal GlowLamp CreateLamp(StatusRow cb) { var d = new GlowLamp { LampState = cb }; _den.Add(d); return d; }
        /// <summary>
        /// The gauge binds to the model needle found by key at creation time.
        /// </summary>
        internal DongHoX CreateGauge(string khoa) { var d = new DongHoX { Source = Model.FindNeedle(khoa) }; _kim.Add(d); return d; }
        internal ValueTileControl CreateModuleTile(MetricItem cb) { var c = new ValueTileControl { Reading = cb, IsFullLayout = true }; _o.Add(c); return c; }
        internal SensorPanelControl CreateHeaderTile() { var d = new SensorPanelControl { Source = Model }; _muc.Add(d); return d; }
        /// <summary>
        /// Action-bar clicks pass their bit index on, footer clicks pass -1, both through
        /// DatCoNhat.
        /// </summary>
        internal TilePanel CreateActionBar() { var h = new TilePanel { Board = Model }; h.ItemClicked = DatBit; _hop.Add(h); return h; }
        internal InfoBar CreateFooterButton() { var c = new InfoBar { Board = Model }; c.Clicked = XoaBit; _ma.Add(c); return c; }
        internal void ForwardAction(int bit) => DatCoNhat(bit);

        private void DatBit(int bit) => DatCoNhat(bit);

        private void XoaBit() => DatCoNhat(-1);

        private void DatCoNhat(int bit)
        {
            // Does nothing unless the hosting top level is the main window.
            if (TopLevel.GetTopLevel(this) is not Mirovia.Preview.MainWindow wd) return;
            wd.SelectTab(UiText.ActionTabName());
            // The current view is checked after the tab switch, and a location is selected only if
            // it is a RecordGridView.
            if (wd.ManHien is RecordGridView mh) mh.SelectLocation(bit);
        }

        private void Dung()
        {
            // Compact layout, top to bottom: lamp grid, gauge grid, two titled wrap sections,
            // action bar and footer.
            var panel = new StackPanel { Margin = new Thickness(12), Spacing = 10 };

            foreach (var cb in Model.Dials)
            {
                var d = CreateLamp(cb);
                // Lamp height is fixed here; lamp and gauge column counts and the gauge grid
                // height are set later in TinhTyLe from the width.
                d.Height = 72;
                d.Margin = new Thickness(3);
                _gonDen.Children.Add(d);
            }
            panel.Children.Add(_gonDen);

            foreach (string khoa in GaugeOrder)
            {
                var d = CreateGauge(khoa); d.Margin = new Thickness(4);
                _gonKim.Children.Add(d);
            }
            panel.Children.Add(_gonKim);

            panel.Children.Add(TieuDe(UiText.PrimarySectionTitle()));
            var con = new WrapPanel();
            var cha = CreateHeaderTile();
            cha.Width = 352; cha.Height = 76; cha.Margin = new Thickness(3);
            con.Children.Add(cha);
            foreach (var cb in Model.PrimaryGauges)
            {
                var c = CreateModuleTile(cb);
                c.Width = 172; c.Height = 76; c.Margin = new Thickness(3);
                con.Children.Add(c);
            }
            panel.Children.Add(con);

            panel.Children.Add(TieuDe(UiText.SecondarySectionTitle()));
            var hx = new WrapPanel();
            foreach (var cb in Model.SecondaryGauges)
            {
                var c = CreateModuleTile(cb);
                c.Width = 172; c.Height = 76; c.Margin = new Thickness(3);
                hx.Children.Add(c);
            }
            panel.Children.Add(hx);

            var hop = CreateActionBar();
            // Row height and minimum tile width for the action bar in compact mode.
            hop.CaoHang = 56;
            hop.RongToiThieu = 172;
            panel.Children.Add(hop);

            var ma = CreateFooterButton();
            ma.Height = 40;
            panel.Children.Add(ma);

            _gon.Content = panel;
        }

        private static TextBlock TieuDe(string chu)
        {
            var t = new TextBlock { Text = chu };
            t.Margin = new Thickness(3, 4, 0, 0);
            // The style class from resources gives the section-title look.
            t.Classes.Add(UiText.SectionTitleClass());
            return t;
        }

        /// <summary>Nạp ảnh đang chẩn đoán - làm mới đèn, kim và các ô</summary>
        void IDashboardHost.Refresh(SpeedTestSession s) => RefreshFromModel(s);
        public void RefreshFromModel(SpeedTestSession ke)
        {
            // Without a reading, the model and every control are left as they were.
            if (ke.Reading == null) return;
            // The model is updated first so that every refresh call below reads the new values.
            Model.Apply(ke.Reading, ke.Meter);
            foreach (var d in _den) d.RefreshIfRevised();
            foreach (var d in _kim) d.Refresh();
            foreach (var c in _o) c.RefreshIfChanged();
            foreach (var c in _muc) { c.RefreshIfSourceChanged(); c.InvalidateOnAlarm(); }
            foreach (var h in _hop) h.UpdateTiles();
            foreach (var c in _ma) c.InvalidateIfChanged();
        }

        /// <summary>Panel cố định trong hộp 1360×620 - san chữ pixel-snap</summary>
        private sealed class LayoutPanel : Panel, IDashboardSlot
        {
            private readonly DashboardPanel _v;
            private readonly SensorPanelControl _muc;
            private readonly TilePanel _hop;
            private readonly InfoBar _ma;
            /// <summary>
            /// Background painter, added as the first child so lamps, gauges and tiles draw over
            /// it.
            /// </summary>
            private readonly RenderHostControl _nen;
            private readonly List<GlowLamp> _den = new();
            /// <summary>
            /// Gauges keyed by gauge key so Bit can place them in GaugeOrder.
            /// </summary>
            private readonly Dictionary<string, DongHoX> _kim = new();
            private readonly List<ValueTileControl> _n1 = new();
            private readonly List<ValueTileControl> _n2 = new();
            /// <summary>
            /// Title text and rectangle from the last Ot pass, drawn by Ve.
            /// </summary>
            private readonly List<KeyValuePair<string, Rect>> _tieuDe = new();
            /// <summary>
            /// Bottom edge of the lamp band, set in ArrangeOverride and used by Ve for the header
            /// fill and divider.
            /// </summary>
            private double _yHetDen;

            /// <summary>Cỡ chữ sàn - canvas phóng thì lùi pixel cũng không nhỏ hơn</summary>
            public double ChuMin = 10.2;
            /// <summary>Cỡ chữ cuối cùng của tiêu đề sau khi san pixel</summary>
            public double FinalLabelSize { get; private set; } = CHU_NHO_THIET_KE;

            public LayoutPanel(DashboardPanel v)
            {
                _v = v;
                _nen = new RenderHostControl(Ve);
                Children.Add(_nen);
                foreach (var cb in v.Model.Dials)
                {
                    var d = v.CreateLamp(cb);
                    _den.Add(d);
                    Children.Add(d);
                }
                // Keys come from the same flag that Bit later reads, so every key Bit looks up is
                // present in the dictionary.
                for (int i = 0; i < v.GaugeOrder.Length; i++)
                {
                    var d = v.CreateGauge(v.GaugeOrder[i]);
                    _kim[v.GaugeOrder[i]] = d;
                    Children.Add(d);
                }
                _muc = v.CreateHeaderTile();
                Children.Add(_muc);
                foreach (var cb in v.Model.PrimaryGauges) { var c = v.CreateModuleTile(cb); _n1.Add(c); Children.Add(c); }
                foreach (var cb in v.Model.SecondaryGauges) { var c = v.CreateModuleTile(cb); _n2.Add(c); Children.Add(c); }
                _hop = v.CreateActionBar();
                Children.Add(_hop);
                _ma = v.CreateFooterButton();
                Children.Add(_ma);
            }

            protected override Size MeasureOverride(Size s)
            {
                // Children are measured at a fixed 200×200, since ArrangeOverride gives them their
                // real sizes.
                foreach (Control c in Children) c.Measure(new Size(200, 200));
                // Takes the whole offered size; an unbounded dimension falls back to the design
                // size.
                return new Size(double.IsInfinity(s.Width) ? DesignWidth : s.Width,
                    double.IsInfinity(s.Height) ? DesignHeight : s.Height);
            }

            /// <summary>Xếp cứng theo tỉ lệ tờ khai - số + tiêu đề chiếm trọn vạch</summary>
            protected override Size ArrangeOverride(Size s)
            {
                double w = s.Width, h = s.Height;
                // chữ luôn theo ChuMin đã lùi pixel
                foreach (Control c in Children)
                {
                    // The minimum font is pushed to every lamp and gauge before placing them.
                    if (c is GaugeControlBase den) den.ChuMin = ChuMin;
                    if (c is GlowLamp dj) dj.ChuMin = ChuMin;
                    if (c is DongHoX kim) kim.ChuMin = ChuMin;
                }
                _hop.ChuMin = ChuMin;
                // Bands top to bottom: lamps, gauges taking the remainder, tiles, action bar,
                // footer. At h=620 they are 62, 273, 180 and 68, and the footer gets the remaining
                // 37.
                double dau = Math.Max(40, Math.Round(h * 0.10));     // hàng đèn
                double la1 = Math.Round(h * 0.29);
                double la2 = Math.Round(h * 0.11);                    // 70/620
                double mep = Math.Round(h * 0.06);                    // 38/620
                double bit = h - dau - la1 - la2 - mep;
                _nen.Arrange(new Rect(s));
                double y = 0;
                Dat(new Rect(0, y, w, dau)); y += dau; _yHetDen = y;
                Bit(new Rect(0, y, w, bit)); y += bit;
                Ot(new Rect(0, y, w, la1)); y += la1;
                _hop.Arrange(new Rect(0, y, w, la2)); y += la2;
                // The footer takes whatever height is left, at least 1.
                _ma.Arrange(new Rect(0, y, w, System.Math.Max(1, h - y)));    // mép dưới
                // The background is repainted because the band edge and title rectangles were just
                // recomputed.
                _nen.InvalidateVisual();
                return s;
            }

            /// <summary>Đèn xếp lưới theo vạch - vạch hẹp thì xếp thành nhiều hàng</summary>
            private void Dat(Rect r)
            {
                double khe = 5;
                int n = _den.Count;
                // Columns that fit at 110 wide, clamped to 1..n, then rebalanced over the rows; 9
                // lamps at 1358 wide give one row of 9, each (1358-50)/9≈145.3 wide.
                int cot = Math.Max(1, Math.Min(n, (int)(r.Width / 110)));
                int hang = (int)Math.Ceiling((double)n / cot);
                cot = (int)Math.Ceiling((double)n / hang);
                double w = (r.Width - khe * (cot + 1)) / cot;
                double h = (r.Height - khe * (hang + 1)) / hang;
                for (int i = 0; i < n; i++)
                {
                    int x = i % cot, y = i / cot;
                    // Origins are rounded and sizes floored so lamps land on whole pixels.
                    _den[i].Arrange(new Rect(r.X + Math.Round(khe + x * (w + khe)),
                        r.Y + Math.Round(khe + y * (h + khe)), Math.Floor(w), Math.Floor(h)));
                }
            }

            /// <summary>Đồng hồ xếp một hàng căn giữa - bốn kim nhỏ, kim lớn to hơn</summary>
            private void Bit(Rect r)
            {
                double w = r.Width, h = r.Height;
                double ke = 6;
                // The large diameter fits both the height and one 5.2th of the width; small gauges
                // are 0.62 of it and gaps 0.07.
                double d = Math.Min(h - ke * 2, (w - ke * 2) / 5.2);
                double dNho = d * 0.62;
                double khe = d * 0.07;
                int so = _v._duong ? 2 : 1;      // kim lớn: kim chính, thêm kim tốc độ khi TEST
                // Four small gauges, one or two large and a gap between each pair. At 1358×273
                // with one large gauge: d≈258.85, small≈160.49, gap≈18.12, total≈973.3, so the row
                // starts near x=192.4.
                double rong = 4 * dNho + so * d + (so + 3) * khe;
                if (rong > w - ke * 2)
                {
                    // When too wide, all sizes shrink by the same factor so the row exactly fits.
                    double t = (w - ke * 2) / rong;
                    d *= t; dNho *= t; khe *= t; rong = w - ke * 2;
                }
                double x = r.X + (w - rong) / 2;
                double yTrenCung = r.Y + (h - d) / 2;
                // Small gauges start lower so their bottoms line up with the large ones.
                double yMep = yTrenCung + d - dNho;    // mép đáy kim nhỏ thẳng hàng kim lớn
                foreach (string khoa in _v.GaugeOrder)
                {
                    bool lon = khoa == UiText.MainGaugeKey() || khoa == UiText.SpeedGaugeKey();
                    double cd = lon ? d : dNho;
                    _kim[khoa].Arrange(new Rect(x, lon ? yTrenCung : yMep, cd, cd));
                    x += cd + khe;
                }
            }

            /// <summary>Ô thường - hai hàng, mỗi hàng có tiêu đề vẽ phía trên</summary>
            private void Ot(Rect r)
            {
                double w = r.Width, h = r.Height;
                double khe = 8;
                _tieuDe.Clear();
                double chu = Math.Max(CHU_NHO_THIET_KE, ChuMin);          // lùi pixel tiêu đề
                {
                    // Title row height: sample text measured at the title font size, plus 3.
                    double c2 = RenderHelpers.CreateFormattedText(UiText.TitleSampleText(), chu, Brushes.Black, FontWeight.Bold, null, FontStretch.Normal).Height + 3;
                    int n1 = _n1.Count;
                    int n2 = _n2.Count;
                    // The difference in counts is how many columns the header tile spans in the
                    // first row, so both rows share one column grid.
                    int cach = n2 - n1;
                    double chieuCao = (h - khe * 3 - c2 * 2) / 2;     // mỗi hàng: tiêu đề + số
                    double ruong = n2 > 0 ? (w - khe * (n2 + 1)) / n2 : 0;
                    // Outside 2..4 the header spans two columns and widths come from n1+2 columns.
                    // Example: n1=4, n2=7 gives a span of 3 and width (1358-64)/7≈184.9; n1=n2=6
                    // gives a span of 2 over eight columns.
                    if (cach < 2 || cach > 4) { cach = 2; ruong = (w - khe * (n1 + cach + 1)) / (n1 + cach); }
                    // mép cột san về pixel nguyên; gốc x mỗi cột tính lại từ chỉ số
                    Func<int, double> gx = i => Math.Round(khe + i * (ruong + khe));
                    // Right edge of column i, so a tile's width is this minus the left edge of the
                    // first column it covers.
                    Func<int, double> mx = i => Math.Round(khe + i * (ruong + khe) + ruong);
                    double y0 = Math.Floor(chieuCao);
                    // First-row tiles start one gap and one title height down; second-row tiles
                    // one tile height, gap and title further.
                    double y1 = Math.Round(khe + c2);
                    double y2 = Math.Round(khe + c2 + chieuCao + khe + c2);
                    // The header spans columns 0 to span-1; primary tiles follow from column span,
                    // secondary tiles fill the second row from column 0.
                    _muc.Arrange(new Rect(r.X + gx(0), r.Y + y1, mx(cach - 1) - gx(0), y0));
                    // Header content size is capped by tile height and by 0.6 of a column width.
                    _muc.FixedSize = Math.Min(y0, ruong * 0.6);
                    for (int i = 0; i < n1; i++) _n1[i].Arrange(new Rect(r.X + gx(cach + i), r.Y + y1, mx(cach + i) - gx(cach + i), y0));
                    for (int i = 0; i < n2; i++) _n2[i].Arrange(new Rect(r.X + gx(i), r.Y + y2, mx(i) - gx(i), y0));
                    _tieuDe.Add(new KeyValuePair<string, Rect>(UiText.PrimarySectionTitle(),
                        new Rect(r.X + gx(0) + 2, r.Y + khe, w - khe * 2, c2)));
                    _tieuDe.Add(new KeyValuePair<string, Rect>(UiText.SecondarySectionTitle(),
                        new Rect(r.X + gx(0) + 2, r.Y + y2 - c2, w - khe * 2, c2)));
                }
                // Ve draws the titles at this same size, so they match the height measured above.
                FinalLabelSize = chu;
            }

            /// <summary>
            /// Before the first arrange the band edge is 0 and no titles are stored, so only the
            /// background fill shows.
            /// </summary>
            private void Ve(DrawingContext dc, Size s)
            {
                // nền, dải đèn phía trên và vạch ngăn
                var nen = RenderHelpers.FindColorResource(this, UiText.BackgroundColorKey());
                dc.DrawRectangle(RenderHelpers.ToBrush(nen), null, new Rect(s), 0, 0);
                dc.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.HeaderColorKey())), null,
                    new Rect(0, 0, s.Width, _yHetDen), 0, 0);
                var vach = RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.DividerColorKey()));
                // Drawn half a pixel up so the one-pixel pen covers a single pixel row at the band
                // edge.
                dc.DrawLine(new Pen(vach, 1), new Point(0, _yHetDen - 0.5), new Point(s.Width, _yHetDen - 0.5));
                // tiêu đề vẽ THẲNG tại ô vị trí - cùng phép cộng chỉ số của cột bên dưới, không dựa lề panel
                foreach (var t in _tieuDe)
                    RenderHelpers.DrawAlignedText(dc, t.Key, FinalLabelSize, RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.TitleColorKey())), t.Value,
                        RenderHelpers.HorizontalAlign.Trai, FontWeight.Bold, null);
            }
        }
    }
}
