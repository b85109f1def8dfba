using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FlashTool;
using Rendering;
using Diagnostics;
using UiText = global::Resources.UiText;

namespace Views
{
    internal sealed class RecordGridView : UserControl, IDashboardHost
	    {
		        /// <summary>
		        /// Below this width the layout is compact. Below NGUONG_THAP height the page
		        /// scrolls as a whole, and the table gets CAO_BANG_THAP.
		        /// </summary>
		        public const double NGUONG_GON = 1100;
		        public const double NGUONG_THAP = 560;
		        public const double CAO_BANG_THAP = 300;

            // Cỡ chữ chuẩn của trang — mọi chữ ở đây đi qua những hằng này.
		        private const double CHU = 14;     // chữ hiện dòng dữ liệu
		        private const double CHU_NHO = 12.5; // chữ phụ có màu mờ
		        private const double CHU_TD = 12;  // chữ bảng cột / nhãn

            /// <summary>
            /// These are star weights for the eight table columns. TY sums to 100, so each entry
            /// reads as a percent, and column 2 takes 40% of the width. TY, TY_GON and MIN are
            /// indexed together by BuildColumns, so all three must keep the same length and column
            /// order as GetColumnHeaders.
            /// </summary>
            private static readonly double[] TY = { 8.5, 15, 40, 17.5, 5.5, 4.5, 5, 4 };
            private static readonly double[] TY_GON = { 8.5, 16, 31, 21, 5.5, 4.5, 5, 0 };
            private static readonly double[] MIN = { 96, 120, 150, 124, 52, 40, 62, 30 };

            private readonly ScrollViewer _cuonNgoai;
            private readonly Grid _goc;
            private readonly TextBlock _tieuDe, _tom;
            private readonly ComboBox _loc;
            private readonly Button _boLoc;
            private readonly Button _xoa, _ve, _lamMoi;
            private readonly TextBlock _ttXoa, _lyDoXoa;
            private readonly Border _dayNut;
            private bool _nutXoaMoHinh = true;
            private PreviewSink _ui;

            private readonly StackPanel _nut;
            private readonly Border _khungBang;
            private readonly Grid _dauCot;
            private readonly Border _nenDau;
            private readonly StackPanel _dsDong;
            private readonly ScrollViewer _cuonBang;
            private readonly Grid _chiTiet;
            private readonly ScrollViewer _cuonChiTiet;
            private readonly Border _theMa, _theFf;
            private readonly List<Border> _hang = new List<Border>();
            private readonly List<int> _locSaDs = new List<int>();
            private TableSummary _bm = new TableSummary();
            private SpeedTestSession _p;
            private SessionRecorder _bomDaVe;
            private bool _daGanPhien;
            /// <summary>
            /// A null key forces the next ShowSession or UpdateDetail to rebuild.
            /// </summary>
            private string _khoaVe;
            private string _khoaLoc = UiText.Empty2();
            private string _khoaChon;
            private string _khoaChiTiet;
            /// <summary>
            /// -1 means no filter, or no selected row.
            /// </summary>
            private int _locSa = -1;
            private int _chon = -1;

            // null = chưa đo kích thước.
            private bool? _gon;
            /// <summary>
            /// Because both flags start null, the first measured size always applies both layouts.
            /// </summary>
            private bool? _thap;
            private bool _datLoc;
            internal Action<MessageDialog> KhiMoHop;
            private readonly Grid _maNoi;
            private readonly Border _maVach;
            private Border _maTrong;
            private readonly StackPanel _maTrai;
            private readonly StackPanel _maPhai;
		
		        internal int SoDong => _bm.Dong.Count;
		        internal int DongChon => _chon;
		        internal bool IsCompact => _gon == true;
		        internal bool Thap => _thap == true;
		        internal Avalonia.Controls.Border TheChiTiet => this._theMa;
		        internal Avalonia.Controls.Border HangChon =>
		            _chon < 0 || _chon >= this._hang.Count ? (Avalonia.Controls.Border)null : this._hang[this._chon];
		        internal Avalonia.Controls.Grid HeaderGrid => this._dauCot;
		        internal Avalonia.Controls.Button DeleteButton => this._xoa;
		        internal Avalonia.Controls.Button RefreshButton => this._lamMoi;
		        internal Avalonia.Controls.Button DrawButton => this._ve;
		        internal string DeleteReason => _lyDoXoa.Text ?? UiText.Empty2();
		        /// <summary>
		        /// true scrolls the outer viewer to the bottom, false to the top. With extent 900
		        /// and viewport 560 the offset becomes 340; the value never goes below 0.
		        /// </summary>
		        internal void SetOuterScroll(bool v)
		        {
		            this._cuonNgoai.Offset = new Avalonia.Vector(0, v ? System.Math.Max(0, this._cuonNgoai.Extent.Height - this._cuonNgoai.Viewport.Height) : 0);
		        }

	        public RecordGridView()
	        {
	            _cuonNgoai = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
	            _goc = new Grid { RowDefinitions = new RowDefinitions(UiText.Bfe()) };
	            _tieuDe = new TextBlock();
	            _tom = new TextBlock();
	            _loc = new ComboBox { MinWidth = 170 };
	            _boLoc = new Button();
	            _xoa = new Button();
	            _ve = new Button();
	            _lamMoi = new Button();
	            _ttXoa = new TextBlock();
	            _lyDoXoa = new TextBlock();
	            _dayNut = new Border();
	
	            _nut = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	            _khungBang = new Border();
	            _dauCot = new Grid();
	            _nenDau = new Border { BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
	            _dsDong = new StackPanel();
	            _cuonBang = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Focusable = true };
	            _chiTiet = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BOZ()) };
	            _cuonChiTiet = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
	            _theMa = new Border();
	            _theFf = new Border();
	            _maNoi = new Grid();
	            _maVach = new Border { Width = 5, CornerRadius = new Avalonia.CornerRadius(6, 0, 0, 6) };
	            _maTrai = new StackPanel { Spacing = 4 };
	            _maPhai = new StackPanel { Spacing = 6 };
	            _maTrong = new Border { Child = _maNoi, Padding = new Avalonia.Thickness(CHU, 10, CHU, CHU_TD) };

