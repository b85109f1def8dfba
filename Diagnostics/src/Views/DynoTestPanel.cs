/*
 * Builds and refreshes a measuring dashboard. It has a header band with source, vehicle,
 * calibration, error and recording info; a row of needles and eight value tiles, which a torque
 * curve chart can replace; a step table with a vehicle card; and a step card with skip, retry,
 * Dyno and end buttons. The constructor only creates the controls. UpdateLayoutMode, run on
 * SizeChanged, places them in a two-column grid, or in one scrolling column below NGUONG_HEP, and
 * FitTableHeight and UpdateCarCardVisibility re-fit sizes when parts resize. A host passes the
 * current SpeedTestSession to UpdateView, which stores it in _p for the button handlers and pushes
 * its readings into every part. Ending needs two clicks within four seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Session;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Diagnostics;
using FlashTool;
using Mirovia.Preview;
using UiText = Resources.UiText;

namespace Views
{
    /// <summary>
    /// Màn đo: dải nguồn + xe, lưới kim, ô giá trị, bảng bước, thẻ xe và thẻ bước với các nút thao tác.
    /// Hẹp hơn NGUONG_HEP thì xếp một cột.
    /// </summary>
    internal sealed class DynoTestPanel : UserControl, IDashboardHost
    {
        /// <summary>
        /// Widths strictly below this value use the one-column layout; a width of exactly 1000
        /// still gets the two-column layout.
        /// </summary>
        public const double NGUONG_HEP = 1000.0;
        /// <summary>
        /// Read once in the constructor; it selects the per-needle column weights, and so which
        /// needles exist at all.
        /// </summary>
        private readonly bool _duong;
        /// <summary>
        /// Set through ShowDynoRecord; while non-null it is loaded into the chart instead of the
        /// running session's curve.
        /// </summary>
        private PowerCurve _dynoThu;
        /// <summary>
        /// The runner that was stopped through this panel's end button; while it is still the
        /// session's runner, UpdateView keeps showing the ended state.
        /// </summary>
        private SessionRecorder _bomKet;
        /// <summary>
        /// The runner seen on the previous UpdateView; when the session's runner changes, the Dyno
        /// view, end confirmation and end button are reset.
        /// </summary>
        private SessionRecorder _bomTruoc;
        private SpeedTestSession _p;

        /// <summary>
        /// Null until the first layout pass with a positive width, so the first UpdateLayoutMode
        /// always rebuilds the grid; IsNarrow reports false until then.
        /// </summary>
        private bool? _hep;
        public bool IsNarrow => _hep ?? false;
        // Layout cơ sở
        private readonly Grid _goc = new();
        private readonly ScrollViewer _cuonNgoai = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        private readonly Border _dai = new();
        private readonly Border _theBuoc = new();
        /// <summary>
        /// Kept so UpdateLayoutMode can rearrange the step card's grid and its two stacks between a
        /// side-by-side and a stacked arrangement.
        /// </summary>
        private readonly Grid _gThe;
        private readonly StackPanel _traiThe;
        private readonly StackPanel _phaiThe;

        // Dải: nguồn + xe
        private readonly WrapPanel _daiHang = new WrapPanel { Orientation = Orientation.Horizontal };
        private readonly TextBlock _nguon = new() { FontWeight = FontWeight.Bold, FontSize = 12.7 };
        private readonly TextBlock _xe = new() { FontWeight = FontWeight.Bold, FontSize = 14 };
        private readonly TextBlock _hc = new() { FontWeight = FontWeight.Bold, FontSize = 12.7 };
        private readonly TextBlock _rec = new() { FontWeight = FontWeight.Bold, FontSize = 12.7 };
        private readonly TextBlock _phu = new() { FontSize = 12.7 };
        private readonly Border _nhanNguon = new() { Padding = new Thickness(10, 4) };
        private readonly Button _ttXe = new Button();
        private readonly Button _loi = new Button();

        // Bảng
        private readonly TaskListView _bang = new TaskListView();
        // Cột trái: bảng + thẻ xe
        private readonly Grid _cotTrai = new Grid { RowDefinitions = new RowDefinitions(UiText.BGb()) };
        private readonly Border _xeNho = new Border();
        private readonly TextBlock _xnTieuDe = new();
        /// <summary>
        /// Seven label/value rows, matching the loop in the constructor and the seven entries read
        /// from VehicleReport.BuildReportRows in UpdateView.
        /// </summary>
        private readonly TextBlock[] _xnNhan = new TextBlock[7];
        private readonly TextBlock[] _xnGtri = new TextBlock[7];

        // Phải: lưới kim + lưới ô giá trị
        private readonly Grid _phai = new Grid();
        private readonly Grid _kimLuoi = new Grid();
        private readonly UniformGrid _oLuoi = new UniformGrid { Columns = 4, Rows = 2 };
        private readonly List<DongHoX> _kim = new();
        private readonly List<Needle> _xemKim = new();
        /// <summary>
        /// _xemO, _o and _oDn are filled together in AddTile, so index i in each refers to the same
        /// tile; UpdateView walks them by that shared index.
        /// </summary>
        private readonly List<ValueTileControl> _o = new();
        private readonly List<MetricItem> _xemO = new();
        private readonly List<string[]> _oDn = new(); // khoá, đơn vị nguồn, đơn vị hiển thị

        // Thẻ bước + nút + Dyno
        private readonly TextBlock _tenBuoc = new TextBlock();
        private readonly TextBlock _huongDan = new TextBlock();
        private readonly TextBlock _goiY = new TextBlock();
        private readonly ProgressBarView _tien = new ProgressBarView { Height = 26 };
        private readonly Button _boQua = new Button { Content = UiText.BoH() };
        private readonly Button _lamLai = new Button { Content = UiText.Boh() };
        private readonly Button _ketThuc = new Button { Content = UiText.BoI() };
        private readonly Button _nutDyno = new Button { Content = UiText.Boi() };
        private readonly TorqueCurveChart _dynoX = new TorqueCurveChart { IsVisible = false, Margin = new Thickness(4) };
        /// <summary>
        /// MinValue lets the first unforced RefreshDyno pass the one-second throttle.
        /// </summary>
        private DateTime _dynoLuc = DateTime.MinValue;
        private bool _hienDyno;
        private readonly List<StepInfo> _ds = new List<StepInfo>();
        /// <summary>
        /// MinValue means the end button is not armed; otherwise it holds the time of the first
        /// click.
        /// </summary>
        private DateTime _xacNhan = DateTime.MinValue;

        /// <summary>
        /// Children are added to _goc here without any row or column definitions; their placement
        /// happens on the first SizeChanged through UpdateLayoutMode.
        /// </summary>
        public DynoTestPanel()
        {
            _duong = SessionConfig.TestDuong;

            _dai.Classes.Add(UiText.BDx());
            _nhanNguon.Padding = new Thickness(10, 4);
            _nhanNguon.VerticalAlignment = VerticalAlignment.Center;
            _nguon.FontWeight = FontWeight.Bold;
            _nguon.FontSize = 12.7;
            _nhanNguon.Child = _nguon;
            _xe.FontWeight = FontWeight.Bold;
            _xe.FontSize = 14;
            _xe.VerticalAlignment = VerticalAlignment.Center;
            _hc.FontWeight = FontWeight.Bold;
            _hc.FontSize = 12.7;
            _hc.VerticalAlignment = VerticalAlignment.Center;
            _hc.Classes.Add(UiText.BDn());
            _rec.FontWeight = FontWeight.Bold;
            _rec.FontSize = 12.7;
            _rec.VerticalAlignment = VerticalAlignment.Center;
            foreach (Button nutPhanXe in new[] { _ttXe, _loi })
            {
                nutPhanXe.Classes.Add(UiText.BdA());
                nutPhanXe.VerticalAlignment = VerticalAlignment.Center;
            }
            _ttXe.Content = UiText.BoJ();
            _ttXe.Click += OnVehicleInfoClick;
            _loi.Click += OnErrorsClick;
            foreach (Control mucTren in new Control[] { _nhanNguon, _xe, _hc, _ttXe, _loi, _rec })
            {
                mucTren.Margin = new Thickness(0, 4, 14, 4);
                _daiHang.Children.Add(mucTren);
            }
            _phu.FontSize = 12.7;
            _phu.Classes.Add(UiText.BDZ());
            _phu.TextTrimming = TextTrimming.CharacterEllipsis;
            var dai = new StackPanel
            {
                Margin = new Thickness(14, 6, 14, 6),
                Spacing = 2,
                Children = { _daiHang, _phu }
            };
            _dai.Child = dai;

            // One weight per entry of AxisPresets.KIM_TRAM, chosen by _duong; each weight becomes
            // a star width, so weights 2 and 1 split the row two thirds to one third.
            var nhanTuKim = AxisPresets.GetColumnWidths(_duong);
            for (int viTriKim = 0; viTriKim < AxisPresets.KIM_TRAM.Length; viTriKim++)
            {
                // A skipped needle gets neither a column nor a Needle object, so SoKim and
                // CoKimTocDo depend on these weights.
                if (nhanTuKim[viTriKim] <= 0f) continue; // kim có hệ số 0 thì không tạo
                Needle xemKim = CreateNeedle(AxisPresets.KIM_TRAM[viTriKim]);
                _kimLuoi.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(nhanTuKim[viTriKim], GridUnitType.Star)));
                var dong = new DongHoX { Source = xemKim, Margin = new Thickness(4) };
                // Uses the running count rather than viTriKim so columns stay contiguous: with
                // weights 2, 0, 1 the two created needles go to columns 0 and 1.
                Grid.SetColumn(dong, _kim.Count);
                _kim.Add(dong);
                _kimLuoi.Children.Add(dong);
            }

            // Eight tiles fill the 4x2 wide grid or the 2x4 narrow grid exactly; tile order here
            // is the order of the shared lists.
            AddTile(UiText.qd(), UiText.aJq(), UiText.qE(), UiText.nP());
            AddTile(UiText.Qi(), UiText.aJr(), UiText.an(), UiText.nP());
            AddTile(UiText.QI(), UiText.Boj(), UiText.an(), UiText.nP());
            AddTile(UiText.qB(), UiText.WY(), UiText.qb(), UiText.HO());
            AddTile(UiText.qL(), UiText.BoK(), UiText.ql(), UiText.HO());
            AddTile(UiText.QZ(), UiText.aoM(), UiText.Qy(), UiText.HO());
            AddTile(UiText.Qn(), UiText.aoj(), UiText.WG(), UiText.nP());
            AddTile(UiText.Qu(), UiText.aok(), UiText.WG(), UiText.nP());
            _phai.RowDefinitions = new RowDefinitions(UiText.Bok());
            _phai.Children.Add(_kimLuoi);
            Grid.SetRow(_oLuoi, 1);
            _phai.Children.Add(_oLuoi);
            // Dyno phủ cả lưới kim lẫn lưới ô
            Grid.SetRowSpan(_dynoX, 2);
            _phai.Children.Add(_dynoX);

            // Thẻ bước
            _theBuoc.Classes.Add(UiText.BDY());
            _tenBuoc.FontSize = 18;
            _tenBuoc.FontWeight = FontWeight.Bold;
            _tenBuoc.TextWrapping = TextWrapping.Wrap;
            _tenBuoc.Classes.Add(UiText.BDy());
            _huongDan.FontSize = 20;
            _huongDan.TextWrapping = TextWrapping.Wrap;
            _goiY.FontSize = 14;
            _goiY.TextWrapping = TextWrapping.Wrap;
            _goiY.Classes.Add(UiText.BDs());
            var traiThe = new StackPanel { Spacing = 4 };
            traiThe.Children.Add(_tenBuoc);
            traiThe.Children.Add(_huongDan);
            traiThe.Children.Add(_goiY);
            foreach (Button nutCuLi in new[] { _boQua, _lamLai, _nutDyno })
            {
                nutCuLi.Classes.Add(UiText.BdA());
            }
            _nutDyno.Classes.Add(UiText.BDy());
            _nutDyno.Click += OnDynoClick;
            _ketThuc.Classes.Add(UiText.Bda());
            _boQua.Click += OnSkipClick;
            _lamLai.Click += OnRetryClick;
            _ketThuc.Click += OnEndClick;
            var phaiThe = new StackPanel { Spacing = 8 };
            var nutTe = new WrapPanel();
            foreach (Control nut in new Control[] { _boQua, _lamLai, _nutDyno, _ketThuc })
            {
                nut.Margin = new Thickness(3);
                nutTe.Children.Add(nut);
            }
            phaiThe.Children.Add(_tien);
            phaiThe.Children.Add(nutTe);
            // In the wide layout the text stack sits in column 0 and the progress and buttons in
            // column 1; narrow mode moves the button stack under the text.
            var the = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BoL()), Margin = new Thickness(16, 10) };
            the.Children.Add(traiThe);
            Grid.SetColumn(phaiThe, 1);
            the.Children.Add(phaiThe);
            _theBuoc.Child = the;
            _gThe = the;
            _traiThe = traiThe;
            _phaiThe = phaiThe;

            // Bảng
            _bang.Margin = new Thickness(6);

            // Thẻ xe
            _xeNho.Classes.Add(UiText.BDY());
            _xeNho.Margin = new Thickness(6, 0, 6, 6);
            _xeNho.Padding = new Thickness(10, 7, 8, 8);
            var luoi = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(UiText.BFv()),
                RowDefinitions = new RowDefinitions(UiText.Bol()),
            };
            _xnTieuDe.FontSize = 12.7;
            _xnTieuDe.FontWeight = FontWeight.Bold;
            _xnTieuDe.Classes.Add(UiText.BDZ());
            _xnTieuDe.Margin = new Thickness(0, 0, 0, 2);
            Grid.SetColumnSpan(_xnTieuDe, 2);
            luoi.Children.Add(_xnTieuDe);

            // Row 0 holds the title spanning both columns, so pair i goes to row i + 1; values
            // wrap within a 230 wide column.
            for (int i = 0; i < 7; i++)
            {
                var nhan = new TextBlock { FontSize = 12.7, Margin = new Thickness(3, 1, 8, 1) };
                nhan.Classes.Add(UiText.BDn());
                var noiDung = new TextBlock { FontSize = 12.7, FontFamily = new FontFamily(UiText.Bfz()), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1), MaxWidth = 230 };
                Grid.SetRow(nhan, i + 1); Grid.SetRow(noiDung, i + 1); Grid.SetColumn(noiDung, 1);
                _xnNhan[i] = nhan; _xnGtri[i] = noiDung;
                luoi.Children.Add(nhan); luoi.Children.Add(noiDung);
            }
            _xeNho.Child = luoi;

            _cotTrai.Children.Add(_bang);
            Grid.SetRow(_xeNho, 1);
            _cotTrai.Children.Add(_xeNho);
            // The car card's room depends on the left column's height and width, so each resize
            // re-checks whether it fits.
            _cotTrai.SizeChanged += OnLeftColumnSizeChanged;

            // Xếp hình
            _goc.Children.Add(_dai);
            _goc.Children.Add(_cotTrai);
            _goc.Children.Add(_phai);
            _goc.Children.Add(_theBuoc);

            _cuonNgoai.Content = _goc;
            Content = _cuonNgoai;

            // The panel's own size picks the layout; the step card and band sizes feed the
            // narrow-mode table height, so their changes refit it.
            SizeChanged += OnSizeChanged;
            _theBuoc.SizeChanged += OnStepCardSizeChanged;
            _dai.SizeChanged += OnBandSizeChanged;
        }

        /// <summary>Tạo kim theo khoá.</summary>
        private Needle CreateNeedle(string khoa)
        {
            // Keys not matched by any earlier branch fall through to the last branch with the
            // scale axis; only the first branch passes a non-null final argument.
            Needle xemKim;
            if (khoa == UiText.Ni())
            {
                xemKim = new Needle(khoa, UiText.Bep(), UiText.Qg(), AxisPresets.CreateSpeedAxis(), UiText.vV());
            }
            else if (khoa == UiText.qd())
            {
                xemKim = new Needle(khoa, UiText.BeQ(), UiText.qE(), AxisPresets.CreateRatioAxis(), null);
            }
            else if (khoa == UiText.QU())
            {
                xemKim = new Needle(khoa, UiText.Beq(), UiText.QQ(), AxisPresets.CreatePressureAxis(), null);
            }
            else if (khoa == UiText.QM())
            {
                xemKim = new Needle(khoa, UiText.Beo(), UiText.WG(), AxisPresets.CreateOffsetAxis(), null);
            }
            else
            {
                xemKim = new Needle(khoa, UiText.BoM(), UiText.QQ(), AxisPresets.CreateScaleAxis(), null);
            }
            // Registered in _xemKim so UpdateView can hand every needle to
            // DashboardState.UpdateNeedles in creation order.
            _xemKim.Add(xemKim);
            return xemKim;
        }

        /// <summary>Tạo ô giá trị (khoá, tên, đơn vị nguồn, đơn vị hiển thị mặc định).</summary>
        private void AddTile(string khoa, string ten, string donVi, string donViMacDinh)
        {
            // The display unit starts at the caller's default and is replaced only under
            // UnitConverter.IsMetric, when the source unit is in one of the two three-unit groups
            // below.
            string donViDung = donViMacDinh;
            if (UnitConverter.IsMetric && (donVi == UiText.QQ() || donVi == UiText.qE() || donVi == UiText.qb())) donViDung = UiText.HO();

            if (UnitConverter.IsMetric && (donVi == UiText.WG() || donVi == UiText.Qm() || donVi == UiText.ql())) donViDung = UiText.nP();

            // The tile shows a MetricItem with no value yet; UpdateView fills it with SetNumber on
            // each refresh.
            var xem = new MetricItem(khoa, ten, null);
            var o = new ValueTileControl { Reading = xem, IsFullLayout = false, Margin = new Thickness(3) };
            _xemO.Add(xem); _o.Add(o); _oDn.Add(new[] { khoa, donVi, donViDung });
            _oLuoi.Children.Add(o);
        }

        /// <summary>Đổi bố cục theo bề rộng: hẹp thì một cột, rộng thì hai cột.</summary>
        private void UpdateLayoutMode()
        {
            // Bounds.Width is zero or less before the first layout; returning then leaves _hep
            // null so a later call still builds the grid.
            double phanRong = Bounds.Width;
            if (phanRong <= 0) return;
            bool dcHep = phanRong < NGUONG_HEP;
            // Grid definitions and placements are rebuilt only when the mode flips; the size
            // adjustments after this block run on every call.
            if (_hep != dcHep)
            {
                _hep = dcHep;
                _goc.ColumnDefinitions.Clear();
                _goc.RowDefinitions.Clear();
                _gThe.ColumnDefinitions.Clear();

                if (!dcHep)
                {
                    _goc.ColumnDefinitions = new ColumnDefinitions(UiText.Bom());
                    _goc.RowDefinitions = new RowDefinitions(UiText.Bfe());
                    Place(_dai, 0, 0, 2);
                    Place(_cotTrai, 0, 1, 1);
                    Place(_phai, 1, 1, 1);
                    Place(_theBuoc, 0, 2, 2);
                    _gThe.ColumnDefinitions = new ColumnDefinitions(UiText.BoL());
                    Grid.SetColumn(_phaiThe, 1);
                    Grid.SetRow(_phaiThe, 0);
                    _gThe.RowDefinitions.Clear();
                    // In the wide layout everything must fit the viewport, so vertical scrolling
                    // is off and the step card height is derived from the panel height.
                    _cuonNgoai.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    _oLuoi.Columns = 4;
                    _oLuoi.Rows = 2;
                }
                else
                {
                    _goc.ColumnDefinitions = new ColumnDefinitions(UiText.aaf());
                    _goc.RowDefinitions = new RowDefinitions(UiText.Bfc());
                    Place(_dai, 0, 0, 1);
                    Place(_theBuoc, 0, 1, 1);
                    Place(_cotTrai, 0, 2, 1);
                    Place(_phai, 0, 3, 1);
                    _gThe.ColumnDefinitions = new ColumnDefinitions(UiText.aaf());
                    _gThe.RowDefinitions = new RowDefinitions(UiText.BoN());
                    Grid.SetColumn(_phaiThe, 0);
                    Grid.SetRow(_phaiThe, 2);
                    // The single column can be taller than the viewport, so the outer ScrollViewer
                    // scrolls vertically here.
                    _cuonNgoai.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    _oLuoi.Columns = 2;
                    _oLuoi.Rows = 4;
                }
            }

            if (dcHep)
            {
                _theBuoc.Height = double.NaN;
                // In a scrolling column star rows have no height to share, so the needle and tile
                // area gets a fixed 596 height instead.
                _phai.Height = 596;
                _phai.RowDefinitions = new RowDefinitions(UiText.Bon());
                // Cleared first so FitTableHeight sees NaN and always writes a fresh height after
                // a mode change.
                _bang.Height = double.NaN;
                FitTableHeight();
            }
            else
            {
                _phai.Height = double.NaN;
                _phai.RowDefinitions = new RowDefinitions(UiText.Bok());
                _bang.Height = double.NaN;
                // The step card takes 36% of the panel height, at least 150: a height of 800 gives
                // 288, while 300 gives 108 and is raised to 150.
                _theBuoc.Height = Math.Max(150, Math.Round(Bounds.Height * 0.36));
            }
        }

        /// <summary>Chế độ hẹp: bảng lấy phần cao còn lại, trong khoảng 180–420.</summary>
        private void FitTableHeight()
        {
            // Only the narrow layout gives the table an explicit height; in the wide layout it
            // stays NaN and fills its grid row.
            if (_hep != true) return;
            // Leftover height after the band, the step card and a 12 margin; for 900 - 60 - 200 -
            // 12 = 628 the clamp below gives 420, and for 250 it gives 180.
            double phanCon = Bounds.Height
                - _dai.Bounds.Height - _theBuoc.Bounds.Height - 12;
            double chuLuoi = Math.Max(180, Math.Min(420, Math.Floor(phanCon)));
            // A NaN height never compares as more than 0.5 from anything, so it is checked
            // separately; otherwise a write happens only on a real change, which avoids resize
            // feedback loops.
            if (Math.Abs(_bang.Height - chuLuoi) > 0.5 || double.IsNaN(_bang.Height))
                _bang.Height = chuLuoi;
        }

        /// <summary>Chỉ hiện thẻ xe khi cột trái còn đủ chỗ cho bảng.</summary>
        private void UpdateCarCardVisibility()
        {
            // The card is always hidden in narrow mode; in wide mode it stays visible unless the
            // measurement below shows too little room.
            bool hienThe = _hep != true;
            double chuCot = _cotTrai.Bounds.Height, rongCot = _cotTrai.Bounds.Width;
            // With a column of 50 or less in either direction the measurement is skipped and the
            // card keeps the wide-mode default of visible.
            if (hienThe && chuCot > 50 && rongCot > 50)
            {
                var khungT = _xeNho.Padding;
                var dem = _xeNho.Margin;
                Thickness vienTho = _xeNho.BorderThickness;

                var uot = _xeNho.Child;
                // Measures the card's content at the width left after margin, padding and border
                // on both sides, with at least 1, and unlimited height, to get the height it
                // needs.
                uot.Measure(new Size(Math.Max(1, rongCot - dem.Left - dem.Right - khungT.Left - khungT.Right - vienTho.Left - vienTho.Right), double.PositiveInfinity));
                double truotXeNho = uot.DesiredSize.Height + khungT.Top + khungT.Bottom + dem.Top + dem.Bottom + vienTho.Top + vienTho.Bottom;

                // The table must keep room for up to five rows; with no steps loaded yet it
                // assumes six, so it still reserves five.
                int soMucLit = _ds.Count > 0 ? _ds.Count : 6;
                double saoChuBang = TaskListView.ContentHeight(Math.Min(5, soMucLit)) + 12;
                // The card shows only if the column height minus the card's full height, margin
                // and border included, still covers that table height.
                hienThe = chuCot - truotXeNho >= saoChuBang;
            }
            if (_xeNho.IsVisible != hienThe) _xeNho.IsVisible = hienThe;
        }

        /// <summary>Cuộn về đầu.</summary>
        internal void ResetScroll()
        {
            _cuonNgoai.Offset = new Vector(0, 0);
        }

        /// <summary>Vị trí cuộn dọc hiện tại.</summary>
        internal double CuonTrang => _cuonNgoai.Offset.Y;
        internal void OnDetached() { }
        internal TaskListView Bang => _bang;

        /// <summary>
        /// The chart shares the needle and tile grid cells, so showing it hides both grids; the
        /// button label switches between two texts.
        /// </summary>
        private void ShowDyno(bool hien)
        {
            _hienDyno = hien;
            _kimLuoi.IsVisible = !hien;
            _oLuoi.IsVisible = !hien;
            _dynoX.IsVisible = hien;
            _nutDyno.Content = hien ? UiText.BoO() : UiText.Boi();
            if (hien)
            {
                // Opening the chart forces a load so it never shows stale data from the throttle
                // window.
                RefreshDyno(true);
            }
        }

        /// <summary>Nạp lại đường Dyno, tối đa mỗi giây một lần trừ khi bắt buộc.</summary>
        private void RefreshDyno(bool batBuoc)
        {
            // Unforced calls come from every UpdateView, so they load at most once a second, and
            // not at all while the chart is hidden.
            if (!_hienDyno || (!batBuoc && (DateTime.Now - _dynoLuc).TotalSeconds < 1)) return;
            _dynoLuc = DateTime.Now;
            // Uses the record set by ShowDynoRecord, else the running runner's curve; with
            // neither, null is passed to LoadCurve.
            _dynoX.LoadCurve(_dynoThu ?? (_p != null && _p.Runner != null ? _p.Runner.Dyno : null));
        }

        /// <summary>Kết thúc phiên: bấm lần hai trong 4 giây mới dừng.</summary>
        internal void ConfirmEnd()
        {
            // Does nothing unless a runner exists and is running.
            if (_p == null || _p.Runner == null || !_p.Runner.DangChay) return;
            // Because the unarmed value is MinValue, the first click always falls to the else
            // branch and only arms the button.
            if ((DateTime.Now - _xacNhan).TotalSeconds < 4)
            {
                // Stored before StopTest so later UpdateView calls recognize this runner as ended
                // by the panel and keep the ended state.
                _bomKet = _p.Runner;
                _p.StopTest();
                _xacNhan = DateTime.MinValue;
                _ketThuc.Content = UiText.BoI();
                ShowEnded();
            }
            else
            {
                // Arms the button and changes its label; UpdateView resets the label if four
                // seconds pass without a second click.
                _xacNhan = DateTime.Now;
                _ketThuc.Content = UiText.Boo();
            }
        }
        internal string ChuHuongDan => _huongDan.Text;
        internal bool KetThucMo => _ketThuc.IsEnabled;
        internal string ChuKetThuc => _ketThuc.Content as string;
        internal bool BoQuaMo => _boQua.IsEnabled;
        internal bool LamLaiMo => _lamLai.IsEnabled;

        /// <summary>Khoá các nút và hiện thông báo đã kết thúc.</summary>
        private void ShowEnded()
        {
            // Skip, retry and end are disabled together; the Dyno button stays usable so the curve
            // can still be viewed.
            _boQua.IsEnabled = _lamLai.IsEnabled = _ketThuc.IsEnabled = false;
            _huongDan.Text = UiText.BoP();
            _goiY.Text = UiText.Empty2();
        }

        internal void SetDynoVisible(bool hien) => ShowDyno(hien);

        /// <summary>Đặt đường Dyno dùng thay cho đường của phiên đang chạy.</summary>
        internal void ShowDynoRecord(PowerCurve dyno)
        {
            // Forcing the refresh reloads at once, but only while the chart is shown; otherwise
            // the record is loaded when ShowDyno opens it.
            _dynoThu = dyno;
            RefreshDyno(true);
        }

        /// <summary>
        /// True only when the Dyno flag is set and the chart is actually visible in the visual
        /// tree, not just flagged.
        /// </summary>
        internal bool HienDyno => _hienDyno && _dynoX.IsEffectivelyVisible;
        internal TorqueCurveChart DynoPanel => _dynoX;

        internal int SoKim => _kim.Count;
        internal bool XeNhoHien => _xeNho.IsVisible;

        internal bool CoKimTocDo
        {
            // True if any created needle has that key; a needle whose weight was 0 is never
            // created, so this can be false.
            get { foreach (DongHoX dong in _kim) if (dong.Source != null && dong.Source.Key == UiText.qd()) return true; return false; }
        }

        /// <summary>
        /// Always resets the row span to 1, so a span left over from a previous layout mode cannot
        /// persist.
        /// </summary>
        private static void Place(Control control, int col, int row, int colSpan)
        {
            Grid.SetColumn(control, col);
            Grid.SetRow(control, row);
            Grid.SetColumnSpan(control, colSpan);
            Grid.SetRowSpan(control, 1);
        }

        void IDashboardHost.Refresh(SpeedTestSession s) => UpdateView(s);
        /// <summary>
        /// Order matters here: runner reset, confirmation expiry, live values, header, vehicle
        /// card, table, and last the step card, whose branches return early.
        /// </summary>
        public void UpdateView(SpeedTestSession phien)
        {
            _p = phien;
            bool dangChay = phien.Runner != null && phien.Runner.DangChay;
            // A new runner, or a change between null and a runner, clears the ended marker, closes
            // the chart and re-enables the end button.
            if (!ReferenceEquals(phien.Runner, _bomTruoc))
            {
                _bomTruoc = phien.Runner;
                _bomKet = null;
                ShowDyno(false);
                _xacNhan = DateTime.MinValue;
                _ketThuc.Content = UiText.BoI();
                _ketThuc.IsEnabled = true;
            }

            // An armed end button expires four seconds after the first click even without further
            // clicks, as long as UpdateView keeps being called.
            if (_xacNhan != DateTime.MinValue && (DateTime.Now - _xacNhan).TotalSeconds >= 4)
            {
                _xacNhan = DateTime.MinValue;
                _ketThuc.Content = UiText.BoI();
            }
            BattleReport anh = phien.Reading;
            SequenceRunner may = phien.Meter;
            // Without a reading or a meter nothing below is updated, though the session is already
            // stored in _p for the handlers.
            if (anh == null || may == null) return;

            DashboardState.UpdateNeedles(anh, _xemKim, may);

            foreach (DongHoX k in _kim) k.Refresh();

            for (int viTriO = 0; viTriO < _xemO.Count; viTriO++)
            {
                // A missing channel shows 0 with its flag false, so the tile can tell absent data
                // from a real zero; present values are converted from the stored source unit.
                bool coKenh = anh.Gt.TryGetValue(_oDn[viTriO][0], out double ngoiKenh);
                _xemO[viTriO].SetNumber(coKenh ? UnitConverter.ConvertUnit(ngoiKenh, _oDn[viTriO][1]) : 0, coKenh, _oDn[viTriO][2],
                    UnitConverter.NormalizeUnit(_oDn[viTriO][1]));
                _o[viTriO].RefreshIfChanged();
            }
            // The source badge label and background depend on whether the runner reports ChayThu.
            bool chayThuHien = phien.Runner != null && phien.Runner.ChayThu;
            _nguon.Text = chayThuHien ? UiText.apd() : UiText.Bop();
            _nhanNguon.Background = RenderHelpers.FindBrushResource(this, chayThuHien ? UiText.BDf() : UiText.BDC());
            _nguon.Foreground = RenderHelpers.FindBrushResource(this, UiText.BDH());
            // On a light theme the text color is recomputed to contrast with the badge's
            // background color, replacing the brush set above.
            if (RenderHelpers.IsLightTheme(this)) _nguon.Foreground = RenderHelpers.ToBrush(RenderHelpers.GetContrastingColor(RenderHelpers.FindColorResource(this, chayThuHien ? UiText.BDf() : UiText.BDC())));
            // VIN text is preferred, then SoMay, then a fallback text when both are null.
            _xe.Text = anh.Vin != null ? UiText.avo() + anh.Vin
                     : (anh.SoMay != null ? UiText.BoQ() + anh.SoMay : UiText.BEj());
            _hc.Text = VehicleReport.GetCalibrationText(anh);
            _hc.Classes.Set(UiText.BDy(), DiagnosticTextReader.ContainsStandaloneToken(anh.CalibrationDescription));
            _loi.Content = anh.SoLoi + UiText.Boq();
            // The error count button gets an extra class only when the count is above zero.
            _loi.Classes.Set(UiText.BdB(), anh.SoLoi > 0);
            if (!anh.GhiMo)
            {
                _rec.Text = UiText.BoR();
                _rec.Classes.Set(UiText.BDs(), true);
                _rec.Classes.Set(UiText.BDT(), false);
            }
            else
            {
                // Uses GiayGhiMo when positive, else GiayPhien; 125 s gives minutes 2 and seconds
                // 5, and 3725 s gives 62 and 5, because TotalMinutes does not wrap at an hour.
                TimeSpan khoang = TimeSpan.FromSeconds(anh.GiayGhiMo > 0 ? anh.GiayGhiMo : anh.GiayPhien);
                _rec.Text = UiText.Bor()
                    + ((int)khoang.TotalMinutes).ToString(UiText.ut())
                    + UiText.LT()
                    + khoang.Seconds.ToString(UiText.ut())
                    + UiText.Ei()
                    + anh.SoKhung.ToString(UiText.HG(), CultureInfo.InvariantCulture)
                    + UiText.vq();
                _rec.Classes.Set(UiText.BDs(), false);
                _rec.Classes.Set(UiText.BDT(), true);
            }
            // Trailing slashes are trimmed so Path.GetFileName returns the last folder name when
            // Nguon ends in a separator.
            _phu.Text = chayThuHien
                ? (UiText.og() + Path.GetFileName((phien.Nguon ?? UiText.Empty2()).TrimEnd('\\', '/')) + UiText.oh() +
                   phien.Speed.ToString(UiText.oF(), CultureInfo.InvariantCulture))
                : (phien.Nguon ?? UiText.Empty2());

            // The loop below reads indexes 0 to 6 of both arrays, so BuildReportRows must return
            // at least seven entries.
            VehicleReport.BuildReportRows(anh, out string[] xnNhan, out string[] xnGtri);
            _xnTieuDe.Text = VehicleReport.TieuDeXeNho;
            for (int i = 0; i < 7; i++)
            {
                _xnNhan[i].Text = xnNhan[i];
                _xnGtri[i].Text = xnGtri[i] ?? UiText.aI();
                // Null values get one brush; row 6 follows the same calibration token test used
                // for _hc; all other rows share the default brush.
                _xnGtri[i].Foreground = RenderHelpers.FindBrushResource(this,
                    xnGtri[i] == null ? UiText.BDB()
                  : i == 6 && DiagnosticTextReader.ContainsStandaloneToken(anh.CalibrationDescription) ? UiText.BDC()
                  : i == 6 ? UiText.BDa()
                  : UiText.BDA());
            }

            // Bảng bước
            Sequence bd = may.Script;
            while (_ds.Count > bd.Buoc.Count) _ds.RemoveAt(_ds.Count - 1);
            // The loop trims the list to the step count, then appends new items, so existing
            // StepInfo objects are reused; Number is set only on creation and equals the position
            // plus one.
            for (int i = 0; i < bd.Buoc.Count; i++)
            {
                if (_ds.Count <= i) _ds.Add(new StepInfo { Number = i + 1 });
                Step buoc = bd.Buoc[i];
                StepInfo m = _ds[i];
                m.Name = buoc.Name; m.Trang = buoc.State;
                // No row is marked current once the meter reports Xong, matching the -1 index
                // passed to SetItems.
                m.LaHienTai = (i == may.Index) && !may.Xong;
                m.TichGiay = buoc.TichGiay; m.GiuGiay = buoc.GiuGiay;
            }
            _bang.TieuDe = UiText.BoS();
            _bang.SetItems(_ds, may.Xong ? -1 : may.Index);

            // Card fit depends on _ds.Count, so it is re-checked after the table changes; the Dyno
            // refresh here is throttled.
            UpdateCarCardVisibility();
            RefreshDyno(false);

            Step nghe = may.BuocHienTai;
            _tenBuoc.Text = TestReportWriter.DescribeRunProgress(may);

            // This runner was stopped through ConfirmEnd, so the ended state wins over the
            // branches below.
            if (_bomKet != null && ReferenceEquals(_bomKet, phien.Runner))
            {
                ShowEnded();
                if (!dangChay && phien.Result != null) _huongDan.Text = UiText.Bos();
                else if (!dangChay) _huongDan.Text = UiText.BoT();
                return;
            }

            // A runner that stopped without this panel ending it: all three buttons are disabled
            // and the confirmation is cleared.
            if (!dangChay)
            {
                _ketThuc.IsEnabled = _boQua.IsEnabled = _lamLai.IsEnabled = false;
                _xacNhan = DateTime.MinValue;
                _ketThuc.Content = UiText.BoI();
                _huongDan.Text = phien.Result != null
                    ? UiText.BoU()
                    : UiText.Bot();
                _goiY.Text = UiText.Empty2();
                return;
            }

            _ketThuc.IsEnabled = true;
            // All steps are finished, or there is no current step: the bar is shown full and only
            // the end button stays usable.
            if (may.Xong || nghe == null)
            {
                _huongDan.Text = UiText.Bou();
                _goiY.Text = UiText.Empty2();
                _tien.SetProgress(1, UiText.BoV());
                _boQua.IsEnabled = _lamLai.IsEnabled = false;
                return;
            }
            _huongDan.Text = nghe.HuongDan;
            StepResult xd = TestReportWriter.EvaluateStep(nghe, anh);
            _goiY.Text = xd.Chu;
            _goiY.Classes.Set(UiText.BDs(), !xd.Tot);
            _goiY.Classes.Set(UiText.BDr(), xd.Tot);
            // Fraction of held time, capped at 1: TichGiay 3 of GiuGiay 5 gives 0.6, and a GiuGiay
            // of 0 gives 0 to avoid dividing by zero.
            _tien.SetProgress(nghe.GiuGiay > 0 ? Math.Min(1, nghe.TichGiay / nghe.GiuGiay) : 0,
                may.DangXoa ? UiText.Bov()
                            : nghe.TichGiay.ToString(UiText.nP()) + UiText.aC() + nghe.GiuGiay.ToString(UiText.nP()) + UiText.nd());
            // Skip follows the step's CanSkip; retry is always allowed while a step is active.
            _boQua.IsEnabled = nghe.CanSkip;
            _lamLai.IsEnabled = true;
        }

        private void OnVehicleInfoClick(object _, RoutedEventArgs __)
        {
            (TopLevel.GetTopLevel(this) as MainWindow)?.ShowScreen(UiText.BEb());
        }

        private void OnErrorsClick(object _, RoutedEventArgs __)
        {
            // Does nothing when the panel is not hosted in a MainWindow.
            if (!(TopLevel.GetTopLevel(this) is MainWindow mainWin)) return;
            mainWin.SelectTab(UiText.BEa());
            // After switching tab, selects location -1 only if the shown screen is a
            // RecordGridView.
            if (mainWin.ManHien is RecordGridView man) man.SelectLocation(-1);
        }

        private void OnDynoClick(object _, RoutedEventArgs __) => ShowDyno(!_hienDyno);
        /// <summary>
        /// Both forward _p.Giay to the meter and do nothing before a session with a meter has
        /// arrived through UpdateView.
        /// </summary>
        private void OnSkipClick(object _, RoutedEventArgs __) { if (_p != null && _p.Meter != null) _p.Meter.Skip(_p.Giay); }
        private void OnRetryClick(object _, RoutedEventArgs __) { if (_p != null && _p.Meter != null) _p.Meter.Restart(_p.Giay); }
        private void OnEndClick(object _, RoutedEventArgs __) => ConfirmEnd();
        private void OnLeftColumnSizeChanged(object _, SizeChangedEventArgs __) => UpdateCarCardVisibility();

        private void OnSizeChanged(object _, SizeChangedEventArgs __) => UpdateLayoutMode();
        private void OnStepCardSizeChanged(object _, SizeChangedEventArgs __) => FitTableHeight();
        private void OnBandSizeChanged(object _, SizeChangedEventArgs __) => FitTableHeight();
    }
}