	            // ── Trên: tiêu đề + tóm tắt + các nút ──
	            _tieuDe.Text = DiagnosticReportBuilder.TieuDeTrang;
	            _tieuDe.FontSize = 18;
	            _tieuDe.FontWeight = Avalonia.Media.FontWeight.Bold;
	            _tieuDe.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
	            _tieuDe.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
	            BindResource(_tieuDe, Avalonia.Controls.TextBlock.ForegroundProperty, UiText.BDA());
	            _tom.FontSize = CHU_NHO; _tom.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
	            BindResource(_tom, Avalonia.Controls.TextBlock.ForegroundProperty, UiText.BDa());

	            _boLoc.Classes.Add(UiText.BDz()); _xoa.Classes.Add(UiText.BDz());
	            _boLoc.Content = DiagnosticReportBuilder.FilterTitle; _boLoc.IsVisible = false;
	            // Selecting item 0 clears the filter through SelectionChanged.
	            _boLoc.Click += (_, _) => _loc.SelectedIndex = 0;

	            _ve.Classes.Add(UiText.BDz()); _lamMoi.Classes.Add(UiText.BDz());
	            _ve.Content = UiText.BOq(); _lamMoi.Content = UiText.BHk();
	            _xoa.Content = UiText.BOz(); BindResource(_xoa, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, UiText.BDd());
	            ToolTip.SetShowOnDisabled(_xoa, true);

	            _ui = new PreviewSink(this);
	            // Does nothing when the top level is not MainWindow.
	            _ve.Click += (_, _) => (TopLevel.GetTopLevel(this) as Mirovia.Preview.MainWindow)?.ReturnFromErrorScreen();
	            _xoa.Click += (_, _) => StartRun();
	            _lamMoi.Click += (_, _) => TestRunHelper.StopTest(Phien?.Runner, _ui);
	
	            _loc.SelectionChanged += (_, _) =>
	            {
	                // This is set while code fills or reselects the combo, so those changes do not
	                // reset _locSa.
	                if (_datLoc) return;
	                int v = _loc.SelectedIndex;
	                // Item 0 is the "all" entry, so item v maps to _locSaDs[v - 1]. With _locSaDs
	                // = {0, 3} and SelectedIndex 2, _locSa becomes 3. A cleared selection (-1) or
	                // index 0 gives -1, meaning no filter.
	                _locSa = v > 0 && v - 1 < _locSaDs.Count ? _locSaDs[v - 1] : -1;
	                _khoaVe = null; if (_p != null) ShowSession(_p);
	            };
	            ToolTip.SetTip(_loc, UiText.BoA());
	            _nut.Children.Add(_loc); _nut.Children.Add(_boLoc);

	            var duoi = new DockPanel { LastChildFill = true };
	            // The wide placement is the default until the first measured size decides.
	            PlaceButtons(false);
	            // _tieuDe must stay the last child so LastChildFill gives it the leftover width.
	            DockPanel.SetDock(_ve, Avalonia.Controls.Dock.Left);
	            _ve.Margin = new Avalonia.Thickness(0, 0, CHU, 0);
	        _ve.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
	            duoi.Children.Add(_ve);
	            duoi.Children.Add(_nut);
	            duoi.Children.Add(_tieuDe);
	        var dau = new StackPanel { Spacing = 4 };
	            dau.Children.Add(duoi);
	            dau.Children.Add(_tom);
	            var dauKhung = new Border { Child = dau, Padding = new Avalonia.Thickness(CHU, 8), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
	            dauKhung.Classes.Add(UiText.BDx()); BindResource(dauKhung, Avalonia.Controls.Border.BorderBrushProperty, UiText.BcZ()); _goc.Children.Add(dauKhung);

	            // ── Bảng ──
	            _dauCot.Margin = new Avalonia.Thickness(0);
	            _cuonBang.Content = _dsDong;
	            // Phím mũi tên: bảng có focus mới nhận.
	            _cuonBang.KeyDown += (s, e) =>
	            {
	                // Down from the last row stays put, and Down with no selection (-1) goes to
	                // row 0. On an empty table the target is -1, which Select ignores.
	                if (e.Key == Avalonia.Input.Key.Down) { Select(Math.Min(_bm.Dong.Count - 1, _chon + 1), true); e.Handled = true; }
	                else if (e.Key == Avalonia.Input.Key.Up) { Select(Math.Max(0, _chon - 1), true); e.Handled = true; }
	            };
	            // _nenDau shares row 0 with _dauCot and is added first, so it draws behind the
	            // header text.
	            var nenBang = new Grid { RowDefinitions = new RowDefinitions(UiText.BFv()) };
	            nenBang.Children.Add(_nenDau);
	            nenBang.Children.Add(_dauCot);
	            Grid.SetRow(_cuonBang, 1);
	            nenBang.Children.Add(_cuonBang);
	            _khungBang.Child = nenBang;
	            _khungBang.BorderThickness = new Avalonia.Thickness(1);
	            _khungBang.CornerRadius = new Avalonia.CornerRadius(4);
	            // Clipping keeps the row backgrounds inside the rounded corners.
	            _khungBang.ClipToBounds = true;
	            _khungBang.Margin = new Avalonia.Thickness(10, 10, 10, 0);
	            Grid.SetRow(_khungBang, 1); _goc.Children.Add(_khungBang);

	            // ── Thẻ so sánh ──
	            Grid.SetColumn(_theFf, 2);
	            _chiTiet.Children.Add(_theMa);
	            _chiTiet.Children.Add(_theFf);
	            _cuonChiTiet.Content = _chiTiet;
	            _cuonChiTiet.Margin = new Avalonia.Thickness(10, 10, 10, 10);
	            Grid.SetRow(_cuonChiTiet, 2); _goc.Children.Add(_cuonChiTiet);

	            // ── Dưới: các nút + trạng thái / lý do ──
	            var phai = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	            _xoa.Margin = new Avalonia.Thickness(0, 0, 8, 0);
	            _lamMoi.Margin = new Avalonia.Thickness(0, 0, CHU, 0);
	            phai.Children.Add(_xoa);
	            phai.Children.Add(_lamMoi);
	            _ttXoa.FontSize = CHU_NHO; _ttXoa.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
	            BindResource(_ttXoa, Avalonia.Controls.TextBlock.ForegroundProperty, UiText.BDA());
	            _lyDoXoa.FontSize = CHU_NHO; _lyDoXoa.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
	            BindResource(_lyDoXoa, Avalonia.Controls.TextBlock.ForegroundProperty, UiText.BDb());
	            var doanTt = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	            doanTt.Children.Add(_ttXoa);
	            doanTt.Children.Add(_lyDoXoa);
	            var duoiNut = new DockPanel { LastChildFill = true };
	            DockPanel.SetDock(phai, Avalonia.Controls.Dock.Left);
	            duoiNut.Children.Add(phai);
	            duoiNut.Children.Add(doanTt);
	            _dayNut.Child = duoiNut; _dayNut.Padding = new Avalonia.Thickness(CHU, 8); _dayNut.BorderThickness = new Avalonia.Thickness(0, 1, 0, 0);
	            BindResource(_dayNut, Avalonia.Controls.Border.BackgroundProperty, UiText.Bcx());
	            BindResource(_dayNut, Avalonia.Controls.Border.BorderBrushProperty, UiText.Bcz());
	            Grid.SetRow(_dayNut, 3); _goc.Children.Add(_dayNut);

	            // These replace the rows set at construction. ApplySize swaps them again when the
	            // height threshold is crossed.
	            _goc.RowDefinitions = new RowDefinitions(UiText.Boa());
	            var dongMa = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BoB()) };
	            dongMa.Children.Add(_maVach);
	            Grid.SetColumn(_maTrong, 1);
	            dongMa.Children.Add(_maTrong);
	            _maNoi.Children.Add(_maTrai);
	            _maNoi.Children.Add(_maPhai);
	            _theMa.Child = dongMa; _theMa.SizeChanged += (_, _) => ArrangeCodeCard();
	            _cuonNgoai.Content = _goc; Content = _cuonNgoai;
	            BindResource(this, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, UiText.BcX());

		            SizeChanged += (_, _) => ApplySize();
		            // Row and card brushes come from one-time ThemeBrush lookups rather than
		            // bindings. A theme change must therefore clear both keys and rebuild.
		            ActualThemeVariantChanged += (_, _) => { _khoaVe = null; _khoaChiTiet = null; if (_p != null) ShowSession(_p); };
		            // Phien can fall back to the main window, which is only reachable once the
		            // view is attached.
		            AttachedToVisualTree += (_, _) => UpdateDeleteButton();
		            // _gon is still null here, so the header starts with all eight columns.
		            BuildHeader();
	        }

	        /// <summary>
	        /// Binding to the resource observable makes the value follow theme changes. Contrast
	        /// ThemeBrush, which resolves once.
	        /// </summary>
	        private static T BindResource<T>(T dieuKhien, AvaloniaProperty thuocTinh, string khoa) where T : Control
	        {
	            dieuKhien.Bind(thuocTinh, dieuKhien.GetResourceObservable(khoa), BindingPriority.LocalValue);
	            return dieuKhien;
	        }

	        private IBrush ThemeBrush(string khoa) => RenderHelpers.FindBrushResource(this, khoa);
	        /// <summary>
	        /// Looks up a color resource and returns a brush with opacity doDuc (0 to 1).
	        /// </summary>
	        private IBrush ThemeBrush(string khoa, double doDuc) => RenderHelpers.CreateBrushWithAlpha(RenderHelpers.FindColorResource(this, khoa), doDuc);
	        private bool Sang => RenderHelpers.IsLightTheme(this);

	        /// <summary>
	        /// Nothing is applied before layout gives a non-zero size. Width and height are handled
	        /// independently, and each only acts when its flag flips.
	        /// </summary>
	        private void ApplySize()
	        {
	            double rong = Bounds.Width, cao = Bounds.Height;
	            if (rong <= 0 || cao <= 0) return;
	            bool gon = rong < NGUONG_GON;
	            if (_gon != gon)
	            {
	                _gon = gon;
	                // Rows copy the column definitions when built, so a compact change must
	                // rebuild the header and all rows.
	                PlaceButtons(gon);
	                BuildHeader();
	                _khoaVe = null; _khoaChiTiet = null;
	                if (_p != null) ShowSession(_p);
	            }
	            bool thap = cao < NGUONG_THAP;
	            if (_thap != thap)
	            {
	                _thap = thap;
	                _goc.RowDefinitions = new RowDefinitions(thap ? UiText.Bfc() : UiText.Boa());
	                _cuonNgoai.VerticalScrollBarVisibility = thap ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
	                // NaN lets the table stretch in its row again after the fixed low-layout
	                // height.
	                _khungBang.Height = thap ? CAO_BANG_THAP : double.NaN;
	                // Outer scrolling is disabled outside the low layout, so a leftover offset
	                // would stay stuck.
	                if (!thap) _cuonNgoai.Offset = new Avalonia.Vector(0, 0);
	            }
	            // Outside the low layout the detail area is capped at 40% of the height, with a
	            // floor of 150. At a height of 800 the cap is 320. In the low layout the outer
	            // scroll handles overflow, so there is no cap.
	            _cuonChiTiet.MaxHeight = thap ? double.PositiveInfinity : Math.Max(150, Math.Floor(cao * 0.4));
	            ArrangeCodeCard();
	        }

	        private void PlaceButtons(bool gon)
	        {
	            DockPanel.SetDock(_nut, gon ? Avalonia.Controls.Dock.Bottom : Avalonia.Controls.Dock.Right);
	            _nut.Margin = gon ? new Avalonia.Thickness(0, 6, 0, 0) : new Avalonia.Thickness(CHU_TD, 0, 0, 0);
	            _nut.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
	        }

	        /// <summary>
	        /// The header and every row get their own fresh definitions from the same weights.
	        /// Combined with the matching left and right margins (10 and CHU), this keeps the row
	        /// cells lined up under the header.
	        /// </summary>
	        private ColumnDefinitions BuildColumns()
	        {
	            var cot = new ColumnDefinitions();
	            for (int i = 0; i < TY.Length; i++)
	            {
	                // In compact mode column 7 collapses to width 0 and MinWidth 0. The footer
	                // marker then moves into column 3 (see BuildRow).
	                bool an = i == 7 && IsCompact;
	                cot.Add(new ColumnDefinition(an ? new GridLength(0) : new GridLength((IsCompact ? TY_GON : TY)[i], GridUnitType.Star)) { MinWidth = an ? 0 : MIN[i] });
	            }
	            return cot;
	        }

	        private void BuildHeader()
	        {
	            _dauCot.Children.Clear();
	            _dauCot.ColumnDefinitions = BuildColumns();
	            _dauCot.Margin = new Avalonia.Thickness(10, 0, CHU, 0);
	            _dauCot.MinHeight = 34;
	            string[] ten = DiagnosticReportBuilder.GetColumnHeaders();
	            for (int i = 0; i < ten.Length; i++)
	            {
	                if (i == 7 && IsCompact) continue;
	                var o = new TextBlock
	                {
	                    Text = ten[i], FontSize = CHU_TD, FontWeight = Avalonia.Media.FontWeight.SemiBold, LetterSpacing = 0.6,
	                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
	                    Margin = new Avalonia.Thickness(4, 0, 6, 0),
	                    HorizontalAlignment = i >= 4 ? Avalonia.Layout.HorizontalAlignment.Center : Avalonia.Layout.HorizontalAlignment.Left
	                };
	                BindResource(o, Avalonia.Controls.TextBlock.ForegroundProperty, UiText.BDa());
	                Grid.SetColumn(o, i);
	                _dauCot.Children.Add(o);
	            }
	        }

	        /// <summary>
	        /// A null text is shown as empty.
	        /// </summary>
	        private static TextBlock MakeText(string chu, double co, Avalonia.Media.IBrush mau, Avalonia.Media.FontWeight dam = Avalonia.Media.FontWeight.Normal) =>
	            new TextBlock { Text = chu ?? UiText.Empty2(), FontSize = co, Foreground = mau, FontWeight = dam, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };

        void IDashboardHost.Refresh(SpeedTestSession s) => ShowSession(s);
        public void ShowSession(SpeedTestSession p)
		        {
		            if (!_daGanPhien || _p != p || _bomDaVe != p.Runner)
		            {
		                _p = p; _bomDaVe = p.Runner; _daGanPhien = true;
		                _ttXoa.Text = UiText.Empty2(); _lyDoXoa.Text = UiText.Empty2(); _nutXoaMoHinh = true;
		                // The session field is assigned above before this sink is created, because
		                // the PreviewSink constructor reads Phien, which returns _p. A new sink
		                // captures the new session and runner, so callbacks still held by the
		                // previous run's sink fail ConHieuLuc and are dropped.
		                _ui = new PreviewSink(this);
		                _khoaVe = null;
		            }
		            _p = p;
		            UpdateDeleteButton();
		            // Without a reading the table keeps whatever it showed before.
		            var bom = p.Reading; if (bom == null) return;
		
		            // The unfiltered report (-1) feeds the filter list, so every source stays
		            // selectable while a filter is active.
		            var tong = DiagnosticReportBuilder.BuildReport(bom, -1);
		            UpdateFilter(tong);
		            var bmLoc = _locSa >= 0 ? DiagnosticReportBuilder.BuildReport(bom, _locSa) : tong;
		            string khoa = BuildRenderKey(bmLoc);
		            // An identical key means nothing visible changed, so the existing row controls
		            // and the selection are kept. Anything BuildRows shows that is not in
		            // BuildRenderKey will not trigger a rebuild.
		            if (khoa == _khoaVe) return;
		            _khoaVe = khoa; _bm = bmLoc;
		            if (_tom.Text != bmLoc.Summary) _tom.Text = bmLoc.Summary;
		            _boLoc.IsVisible = bmLoc.FilterIndex >= 0;
		
		            // The selection survives rebuilds by row Key, not by index. If that key is
		            // gone, the first row is selected. On an empty table _chon is -1 and _khoaChon
		            // is null.
		            _chon = -1;
		            if (_khoaChon != null)
		                for (int i = 0; i < bmLoc.Dong.Count; i++) if (bmLoc.Dong[i].Key == _khoaChon) { _chon = i; break; }
		            if (_chon < 0 && bmLoc.Dong.Count > 0) _chon = 0;
		            _khoaChon = _chon >= 0 ? bmLoc.Dong[_chon].Key : null;
		            BuildRows();
	            UpdateDetail();
	        }
		
	        // Phiên đang chạy: ưu tiên phiên gắn trực tiếp vào trang, không có thì lấy từ cửa sổ chính.
	        private SpeedTestSession Phien => _p ?? (TopLevel.GetTopLevel(this) as Mirovia.Preview.MainWindow)?.Phien;
	        private void StartRun() => TestRunHelper.StartTest(Phien?.Runner, _ui, SpeedTestSession.ThuMucPhien, null, -1, null);

		        /// <summary>
		        /// If the run has disabled the button, a fixed reason is shown. Otherwise the start
		        /// error, then the stop error, becomes the reason. The button is enabled only when
		        /// there is no reason, and the tooltip is null then.
		        /// </summary>
		        private void UpdateDeleteButton()
		        {
		            var bom = Phien?.Runner;
		            string ly = _nutXoaMoHinh ? (TestRunHelper.GetStartError(bom) ?? TestRunHelper.GetStopError(bom)) : UiText.Bob();
		            bool bat = _nutXoaMoHinh && ly == null;
		            if (_xoa.IsEnabled != bat) _xoa.IsEnabled = bat;
		            if ((_lyDoXoa.Text ?? UiText.Empty2()) != (ly ?? UiText.Empty2())) _lyDoXoa.Text = ly ?? UiText.Empty2();
		            _lyDoXoa.IsVisible = !string.IsNullOrEmpty(ly);
		            _ttXoa.IsVisible = !string.IsNullOrEmpty(_ttXoa.Text);
		            ToolTip.SetTip(_xoa, ly);
		        }

		        /// <summary>
		        /// The dialog runs through a sink with LuonKhong, so the answer is always false and
		        /// the callback drops it. e stays in KhiMoHop for later dialogs. Without a valid
		        /// session no dialog opens.
		        /// </summary>
		        internal void RequestPrompt(Action<MessageDialog> e)
		        {
		            var v = new PreviewSink(this) { LuonKhong = true };
		            KhiMoHop = e;
		            v.ConfirmAsync(TestRunHelper.FormatDuration(0), _ => { });
		        }
		
		        /// <summary>
		        /// The key must cover everything BuildRows and BuildRow render: theme, compact
		        /// flag, filter, summary and each row's shown fields.
		        /// </summary>
		        private string BuildRenderKey(TableSummary bm)
		        {
		            var k = new StringBuilder(bm.Summary).Append('|').Append(Sang).Append('|').Append(IsCompact).Append('|').Append(bm.FilterIndex);
		            foreach (var d in bm.Dong)
		                k.Append('|').Append(d.Key).Append(d.ResponseCode).Append(d.NoiDung).Append(d.Link.OccurrenceCount).Append(d.Footer != null).Append(d.Level).Append(d.BoxName);
		            return k.ToString();
		        }

		        /// <summary>
		        /// Builds one entry per Link.Sa, sorted ascending, labelled from the first row with
		        /// that Sa. The active filter is kept even when no row has it any more, so the
		        /// combo can still select it.
		        /// </summary>
		        private void UpdateFilter(TableSummary bm)
		        {
		            var v = new SortedDictionary<int, string>();
		            foreach (var d in bm.Dong) if (!v.ContainsKey(d.Link.SourceAddress)) { DiagnosticReportBuilder.SplitRowName(d, out string maNoi, out string nghiaFmi); v[d.Link.SourceAddress] = PacketCodec.DescribeSlot(d.Link.SourceAddress) + UiText.nb() + maNoi; }
		            if (_locSa >= 0 && !v.ContainsKey(_locSa)) { v[_locSa] = PacketCodec.DescribeSlot(_locSa); }
		            string khoa = string.Join(UiText.BGB(), v.Select(q => q.Key + UiText.aLv() + q.Value));
		            // The list is not replaced while the drop-down is open. Because _khoaLoc is
		            // only stored after applying, the next call tries again.
		            if (khoa == _khoaLoc || _loc.IsDropDownOpen) return;
		            _khoaLoc = khoa; _datLoc = true;
		            try
		            {
		                _locSaDs.Clear(); _locSaDs.AddRange(v.Keys);
		                var mang = new List<string> { UiText.BoC() };
		                mang.AddRange(v.Values);
		                _loc.ItemsSource = mang;
			            // _locSa is always present here when it is 0 or more, because it was added
			            // above, so IndexOf never returns -1. The +1 skips the "all" item.
			            _loc.SelectedIndex = _locSa >= 0 ? _locSaDs.IndexOf(_locSa) + 1 : 0;
		            }
		            finally { _datLoc = false; }
		        }

		        /// <summary>
		        /// Sets the filter even when v is not yet in the list. The combo then shows item 0,
		        /// but _locSa keeps v, and UpdateFilter adds an entry for it during the rebuild.
		        /// </summary>
		        internal void SelectLocation(int v)
		        {
		            int i = _locSaDs.IndexOf(v);
		            _locSa = v;
		            _datLoc = true;
		            try { _loc.SelectedIndex = i >= 0 ? i + 1 : 0; } finally { _datLoc = false; }
		            _khoaVe = null; if (_p != null) ShowSession(_p);
		        }
			
				        /// <summary>
				        /// Emits a group header each time Position changes from the previous row.
				        /// Rows of one Position must therefore be adjacent, or the header repeats
				        /// for each run of them.
				        /// </summary>
				        private void BuildRows()
				        {
				            _dsDong.Children.Clear(); _hang.Clear();
				            var sang = Sang;
				            _khungBang.Background = ThemeBrush(sang ? UiText.Bcx() : UiText.BcX()); _khungBang.BorderBrush = ThemeBrush(sang ? UiText.Bcz() : UiText.BcZ());
				            _nenDau.Background = ThemeBrush(sang ? UiText.BcY() : UiText.Bcy()); _nenDau.BorderBrush = ThemeBrush(sang ? UiText.Bcz() : UiText.BcZ());
				            if (_bm.Dong.Count == 0)
				            {
				                var rong = new TextBlock { Text = DiagnosticReportBuilder.ChuBangRong, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
				                rong.Margin = new Avalonia.Thickness(CHU, 18); rong.Foreground = ThemeBrush(UiText.BDa()); _dsDong.Children.Add(rong); return;
				            }
				            var dem = new int[3];
		            // Only positions 0 to 2 are counted. Any other position is clamped to 0 or 2
		            // for the count shown in its group header.
		            foreach (var d in _bm.Dong) if (d.Position >= 0 && d.Position < 3) dem[d.Position]++;
	            int gan = -1;
	            for (int i = 0; i < _bm.Dong.Count; i++)
	            {
	                var d = _bm.Dong[i];
	                if (d.Position != gan) { _dsDong.Children.Add(BuildGroupHeader(d.Position, dem[Math.Min(2, Math.Max(0, d.Position))], sang)); gan = d.Position; }
	                var h = BuildRow(d, i, sang); _hang.Add(h); _dsDong.Children.Add(h);
	            }
	            UpdateSelection();
	        }

	        private Avalonia.Controls.Control BuildGroupHeader(int tt, int dem, bool sang)
	        {
	            var ngang = new DockPanel { LastChildFill = true, Margin = new Avalonia.Thickness(CHU, 0, CHU, 0), MinHeight = 30 };
	            if (tt == 0)
	            {
	                var chu = DiagnosticReportBuilder.GetSummaryHeaders();
	                var v = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	                v.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, Fill = ThemeBrush(UiText.BDe()), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
	                v.Children.Add(new TextBlock { Text = chu[1], FontSize = CHU_NHO, Foreground = ThemeBrush(UiText.BDb()), Margin = new Avalonia.Thickness(0, 0, CHU, 0) });
	                v.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7, Fill = ThemeBrush(UiText.BDd()), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
	                v.Children.Add(new TextBlock { Text = chu[0], FontSize = CHU_NHO, Foreground = ThemeBrush(UiText.BDb()) });
	                DockPanel.SetDock(v, Avalonia.Controls.Dock.Right);
	                // The legend is shown only in group 0, and it hides in compact mode below 860
	                // px. Width is read when the rows are built.
	                v.IsVisible = !IsCompact || this.Bounds.Width >= 860;
	                ngang.Children.Add(v);
	            }
	            ngang.Children.Add(new TextBlock { Text = DiagnosticReportBuilder.GetStateHint(tt) + UiText.nb() + dem, FontSize = CHU_TD, FontWeight = Avalonia.Media.FontWeight.SemiBold, LetterSpacing = 0.6, Foreground = ThemeBrush(UiText.BDa()), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

	            return new Border { Child = ngang, Background = ThemeBrush(UiText.BcY()), BorderBrush = ThemeBrush(UiText.Bcz()), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1) };
	        }

	        private Avalonia.Controls.Border BuildRow(TableRow d, int thuTri, bool sang)
	        {
	            var hang = new Grid { ColumnDefinitions = BuildColumns(), Margin = new Avalonia.Thickness(10, 0, CHU, 0), MinHeight = 48 };
	            var mauChu = d.Position == 0 ? ThemeBrush(UiText.BDA()) : ThemeBrush(UiText.BDa());

	            // ── Nhãn loại ──
	            var tapNai = d.Position == 0;
	            string mauTap = tapNai ? (d.Level >= 2 ? UiText.BDe() : UiText.BDd()) : UiText.BDa();
	            Avalonia.Media.IBrush nenNhan, vienNhan;
	            Avalonia.Media.IBrush maNhan = null;
	            // Light theme, group 0: filled badge. Light theme, other groups: outlined badge.
	            // Dark theme: translucent fill, at 20% for group 0 and 11% otherwise.
	            if (sang && tapNai)
	            {
	                nenNhan = d.Level >= 2 ? ThemeBrush(UiText.BDe()) : ThemeBrush(UiText.BDf());
	                vienNhan = d.Level >= 2 ? ThemeBrush(UiText.Bcx()) : ThemeBrush(UiText.BDF());
	            }
	            else if (sang)
	            {
	                nenNhan = ThemeBrush(UiText.Bcx());
	                maNhan = ThemeBrush(UiText.BcZ());
	                vienNhan = ThemeBrush(UiText.BDa());
	            }
	            else
	            {
	                nenNhan = ThemeBrush(tapNai ? mauTap : d.Position == 1 ? UiText.BDB() : UiText.BDa(), tapNai ? 0.20 : 0.11);
	                vienNhan = tapNai ? ThemeBrush(mauTap) : ThemeBrush(UiText.BDa());
	            }
			            var nhanTap = new Border { Background = nenNhan, BorderBrush = maNhan, BorderThickness = new Avalonia.Thickness(maNhan != null ? 1.2 : 0), CornerRadius = new Avalonia.CornerRadius(5), Padding = new Avalonia.Thickness(8, 3), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 4, 0),
                Child = MakeText(DiagnosticReportBuilder.GetTypeLabel(d), CHU_TD, vienNhan, Avalonia.Media.FontWeight.Bold) };
			            hang.Children.Add(nhanTap);

			            // ── Mã (dòng trên) + nghĩa (dòng dưới) ──
			            DiagnosticReportBuilder.SplitRowName(d, out string maNoi, out string fmi);
	            StackPanel noiDung = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 6, 0), Spacing = 1 };
	            noiDung.Children.Add(MakeText(maNoi, CHU_NHO, ThemeBrush(UiText.BDA()), Avalonia.Media.FontWeight.Bold));
	            noiDung.Children.Add(MakeText(fmi, CHU_NHO, ThemeBrush(UiText.BDb())));
	            Grid.SetColumn(noiDung, 1); hang.Children.Add(noiDung);

	            // ── Nội dung ──
	            DiagnosticReportBuilder.SplitHeader(d.NoiDung, out string moTa, out string phuNote);
	            StackPanel mota = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 6, 0), Spacing = 1 };
		            mota.Children.Add(MakeText(moTa, CHU, mauChu));
	            if (phuNote.Length > 0) mota.Children.Add(MakeText(phuNote, CHU_NHO, ThemeBrush(UiText.BDa())));
	            ToolTip.SetTip(mota, d.NoiDung);
	            Grid.SetColumn(mota, 2);
	            hang.Children.Add(mota);

	            // ── Mã trả về + nhãn số lần ──
                string maTra = DiagnosticReportBuilder.ParseCount(d.ResponseCode, out int nho);
	            Avalonia.Controls.Control ma;
	            if (d.Items.Count == 0) ma = MakeText(maTra, CHU_NHO, ThemeBrush(UiText.BDb()), Avalonia.Media.FontWeight.Normal);
                else
	            {
	                // The badge is shown only for rows with Items and a non-empty label.
	                var nhan = DiagnosticReportBuilder.FormatRowCount(nho);
	                var hop = MakeText(maTra, CHU, ThemeBrush(UiText.BDC()), Avalonia.Media.FontWeight.SemiBold);
	                if (nhan.Length == 0) ma = hop;
	                else
	                {
	                    var nhan2 = new Border { BorderBrush = ThemeBrush(UiText.BDd(), 0.45), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(3), Padding = new Avalonia.Thickness(5, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = MakeText(nhan, CHU_TD, ThemeBrush(UiText.BDd()), Avalonia.Media.FontWeight.Bold) };
	                    // Compact mode stacks the count badge under the code. Wide mode docks it
	                    // right, added before hop because of LastChildFill.
	                    if (IsCompact)
	                    {
	                        var cum = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	                        nhan2.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
	                        cum.Children.Add(hop);
	                        cum.Children.Add(nhan2);
	                        ma = cum;
	                    }
	                    else
	                    {
	                        var ngangHop = new DockPanel { LastChildFill = true, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	                        DockPanel.SetDock(nhan2, Avalonia.Controls.Dock.Right);
	                        nhan2.Margin = new Avalonia.Thickness(6, 0, 0, 0);
	                        ngangHop.Children.Add(nhan2);
	                        ngangHop.Children.Add(hop);
	                        ma = ngangHop;
	                    }
	                }
	            }
	            // Column 7 is hidden in compact mode, so the footer marker goes under the code
	            // instead.
	            if (IsCompact && d.Footer != null)
	            {
	                var kem = new StackPanel { Spacing = 1, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
	                kem.Children.Add(ma);
	                kem.Children.Add(MakeText(UiText.Boc(), CHU_TD, ThemeBrush(UiText.BDC()), Avalonia.Media.FontWeight.Normal));
	                ma = kem;
	            }
	            ma.Margin = new Avalonia.Thickness(4, 0, 6, 0);
	            ToolTip.SetTip(ma, d.ResponseCode);
	            Grid.SetColumn(ma, 3); hang.Children.Add(ma);

	            var gia = DiagnosticReportBuilder.GetRowCells(d);
	            for (int i = 0; i < 3; i++)
	            {
	                var lbl = MakeText(gia[i], CHU, mauChu);
	                lbl.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
	                Grid.SetColumn(lbl, 4 + i); hang.Children.Add(lbl);
	            }

	            if (!IsCompact && d.Footer != null)
	            {
	                var sao = MakeText(UiText.BoD(), 16, ThemeBrush(UiText.BDC()));
	                sao.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
	                Grid.SetColumn(sao, 7); hang.Children.Add(sao);
	            }

	            // The selection bar must stay the second child of the row panel, because
	            // UpdateSelection reaches it as Children[1].
	            var thanh = new Border { Width = 3, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 2), Background = ThemeBrush(UiText.BDC()), IsVisible = false };
	            var khungHang = new Panel();
	            khungHang.Children.Add(hang);
	            khungHang.Children.Add(thanh);
		            // Tag holds the row's index in _bm.Dong at build time, and the click handler
		            // selects by that index.
		            var khungKhe = new Border { Child = khungHang, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), BorderBrush = ThemeBrush(UiText.Bcz()), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand), Tag = thuTri };
	            // Clicking does not scroll. Focus moves to the table so the arrow keys, handled on
	            // _cuonBang, work next.
	            khungKhe.PointerPressed += (s, _) => { Select((int)((Border)s).Tag, false); _cuonBang.Focus(); };
	            return khungKhe;
        }

	        private void UpdateSelection()
	        {
	            var sang = Sang;
	            for (int v = 0; v < _hang.Count; v++)
	            {
	                bool c = v == _chon;
		                // Striping counts rows only, not group headers. The selected row gets the
		                // accent tint at 12% in light and 20% in dark instead.
		                _hang[v].Background = c ? ThemeBrush(UiText.BDC(), sang ? 0.12 : 0.20) : ((v & 1) == 1 ? ThemeBrush(UiText.BcY()) : null);
	                ((Avalonia.Controls.Panel)_hang[v].Child).Children[1].IsVisible = c;
	            }
	        }

	        internal void SelectRow(int i) => Select(i, true);
        /// <summary>
        /// Out-of-range indexes are ignored. cogioi scrolls the row into view; keyboard moves and
        /// SelectRow pass true, clicks pass false.
        /// </summary>
        private void Select(int i, bool cogioi)
	        {
	            if (i < 0 || i >= _bm.Dong.Count) return;
	            _chon = i;
		            _khoaChon = _bm.Dong[i].Key;
	            UpdateSelection(); UpdateDetail();
	            if (cogioi && i < _hang.Count) _hang[i].BringIntoView();
	        }

	        /// <summary>
	        /// The key combines the row's shown fields with the theme, so reselecting the same row
	        /// does not rebuild the cards.
	        /// </summary>
	        private void UpdateDetail()
	        {
	            var dong = _chon >= 0 && _chon < _bm.Dong.Count ? _bm.Dong[_chon] : null;
				            string khoa = (dong == null ? UiText.Be() : dong.Key + dong.ResponseCode + dong.Link.OccurrenceCount + (dong.Footer != null)) + UiText.ah() + Sang;
	            if (khoa == _khoaChiTiet) return;
	            _khoaChiTiet = khoa;
				            // The comparison cards appear only for a selected row without OemInfo.
				            // Otherwise the whole detail area is hidden.
				            bool rong = dong != null && dong.OemInfo == null;
				            _cuonChiTiet.IsVisible = rong;
				            if (!rong) return;
	            BuildCodeCard(dong);
	            BuildFreezeCard(dong);
	        }

        private void BuildCodeCard(TableRow dong)
	        {
	            var cap = DiagnosticReportBuilder.CreateDetail(dong.Link, dong.Items, dong.Hang);
	            string mau = cap.Level == 2 ? UiText.BDe() : cap.Level == 1 ? UiText.BDd() : UiText.BDa();

	            _maTrai.Children.Clear(); _maPhai.Children.Clear();
	            _maTrai.Children.Add(new TextBlock { Text = cap.DongMa, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = ThemeBrush(UiText.BDA()) });
	            _maTrai.Children.Add(new TextBlock { Text = cap.NghiaFmi, FontSize = CHU, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = ThemeBrush(mau) });
	            if (cap.Description.Length > 0)
	                _maTrai.Children.Add(new TextBlock { Text = cap.Description, FontSize = CHU_NHO, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = ThemeBrush(UiText.BDa()) });
	            var nhan = new Border { Child = new TextBlock { Text = cap.Nhan, FontSize = CHU_NHO, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = ThemeBrush(mau), TextWrapping = Avalonia.Media.TextWrapping.Wrap }, Background = ThemeBrush(mau, cap.Level == 0 ? 0.12 : 0.18), CornerRadius = new Avalonia.CornerRadius(4), Padding = new Avalonia.Thickness(8, 2), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
		            _maPhai.Children.Add(nhan);
		            var xuong = new TextBlock { Text = cap.DongHop, FontSize = CHU_TD, Foreground = ThemeBrush(UiText.BDB()), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
		            _maPhai.Children.Add(xuong);
	
	            _maVach.Background = ThemeBrush(mau);
	            _theMa.Classes.Set(UiText.BDp(), true);
	            _theMa.Padding = new Avalonia.Thickness(0);
	            _theMa.Background = ThemeBrush(UiText.Bcx());
	            _theMa.BorderBrush = ThemeBrush(UiText.BcZ());
	            _theMa.CornerRadius = new Avalonia.CornerRadius(7);
	            _theMa.ClipToBounds = true;
	            ArrangeCodeCard();
	        }

	        // Thẻ rộng: hai cột cạnh nhau; thẻ hẹp: phần phải xếp lên trên.
	        private void ArrangeCodeCard()
	        {
	            bool camKe = _theMa.Bounds.Width <= 0 || _theMa.Bounds.Width >= 600;
	            string khoa = camKe ? UiText.Bod() : UiText.qn();
	            if ((string)_maNoi.Tag == khoa) return;
	            _maNoi.Tag = khoa;
	            if (camKe)
	            {
	                _maNoi.RowDefinitions = new RowDefinitions(UiText.BoE());
	                _maNoi.ColumnDefinitions = new ColumnDefinitions(UiText.BGb());
	                Grid.SetRow(_maTrai, 0); Grid.SetColumn(_maTrai, 0);
	                Grid.SetRow(_maPhai, 0); Grid.SetColumn(_maPhai, 1);
	                _maPhai.Margin = new Avalonia.Thickness(16, 0, 0, 0);
	                _maPhai.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
	                foreach (var v in _maPhai.Children) ((Control)v).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
	            }
	            else
	            {
	                _maNoi.ColumnDefinitions = new ColumnDefinitions(UiText.aaf());
	                _maNoi.RowDefinitions = new RowDefinitions(UiText.Boe());
	                Grid.SetRow(_maPhai, 0); Grid.SetColumn(_maPhai, 0);
	                Grid.SetRow(_maTrai, 1); Grid.SetColumn(_maTrai, 0);
	                _maPhai.Margin = new Avalonia.Thickness(0, 0, 0, 8);
	                _maPhai.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
	                foreach (var v in _maPhai.Children) ((Control)v).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
	            }
	        }

	        /// <summary>
	        /// A row without Footer gets a dashed placeholder with the row title and no card class.
	        /// Otherwise GetSensorHeaders and GetFreezeCells must supply at least six entries,
	        /// giving two rows of three.
	        /// </summary>
	        private void BuildFreezeCard(TableRow dong)
        {
                var th = dong.Footer;
                var noi = new StackPanel { Spacing = 8 };
                noi.Children.Add(new TextBlock { Text = DiagnosticReportBuilder.TieuDeFreeze, FontSize = CHU_TD, FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = th != null ? ThemeBrush(UiText.BDC()) : ThemeBrush(UiText.BDB()) });
                if (th == null)
                {
                    noi.Children.Add(new TextBlock { Text = DiagnosticReportBuilder.BuildRowTitle(dong), FontSize = CHU, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = ThemeBrush(UiText.BDB()) });
                    var khungNet = new Avalonia.Controls.Shapes.Rectangle { Fill = ThemeBrush(UiText.BcY()), Stroke = ThemeBrush(UiText.Bcz()), StrokeThickness = 1, StrokeDashArray = new AvaloniaList<double> { 4, 3 }, RadiusX = 7, RadiusY = 7 };
                    var lop = new Panel();
                    lop.Children.Add(khungNet);
                    lop.Children.Add(new Border { Child = noi, Padding = new Avalonia.Thickness(CHU, 10, CHU, CHU_TD) });
                    _theFf.Child = lop;
                    _theFf.Background = null; _theFf.BorderThickness = new Avalonia.Thickness(0);
                    _theFf.Classes.Set(UiText.BDp(), false);
                    return;
                }
                var hop = new Avalonia.Controls.Primitives.UniformGrid { Columns = 3 };
                var nhanHop = DiagnosticReportBuilder.GetSensorHeaders(); var giaHop = DiagnosticReportBuilder.GetFreezeCells(th);
                for (int i = 0; i < 6; i++)
                {
                    var o = new StackPanel { Spacing = 2 };
                    o.Children.Add(MakeText(nhanHop[i], CHU_TD, ThemeBrush(UiText.BDa()), Avalonia.Media.FontWeight.Normal));
                    // The sixth cell uses the smaller, normal-weight style.
                    o.Children.Add(MakeText(giaHop[i], i == 5 ? CHU : 18, i == 5 ? ThemeBrush(UiText.BDa()) : ThemeBrush(UiText.BDA()), i == 5 ? Avalonia.Media.FontWeight.Normal : Avalonia.Media.FontWeight.Bold));
                    hop.Children.Add(new Border { Child = o, Background = ThemeBrush(UiText.BcY()), BorderBrush = ThemeBrush(UiText.Bcz()), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(5), Padding = new Avalonia.Thickness(8, 5), Margin = new Avalonia.Thickness(0, 0, 6, 6) });
                }
                noi.Children.Add(hop);
                noi.Children.Add(new TextBlock { Text = DiagnosticReportBuilder.GetAttemptText(th), FontSize = CHU_TD, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = ThemeBrush(UiText.BDB()) });
                _theFf.Child = new Border { Child = noi, Padding = new Avalonia.Thickness(CHU, 10, 8, 10) };
                _theFf.Classes.Set(UiText.BDp(), true); _theFf.Padding = new Avalonia.Thickness(0);
                _theFf.Background = ThemeBrush(UiText.Bcx()); _theFf.BorderBrush = ThemeBrush(UiText.BcZ()); _theFf.BorderThickness = new Avalonia.Thickness(1); _theFf.CornerRadius = new Avalonia.CornerRadius(7);
        }

        // Nhận báo cáo từ lượt chạy; chỉ còn hiệu lực khi phiên và bộ chạy vẫn là cái lúc tạo.
        private sealed class PreviewSink : ISessionListener
        {
            private readonly RecordGridView _v;
            private readonly SpeedTestSession _phien;
            private readonly SessionRecorder _bom;
            internal bool LuonKhong;

            /// <summary>
            /// A sink goes stale once the view shows another session, the session gets a different
            /// Runner, or the session is closing. A sink made while no session was available has a
            /// null _phien and is therefore never valid.
            /// </summary>
            private bool ConHieuLuc => _phien != null && _v.Phien == _phien && _phien.Runner == _bom && !_phien.DangDong;

            public PreviewSink(RecordGridView v)
            {
                _v = v;
                _phien = v.Phien;
                _bom = _phien?.Runner;
            }

            public string Summary
            {
                set
                {
                    if (!ConHieuLuc) return;
                    _v._ttXoa.Text = value;
                    _v.UpdateDeleteButton();
                }
            }

            public bool DeleteEnabled
            {
                set
                {
                    if (!ConHieuLuc) return;
                    _v._nutXoaMoHinh = value;
                    _v.UpdateDeleteButton();
                }
            }

            /// <summary>
            /// The sink is checked both before and after the await, because the session can change
            /// or close while the dialog is open. In that case the answer is never delivered.
            /// LuonKhong or the launcher flag forces the answer to false, whatever the user picked.
            /// </summary>
            public async void ConfirmAsync(string chu, Action<bool> tra)
            {
                if (!ConHieuLuc) return;
                bool dongY = await MessageDialog.ConfirmAsync(TopLevel.GetTopLevel(_v) as Window, Labels.ProductName, chu, _v.KhiMoHop);
                if (LuonKhong || Launcher.Args.HasOption(UiText.Bfl())) dongY = false;
                if (ConHieuLuc) tra(dongY);
            }

            /// <summary>
            /// Validity is checked when the action runs on the UI thread, not when it is posted.
            /// </summary>
            public void PostToUi(Action hanh)
            {
                Dispatcher.UIThread.Post(() => { if (ConHieuLuc) hanh(); });
            }

            /// <summary>
            /// This is a one-shot 2.5 s timer: it stops on its first tick, and each call creates a
            /// new one.
            /// </summary>
            public void StartTimer()
            {
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    ErrorReporter.InvokeSafely(RefreshIfVisible, UiText.Bqg());
                };
                t.Start();
            }

            /// <summary>
            /// A hidden view is skipped and nothing is queued. It is redrawn on the next
            /// ShowSession.
            /// </summary>
            public void RefreshIfVisible()
            {
                if (_v.IsEffectivelyVisible) Refresh();
            }

            /// <summary>
            /// Clearing the render key forces a rebuild even when the report is unchanged.
            /// </summary>
            public void Refresh()
            {
                if (!ConHieuLuc) return;
                _v._khoaVe = null;
                if (_v._p != null) _v.ShowSession(_v._p);
            }
        }
    }
}
