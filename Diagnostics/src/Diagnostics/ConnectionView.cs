/*
 * Builds a connection screen and keeps it in step with the session, licence and adapter state held
 * by the owning window and by static classes such as SessionConfig, CanBridge, StatusBuilder and
 * DriverSelector. The constructor creates every control once and wires its handlers. After almost
 * every action, RefreshView re-reads that shared state and updates texts, brushes, visibility and
 * enabled flags. Licence requests run CanBridge calls on a worker thread and post their results
 * back to the UI thread, where the _dangKiem flag blocks overlapping requests. ApplyLayout
 * switches the grid between one and two columns as the width changes, and BuildLayoutReport
 * measures the result against alignment checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Threading;
using FlashTool;
using App.Session;
using Rendering;
using UiText = Resources.UiText;

namespace Diagnostics
{
    /// <summary>
    /// Holds no data model of its own. Live state comes from the window's Phien session and from
    /// static config and bridge classes. The fields below mostly hold controls that the constructor
    /// builds once and RefreshView updates in place.
    /// </summary>
    internal sealed class ConnectionView : Avalonia.Controls.UserControl {
        
        /// <summary>
        /// The owning window. Its Phien session drives the busy checks, and tab, screen, test-mode
        /// and regeneration requests are forwarded to it.
        /// </summary>
        private readonly Mirovia.Preview.MainWindow _w;
        
        private readonly Avalonia.Controls.Grid _goc;
        
        private readonly Avalonia.Controls.Grid _khoi;
        
        private readonly SpacedStackPanel _phai;
        
        private readonly Avalonia.Controls.StackPanel _hangGd;

        private readonly Avalonia.Controls.ScrollViewer _cuon;

        private readonly BrandWordmark _logo;

        private readonly Avalonia.Controls.TextBlock _tenRieng;

        private readonly Avalonia.Controls.TextBlock _phuDe;

        private readonly Avalonia.Controls.TextBlock _chiDoc;

        private readonly Avalonia.Controls.DockPanel _hangChan;

        private readonly Avalonia.Controls.Border _theTrai;

        private readonly EvenStackPanel _bang;

        /// <summary>
        /// Cache key from the last table build. RebuildTable skips rebuilding when a freshly
        /// computed key equals it, and a theme change resets it to force a rebuild.
        /// </summary>
        private string _khoaBang;

        /// <summary>
        /// Adapter status item. RefreshStatusItems, SelectAdapter and SetStatusFilter recompute it
        /// and ChuAdapter reads it. RebuildTable does not put it in the table.
        /// </summary>
        private CheckResult _ttAdapter;

        private CheckResult _ttPhien;

        /// <summary>
        /// Third table row. RefreshStatusItems builds it, and RebuildTable places it after the
        /// licence and server rows.
        /// </summary>
        private CheckResult _ttPhienBan;

        private readonly Avalonia.Controls.TextBlock _khTieuDe;

        private readonly Avalonia.Controls.Border _khNhan;

        private readonly Avalonia.Controls.TextBlock _khNhanChu;

        private readonly Avalonia.Controls.TextBlock _khDong;

        private readonly Avalonia.Controls.StackPanel _khKhoi;

        private readonly Avalonia.Controls.TextBlock _khMa;

        private readonly Avalonia.Controls.TextBox _oMa;

        private readonly Avalonia.Controls.Button _kichHoat;

        private readonly Avalonia.Controls.TextBlock _svGon;

        private readonly Avalonia.Controls.TextBlock _svDoi;

        private readonly Avalonia.Controls.TextBlock _svNhan;

        private readonly Avalonia.Controls.TextBox _oServer;

        private readonly Avalonia.Controls.StackPanel _svMo;

        private readonly Avalonia.Controls.Button _huyMa;

        private readonly Avalonia.Controls.Button _capLai;

        private readonly Avalonia.Controls.TextBlock _khLoi;

        /// <summary>
        /// Level of the text in _khLoi. SetMessage sets it together with that text, and
        /// LevelColorKey maps it to a brush key.
        /// </summary>
        private MessageLevel _mucLoi;

        /// <summary>
        /// True while a licence request (verify, activate, pair, end, revoke or renew) is in
        /// flight. It disables the activate, revoke, renew and connect buttons and makes Activate
        /// return at once. Each request path clears it in its UI-thread callback.
        /// </summary>
        private bool _dangKiem;

        private readonly Avalonia.Controls.Button[] _cheDo;

        private readonly Avalonia.Controls.TextBlock _canhBaoKb;

        /// <summary>
        /// Scenario from TestReportWriter.LoadScenario. It is passed to StatusBuilder.BuildChoice
        /// to fill the mode buttons and is reloaded after the test mode changes.
        /// </summary>
        private Sequence _kb;
        
        private readonly Avalonia.Controls.Button _ketNoi;

        private readonly Avalonia.Controls.TextBlock _ketNoiChu;

        private readonly ContainerIcon _khoa;

        private readonly Avalonia.Controls.TextBlock _goiY;

        private readonly Avalonia.Controls.TextBlock _trangThai;

        private readonly Avalonia.Controls.Button _ketThuc;

        /// <summary>
        /// Adapter selection set by SetStatusFilter for one status value and null otherwise. It is
        /// passed to StatusBuilder.GetAdapterStatus.
        /// </summary>
        private AdapterSelection _tkAdapter;

        /// <summary>
        /// Status value pushed in through SetStatusFilter. RefreshView compares it with fixed
        /// UiText values to override the status line and to show the end button.
        /// </summary>
        private string _tkTrangThai;

        private readonly Avalonia.Controls.Button _moBienBan;

        private readonly Avalonia.Controls.TextBlock _nguon;

        private readonly Avalonia.Controls.ComboBox _toc;

        private readonly Avalonia.Controls.Button _chayThu;

        private readonly Avalonia.Controls.Button _batPhat;

        private readonly Avalonia.Controls.StackPanel _congCu;

        private Avalonia.Controls.Border _theCongCu;

        private readonly Avalonia.Controls.StackPanel _chan;

        private readonly Avalonia.Controls.TextBlock _congCuNhan;

        private readonly Avalonia.Controls.TextBlock _gioiThieu;

        private readonly Avalonia.Controls.TextBlock _nangCao;

        private readonly Avalonia.Controls.Border _theNangCao;

        private Avalonia.Controls.Button _moCc;

        private readonly Avalonia.Controls.Button _nghienCuu;

        private readonly Avalonia.Controls.TextBlock _serverKn;

        private readonly Avalonia.Controls.TextBlock _adapter;

        private readonly Avalonia.Controls.Button _kiemDriver;

        /// <summary>
        /// True while the background driver report is built. It disables connect, the tool row and
        /// the driver button, and makes OnDriverCheckClick return early.
        /// </summary>
        private bool _dangDoDriver;

        private readonly Avalonia.Controls.Button[] _gd;

        /// <summary>
        /// Folder used for session playback. It starts from FindDataDirectory and is replaced by a
        /// folder chosen in PickFolderAsync. It can be null or empty, and RefreshView then shows a
        /// fallback text.
        /// </summary>
        private string _thuMuc;

        /// <summary>
        /// Whether the advanced card is shown. It starts from the saved research setting and flips
        /// each time _nangCao is clicked.
        /// </summary>
        private bool _nangCaoMo;

        /// <summary>
        /// Layout state from the last grid rebuild. _hep is the narrow flag, _daXep records that a
        /// rebuild has happened, and _rongCot is the column width used. Together they let
        /// ApplyLayout skip the rebuild when nothing relevant changed.
        /// </summary>
        private bool _hep;

        private bool _daXep;

        /// <summary>
        /// Cache key for the two mode buttons. RefreshView rebuilds their content only when this
        /// key changes.
        /// </summary>
        private string _cheDoKey;

        private WrapPanel2 _hangCongCu;

        private double _rongCot;

        /// <summary>
        /// Rows currently shown in the table, replaced on each RebuildTable that gets past the key
        /// check. SoDongBang and EntryText read it.
        /// </summary>
        private List<CheckResult> _ds;

        /// <summary>
        /// Optional full detail text per row, looked up for the detail tooltip. When a row has no
        /// entry here, the tooltip falls back to the row's own ChiTiet.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<CheckResult, string> _chiTietDu;

        /// <summary>
        /// True only when the session is not live, SessionGate2 holds no name, and flash is neither
        /// open nor being written. The driver check needs all four conditions, so RefreshView and
        /// OnDriverCheckClick both test this.
        /// </summary>
        private bool AdapterRanh {
            get {
                return !_w.Phien.DangSong && SessionGate2.TenDangGiu.Length == 0 && !SessionGate2.FlashDangMo && !SessionGate2.FlashDangGhi;
            }
        }

        internal bool KiemDriverMo {
            get { return _kiemDriver.IsEnabled; }
        }

        /// <summary>
        /// Every control field is created first, because the later steps attach handlers to them
        /// and add them to panels. Settings are loaded before the saved theme is applied and before
        /// the research setting seeds _nangCaoMo, so both read stored values.
        /// </summary>
        internal ConnectionView(Mirovia.Preview.MainWindow window) {
            _goc = new Grid { RowDefinitions = new RowDefinitions(UiText.BFv()) };
            _khoi = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _phai = new SpacedStackPanel();
            _hangGd = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0d, HorizontalAlignment = HorizontalAlignment.Right };
            _cuon = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            _logo = new BrandWordmark { BrandHeight = 40d, HorizontalAlignment = HorizontalAlignment.Left };
            _tenRieng = new TextBlock { FontSize = 22.7, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
            _phuDe = new TextBlock { FontSize = 13d, TextTrimming = TextTrimming.CharacterEllipsis };
            _chiDoc = new TextBlock { FontSize = 12d, VerticalAlignment = VerticalAlignment.Center };
            _hangChan = new DockPanel();
            _theTrai = new Border();
            _bang = new EvenStackPanel();
            _khoaBang = UiText.Empty2();
            _khTieuDe = new TextBlock { FontSize = 12d, FontWeight = FontWeight.Bold, LetterSpacing = 0.4, VerticalAlignment = VerticalAlignment.Center };
            _khNhan = new Border { CornerRadius = new CornerRadius(10d), Padding = new Thickness(9d, 2d), VerticalAlignment = VerticalAlignment.Center };
            _khNhanChu = new TextBlock { FontSize = 11d, FontWeight = FontWeight.Bold };
            _khDong = new TextBlock { FontSize = 13d, TextWrapping = TextWrapping.Wrap };
            _khKhoi = new StackPanel { Spacing = 6d };
            _khMa = new TextBlock { FontSize = 12d, TextWrapping = TextWrapping.Wrap };
            _oMa = new TextBox { FontFamily = MONO, FontSize = 13d };
            _kichHoat = new Button();
            _svGon = new TextBlock { FontSize = 12d, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            _svDoi = new TextBlock { FontSize = 12d, Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8d, 0d, 0d, 0d) };
            _svNhan = new TextBlock { FontSize = 12d };
            _oServer = new TextBox { FontFamily = MONO, FontSize = 13d };
            _svMo = new StackPanel { Spacing = 4d, IsVisible = false };
            _huyMa = new Button();
            _capLai = new Button();
            _khLoi = new TextBlock { FontSize = 12d, TextWrapping = TextWrapping.Wrap, Text = UiText.Empty2() };
            _cheDo = new Button[] { new Button(), new Button() };
            _canhBaoKb = new TextBlock { FontSize = 12d, TextWrapping = TextWrapping.Wrap };
            _ketNoi = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(16d, 12d) };
            _ketNoiChu = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            _khoa = new ContainerIcon { Margin = new Thickness(0d, 0d, 9d, 0d), VerticalAlignment = VerticalAlignment.Center };
            _goiY = new TextBlock { FontSize = 12d, HorizontalAlignment = HorizontalAlignment.Center };
            _trangThai = new TextBlock { FontSize = 13d, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
            _ketThuc = new Button();
            _moBienBan = new Button { Content = UiText.BFW() };
            _nguon = new TextBlock { FontSize = 12d, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220d, Margin = new Thickness(0d, 0d, 8d, 6d) };
            _toc = new ComboBox { ItemsSource = new string[] { UiText.BFw(), UiText.BFX(), UiText.BFx(), UiText.BFY() }, SelectedIndex = 2, MinWidth = 90d, FontSize = 13d };
            _chayThu = new Button();
            _batPhat = new Button { Content = UiText.BFy() };
            _congCu = new StackPanel { Spacing = 8d };
            _chan = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24d, HorizontalAlignment = HorizontalAlignment.Center };
            _congCuNhan = new TextBlock { FontSize = 12d, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            _gioiThieu = new TextBlock { FontSize = 12d, Cursor = new Cursor(StandardCursorType.Hand) };
            _nangCao = new TextBlock { FontSize = 12d, Cursor = new Cursor(StandardCursorType.Hand) };
            _theNangCao = new Border { IsVisible = false };
            _nghienCuu = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            _serverKn = new TextBlock { FontSize = 12d, TextWrapping = TextWrapping.Wrap, Cursor = new Cursor(StandardCursorType.Hand) };
            _adapter = new TextBlock { TextWrapping = TextWrapping.Wrap, FontFamily = MONO, FontSize = 12d };
            _kiemDriver = new Button { Content = UiText.BFZ() };
            _gd = new Button[] { new Button(), new Button(), new Button() };
            _ds = new List<CheckResult>();
            _chiTietDu = new Dictionary<CheckResult, string>();

            _w = window;
            _thuMuc = Mirovia.Preview.MainWindow.FindDataDirectory();
            SessionConfig.LoadSettings();
            ApplySavedTheme();
            _kb = TestReportWriter.LoadScenario();
            _nangCaoMo = SessionConfig.NghienCuu;

            // Theme row: a label, then three buttons at indexes 0, 1 and 2 for light, dark and
            // device. RefreshView highlights them using the same order.
            var themeLabel = new TextBlock { Text = UiLabels.GdNhan, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 10d, 0d) };
            themeLabel.Classes.Add(UiText.BDn());
            themeLabel.FontSize = 13d;
            _hangGd.Children.Add(themeLabel);
            for (int i = 0; i < 3; i++) {
                // Copy of the loop counter so each click handler captures its own value. Capturing
                // i directly would give every handler the final value 3.
                int index = i;
                _gd[i].Classes.Add(UiText.BDz());
                _gd[i].Padding = new Thickness(14d, 6d);
                _gd[i].FontSize = 13d;
                _gd[i].Content = i == 0 ? UiLabels.GdSang : i == 1 ? UiLabels.ThemeDark : UiLabels.ThemeDevice;
                _gd[i].Click += (sender, e) => ChangeTheme((ThemeMode)index);
                _hangGd.Children.Add(_gd[i]);
            }
            _hangGd.Margin = new Thickness(0d, 12d, 14d, 0d);

            var header = new StackPanel { Spacing = 6d, Margin = new Thickness(16d, 20d, 16d, 16d) };
            header.Children.Add(_logo);
            header.Children.Add(_tenRieng);
            header.Children.Add(_phuDe);
            var divider = new Border { Height = 1d, Margin = new Thickness(16d, 0d) };
            // The divider background is bound to a resource observable, so it follows theme
            // changes without the divider being rebuilt.
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable(UiText.BcZ()), BindingPriority.LocalValue);
            _bang.Margin = new Thickness(0d, 0d, 0d, 6d);
            var leftDock = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(divider, Dock.Top);
            leftDock.Children.Add(header);
            leftDock.Children.Add(divider);
            leftDock.Children.Add(_bang);
            _theTrai.Child = leftDock;
            _theTrai.Classes.Add(UiText.BDo());
            _theTrai.Padding = new Thickness(0d);

            // Licence card: a title row with a badge docked right, a status line, the code entry
            // block, revoke and renew buttons, and a message line at the bottom.
            _khNhan.Child = _khNhanChu;
            var titleRow = new DockPanel();
            DockPanel.SetDock(_khNhan, Dock.Right);
            titleRow.Children.Add(_khNhan);
            titleRow.Children.Add(_khTieuDe);
            _kichHoat.Classes.Add(UiText.BDz());
            _kichHoat.Classes.Add(UiText.Bdb());
            _kichHoat.Click += OnActivateClick;
            // Pressing Enter in the code box runs the same Activate path as the button.
            _oMa.KeyDown += OnCodeKeyDown;
            var codeRow = new DockPanel();
            DockPanel.SetDock(_kichHoat, Dock.Right);
            _kichHoat.Margin = new Thickness(8d, 0d, 0d, 0d);
            codeRow.Children.Add(_kichHoat);
            codeRow.Children.Add(_oMa);
            var serverRow = new DockPanel();
            DockPanel.SetDock(_svDoi, Dock.Right);
            serverRow.Children.Add(_svDoi);
            serverRow.Children.Add(_svGon);
            // Clicking the change link swaps the compact server line for the editable server box
            // and focuses it. serverRow is the captured local row being hidden.
            _svDoi.PointerReleased += (sender, e) => {
                _svMo.IsVisible = true;
                serverRow.IsVisible = false;
                _oServer.Focus();
            };
            _svMo.Children.Add(_svNhan);
            _svMo.Children.Add(_oServer);
            _khKhoi.Children.Add(_khMa);
            _khKhoi.Children.Add(codeRow);
            _khKhoi.Children.Add(serverRow);
            _khKhoi.Children.Add(_svMo);
            foreach (Button button in new Button[] { _huyMa, _capLai }) {
                button.Classes.Add(UiText.BDz());
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.FontSize = 13d;
            }
            _kichHoat.FontSize = 13d;
            _huyMa.Click += OnRevokeClick;
            _capLai.Click += OnRenewClick;
            var licencePanel = new StackPanel { Spacing = 8d };
            licencePanel.Children.Add(titleRow);
            licencePanel.Children.Add(_khDong);
            licencePanel.Children.Add(_khKhoi);
            licencePanel.Children.Add(_huyMa);
            licencePanel.Children.Add(_capLai);
            licencePanel.Children.Add(_khLoi);
            _phai.Children.Add(LayoutFactory.WrapInBorder(licencePanel));

            // The two mode buttons go in grid columns 0 and 2 (i * 2), so the column string from
            // UiText.BFz() must define at least three columns. SelectMode receives the button
            // index.
            var modePanel = new StackPanel { Spacing = 8d };
            TextBlock modeTitle = LayoutFactory.CreateLabel(UiLabels.TieuDeCheDo, UiText.BDb());
            var modeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BFz()) };
            for (int i = 0; i < 2; i++) {
                int index = i;
                _cheDo[i].Classes.Add(UiText.BDz());
                _cheDo[i].HorizontalAlignment = HorizontalAlignment.Stretch;
                _cheDo[i].VerticalAlignment = VerticalAlignment.Stretch;
                _cheDo[i].HorizontalContentAlignment = HorizontalAlignment.Left;
                _cheDo[i].Click += (sender, e) => SelectMode(index);
                Grid.SetColumn(_cheDo[i], i * 2);
                modeGrid.Children.Add(_cheDo[i]);
            }
            modePanel.Children.Add(modeTitle);
            modePanel.Children.Add(modeGrid);
            modePanel.Children.Add(_canhBaoKb);
            _phai.Children.Add(LayoutFactory.WrapInBorder(modePanel));

            // Session card: the connect button holds a lock icon and a label, followed by a hint,
            // the status text, the end button and the open-report button. RefreshView decides
            // which of these are visible.
            _ketNoi.Classes.Add(UiText.BDz());
            _ketNoi.FontSize = 15d;
            _ketNoi.FontWeight = FontWeight.Bold;
            var connectContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            connectContent.Children.Add(_khoa);
            connectContent.Children.Add(_ketNoiChu);
            _ketNoi.Content = connectContent;
            _ketNoi.Click += OnConnectClick;
            _ketThuc.Classes.Add(UiText.BDz());
            _ketThuc.HorizontalAlignment = HorizontalAlignment.Center;
            _ketThuc.FontSize = 13d;
            _ketThuc.Content = UiLabels.NutNgat;
            _ketThuc.Classes.Add(UiText.BdC());
            _ketThuc.Click += OnEndClick;
            _moBienBan.Classes.Add(UiText.BDz());
            _moBienBan.HorizontalAlignment = HorizontalAlignment.Center;
            _moBienBan.FontSize = 13d;
            _moBienBan.Click += OnOpenReportClick;
            var sessionPanel = new StackPanel { Spacing = 6d };
            sessionPanel.Children.Add(_ketNoi);
            sessionPanel.Children.Add(_goiY);
            sessionPanel.Children.Add(_trangThai);
            sessionPanel.Children.Add(_ketThuc);
            sessionPanel.Children.Add(_moBienBan);
            _chayThu.Classes.Add(UiText.BDz());
            _batPhat.Classes.Add(UiText.BDz());
            _chayThu.HorizontalAlignment = HorizontalAlignment.Stretch;
            _chayThu.HorizontalContentAlignment = HorizontalAlignment.Center;
            _chayThu.FontSize = 13d;
            _chayThu.Click += OnRunTestClick;
            _batPhat.Click += OnPlayClick;
            _batPhat.FontSize = 13d;
            _batPhat.Padding = new Thickness(12d, 5d);
            var playRow = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0d, 0d, 0d, -6d) };
            // The source label keeps the margin from its declaration. The other two controls get a
            // matching right and bottom margin, so spacing stays even when the wrap panel wraps.
            foreach (Control control in new Control[] { _nguon, _toc, _batPhat }) {
                if (control != _nguon) {
                    control.Margin = new Thickness(0d, 0d, 8d, 6d);
                }
                playRow.Children.Add(control);
            }
            var testPanel = new StackPanel { Spacing = 8d };
            testPanel.Children.Add(_chayThu);
            testPanel.Children.Add(playRow);
            var actionPanel = new StackPanel { Spacing = 12d };
            actionPanel.Children.Add(sessionPanel);
            actionPanel.Children.Add(testPanel);
            _phai.Children.Add(LayoutFactory.WrapInBorder(actionPanel));

            _hangCongCu = new WrapPanel2();
            // tabKeys supply the value passed to _w.RequestTab, while tabNames build the
            // translated label; the two arrays differ only in the second entry. Each iteration
            // declares its own tab local for its click handler to capture.
            string[] tabKeys = new string[] { UiText.Bz(), UiText.BY(), UiText.ba() };
            string[] tabNames = new string[] { UiText.Bz(), UiText.Gj(), UiText.ba() };
            for (int i = 0; i < tabKeys.Length; i++) {
                string tab = tabKeys[i];
                AddToolButton(UiText.BfA() + Localization.Translate(UiText.Bfa() + tabNames[i], tabNames[i] + UiText.BfB())).Click += (sender, e) => _w.RequestTab(tab);
            }
            AddToolButton(UiText.Bfb()).Click += OnRegenerateClick;
            _congCuNhan.Margin = new Thickness(0d);
            _congCu.Children.Add(LayoutFactory.CreateLabel(ChuCongCu, UiText.BDb()));
            _congCu.Children.Add(_hangCongCu);
            _congCu.Children.Add(_congCuNhan);
            _theCongCu = LayoutFactory.WrapInBorder(_congCu);
            _phai.Children.Add(_theCongCu);

            _gioiThieu.PointerReleased += OnAboutReleased;
            _nangCao.PointerReleased += OnAdvancedReleased;
            _chan.Children.Add(_gioiThieu);
            _chan.Children.Add(_nangCao);
            _hangChan.Children.Add(_chan);
            _hangChan.Children.Add(_chiDoc);

            _nghienCuu.Classes.Add(UiText.BDz());
            _nghienCuu.Click += OnResearchClick;
            _serverKn.PointerReleased += OnServerReleased;
            _kiemDriver.Classes.Add(UiText.BDz());
            _kiemDriver.Click += OnDriverCheckClick;
            var advancedPanel = new StackPanel { Spacing = 8d };
            advancedPanel.Children.Add(_nghienCuu);
            advancedPanel.Children.Add(_serverKn);
            advancedPanel.Children.Add(_kiemDriver);
            advancedPanel.Children.Add(_adapter);
            _theNangCao.Child = advancedPanel;
            _theNangCao.Classes.Add(UiText.BDo());

            Grid.SetRow(_hangGd, 0);
            _goc.Children.Add(_hangGd);
            _khoi.Margin = new Thickness(14d, 16d, 14d, 24d);
            Grid.SetRow(_khoi, 1);
            _goc.Children.Add(_khoi);
            // These four blocks are added without a row or column; ApplyLayout assigns their grid
            // positions once the control has a width.
            foreach (Control control in new Control[] { _theTrai, _phai, _hangChan, _theNangCao }) {
                _khoi.Children.Add(control);
            }
            _cuon.Content = _goc;
            Content = _cuon;
            SizeChanged += OnSizeChanged;
            // Before the first measure Bounds.Width is 0, so this call returns early and
            // OnSizeChanged does the first real layout.
            ApplyLayout();
            ActualThemeVariantChanged += OnThemeVariantChanged;
            // The adapter text starts with a report built with false. The driver-check button
            // later rebuilds it with true on a worker thread.
            _adapter.Text = SystemReport.BuildReport(false);

            // Keeps only the first right-column card, the licence card, and removes the mode,
            // session and tools cards added above. A back button and an update-status card take
            // their place. The removed controls stay in their fields, so RefreshView still updates
            // them.
            while (_phai.Children.Count > 1) {
                _phai.Children.RemoveAt(1);
            }
            var backButton = new Button { Content = UiText.BfC() };
            backButton.Classes.Add(UiText.BDz());
            backButton.Click += OnBackClick;
            _phai.Children.Add(backButton);
            _phai.Children.Add(LayoutFactory.WrapInBorder(new UpdateStatusPanel(_w)));

            // Order matters here. ApplyTexts fills _oServer before RefreshView reads it for the
            // server line, and RefreshStatusItems creates _ttPhienBan before RebuildTable puts it
            // in the table.
            ApplyTexts();
            RefreshStatusItems();
            RefreshView();
            // The stored-token check is skipped when the BEv launch option is given.
            // VerifyStoredToken also checks two other options of its own.
            if (!Launcher.Args.HasOption(UiText.BEv())) {
                VerifyStoredToken();
            }
        }

        internal WrapPanel2 HangCongCu {
            get { return _hangCongCu; }
        }

        /// <summary>
        /// Creates a stretched, centred button in the tool wrap panel and returns it so the caller
        /// can attach its Click handler.
        /// </summary>
        private Button AddToolButton(string text) {
            var button = new Button {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            button.Classes.Add(UiText.BDz());
            button.FontSize = 13d;
            _hangCongCu.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Switches the _khoi grid between one column (width under 1040) and two equal columns with
        /// a 16 gap. Example: a usable width of 1200 gives Math.Floor((1200 - 16) / 2) = 592 per
        /// column. The grid is rebuilt only on the first run, when the narrow flag flips, or when
        /// the column width moves by more than 0.5; other resizes only update MinHeight.
        /// </summary>
        private void ApplyLayout() {
            double width = Bounds.Width;
            double height = Bounds.Height;
            // A zero or negative width means the control has not been measured yet, so nothing is
            // placed until a later size change.
            if (width <= 0d) {
                return;
            }
            bool narrow = width < 1040d;
            double usable = LayoutFactory.ClampWidth(width);
            double column = narrow ? usable : Math.Floor((usable - 16d) / 2d);
            // Sets the root grid's minimum height to the view height minus one, never below 0, so
            // it stretches to about the full viewport even when its content is shorter.
            _goc.MinHeight = Math.Max(0d, height - 1d);
            if (!_daXep || narrow != _hep || Math.Abs(_rongCot - column) > 0.5) {
                _daXep = true;
                _hep = narrow;
                _rongCot = column;
                // The invariant culture keeps a dot as the decimal separator in the width strings
                // that ColumnDefinitions parses, whatever the user's locale.
                CultureInfo culture = CultureInfo.InvariantCulture;
                _khoi.ColumnDefinitions.Clear();
                _khoi.RowDefinitions.Clear();
                if (narrow) {
                    // Narrow order, top to bottom: the right column first, then the table card,
                    // the footer row and the advanced card, each in its own row of a single
                    // column.
                    _khoi.ColumnDefinitions = new ColumnDefinitions(column.ToString(culture));
                    _khoi.RowDefinitions = new RowDefinitions(UiText.Bfc());
                    Place(_phai, 0, 0);
                    Place(_theTrai, 0, 1);
                    Place(_hangChan, 0, 2);
                    Place(_theNangCao, 0, 3);
                    Grid.SetColumnSpan(_hangChan, 1);
                    _theTrai.Margin = new Thickness(0d, 16d, 0d, 0d);
                    DockPanel.SetDock(_chan, Dock.Top);
                    _chan.HorizontalAlignment = HorizontalAlignment.Center;
                    _chan.Margin = new Thickness(0d, 0d, 0d, 6d);
                    _chiDoc.TextWrapping = TextWrapping.Wrap;
                    _chiDoc.TextAlignment = TextAlignment.Center;
                    _chiDoc.HorizontalAlignment = HorizontalAlignment.Center;
                } else {
                    string columnText = column.ToString(culture);
                    // Three columns: the column width, the 16 gap, then the width again. The table
                    // card sits in column 0 and the right column in column 2. The footer spans all
                    // three, and the advanced card sits under the right column in row 2.
                    _khoi.ColumnDefinitions = new ColumnDefinitions(columnText + UiText.uJ() + 16d.ToString(culture) + UiText.uJ() + columnText);
                    _khoi.RowDefinitions = new RowDefinitions(UiText.BfD());
                    Place(_theTrai, 0, 0);
                    Place(_phai, 2, 0);
                    Place(_hangChan, 0, 1);
                    Place(_theNangCao, 2, 2);
                    Grid.SetColumnSpan(_hangChan, 3);
                    _theTrai.Margin = new Thickness(0d);
                    DockPanel.SetDock(_chan, Dock.Right);
                    _chan.HorizontalAlignment = HorizontalAlignment.Right;
                    _chan.Margin = new Thickness(24d, 0d, 0d, 0d);
                    _chiDoc.TextWrapping = TextWrapping.NoWrap;
                    _chiDoc.TextTrimming = TextTrimming.CharacterEllipsis;
                    _chiDoc.TextAlignment = TextAlignment.Left;
                    _chiDoc.HorizontalAlignment = HorizontalAlignment.Left;
                }
                _hangChan.Margin = new Thickness(0d, 12d, 0d, 0d);
                _theNangCao.Margin = new Thickness(0d, 12d, 0d, 0d);
            }
        }

        private static void Place(Control control, int column, int row) {
            Grid.SetColumn(control, column);
            Grid.SetRow(control, row);
        }

        /// <summary>
        /// Looks up a brush by resource key from this control. Brushes are resolved when a control
        /// is built or refreshed, so theme changes need a refresh or rebuild to take effect.
        /// </summary>
        private IBrush ResourceBrush(string key) {
            return RenderHelpers.FindBrushResource(this, key);
        }

        /// <summary>
        /// Maps the Diem, Do and Vang levels to their brush keys; any other level, such as Thuong,
        /// gets the caller's fallback key.
        /// </summary>
        private static string LevelColorKey(MessageLevel level, string fallback) {
            switch (level) {
            case MessageLevel.Diem:
                return UiText.BDC();
            case MessageLevel.Do:
                return UiText.BDe();
            case MessageLevel.Vang:
                return UiText.BDd();
            }
            return fallback;
        }

        /// <summary>
        /// Sets the fixed label texts. The server box shows the saved server, or the UiText.BE()
        /// default when none is saved.
        /// </summary>
        private void ApplyTexts() {
            _phuDe.Text = UiLabels.Title;
            _phuDe.Text = UiText.BEi();
            _chiDoc.Text = UiText.Bfd();
            // The tooltip repeats the note text, which the wide layout can cut off with an
            // ellipsis.
            ToolTip.SetTip(_chiDoc, _chiDoc.Text);
            _khTieuDe.Text = UiLabels.TieuDeKh.ToUpperInvariant();
            _khMa.Text = UiLabels.NhanMa;
            _svNhan.Text = UiLabels.NhanServer;
            _svDoi.Text = UiLabels.SwitchLabel;
            _kichHoat.Content = UiLabels.NutKichHoat;
            _capLai.Content = UiLabels.NutCapLai;
            _ketNoiChu.Text = UiLabels.ConnectButton;
            _goiY.Text = UiLabels.GoiYKichHoat;
            _chayThu.Content = UiLabels.NutChayThu;
            _congCuNhan.Text = UiLabels.TieuDeCongCu;
            _gioiThieu.Text = UiLabels.GioiThieu;
            _oServer.Text = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
        }

        /// <summary>
        /// Recomputes the adapter, folder and third status items from current state. The adapter
        /// item uses the filter selection and whether the session runner is running. The third item
        /// starts as StatusKind.Khong with empty text, then gets the BfE text joined into its
        /// detail through JoinNonEmpty.
        /// </summary>
        private void RefreshStatusItems() {
            _ttAdapter = StatusBuilder.GetAdapterStatus(_tkAdapter, DriverSelector.IsRunning(_w.Phien.Runner));
            _ttPhien = StatusBuilder.GetFolderStatus(SpeedTestSession.ThuMucPhien);
            _ttPhienBan = StatusBuilder.GetUpdateStatus(StatusKind.Khong, UiText.Empty2());
            _ttPhienBan.ChiTiet = StatusBuilder.JoinNonEmpty(new string[] { _ttPhienBan.ChiTiet, UiText.BfE() });
        }

        internal int SoDongBang {
            get { return _ds.Count; }
        }

        internal bool IsNarrow {
            get { return _hep; }
        }

        /// <summary>
        /// Returns a table row as its label, value and detail joined with UiText separators, or an
        /// empty string when index is at or past the row count.
        /// </summary>
        internal string EntryText(int index) {
            if (index >= _ds.Count) {
                return UiText.Empty2();
            }
            return _ds[index].Nhan + UiText.Uq() + _ds[index].Value + UiText.nb() + _ds[index].ChiTiet;
        }

        /// <summary>
        /// Builds the three rows fresh from StatusBuilder on each call, then makes a key from the
        /// theme variant and every row's label, value, detail, level and clickability. If the key
        /// equals _khoaBang, the screen is left as it is; otherwise every card is recreated. The
        /// theme is part of the key because brushes are resolved as each row is built.
        /// </summary>
        private void RebuildTable() {
            _ds = new List<CheckResult> { MaskTemporarySession(StatusBuilder.GetLicenseStatus()), StatusBuilder.GetServerStatus(), _ttPhienBan };
            string key = ActualThemeVariant?.ToString() + UiText.ah() + string.Join(UiText.ah(), _ds.Select(entry =>
                entry.Nhan + UiText.aLv() + entry.Value + UiText.bG() + entry.ChiTiet + UiText.bG() + entry.Level.ToString() + UiText.bG() + (entry.OpenPath != null || entry.IsServerCheck || entry.ChonAdapter).ToString()));
            if (key == _khoaBang) {
                return;
            }
            _khoaBang = key;
            _bang.Children.Clear();
            for (int i = 0; i < _ds.Count; i++) {
                CheckResult entry = _ds[i];
                // A row is clickable when it has a path to open, is the server check, or offers an
                // adapter choice. The click handler below checks these in order: adapter menu
                // first, then server, then path.
                bool clickable = entry.OpenPath != null || entry.IsServerCheck || entry.ChonAdapter;
                var row = new Grid {
                    ColumnDefinitions = new ColumnDefinitions(UiText.Bfe()),
                    Margin = new Thickness(0d, 10d, 0d, 10d),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var label = new TextBlock {
                    Text = entry.Nhan,
                    FontSize = 12d,
                    FontWeight = FontWeight.Bold,
                    LetterSpacing = 0.4,
                    Foreground = ResourceBrush(UiText.BDb()),
                    Margin = new Thickness(0d, 1d, 18d, 0d),
                    MinWidth = 104d
                };
                var valuePanel = new StackPanel { Spacing = 2d };
                valuePanel.Children.Add(new TextBlock { Text = entry.Value, FontSize = 13d, FontWeight = FontWeight.Bold, Foreground = ResourceBrush(UiText.BDA()), TextWrapping = TextWrapping.Wrap });
                // The detail line appears only when the detail is non-empty, capped at two lines
                // with an ellipsis, while the tooltip carries the full text.
                if (entry.ChiTiet.Length > 0) {
                    var detail = new TextBlock {
                        Text = entry.ChiTiet,
                        FontSize = 12d,
                        Foreground = ResourceBrush(LevelColorKey(entry.Level, UiText.BDa())),
                        TextWrapping = TextWrapping.Wrap,
                        MaxLines = 2,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    ToolTip.SetTip(detail, _chiTietDu.TryGetValue(entry, out string fullDetail) ? fullDetail : entry.ChiTiet);
                    valuePanel.Children.Add(detail);
                }
                Grid.SetColumn(valuePanel, 1);
                row.Children.Add(label);
                row.Children.Add(valuePanel);
                if (clickable) {
                    TextBlock action;
                    // Adapter-choice rows show a text action; other clickable rows show the BfF
                    // text as their marker.
                    if (!entry.ChonAdapter) {
                        action = new TextBlock {
                            Text = UiText.BfF(),
                            FontSize = 16d,
                            Foreground = ResourceBrush(UiText.BDa()),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(8d, 0d, 0d, 0d)
                        };
                    } else {
                        action = new TextBlock {
                            Text = UiLabels.AdapterNutChon,
                            FontSize = 12d,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = ResourceBrush(UiText.BDC()),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(12d, 0d, 0d, 0d)
                        };
                    }
                    Grid.SetColumn(action, 2);
                    row.Children.Add(action);
                }
                var card = new Border {
                    Child = row,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0d),
                    Margin = new Thickness(16d, 0d)
                };
                // Every row after the first gets a top border, which draws dividers between rows
                // but none above the first.
                if (i > 0) {
                    card.BorderThickness = new Thickness(0d, 1d, 0d, 0d);
                    card.BorderBrush = ResourceBrush(UiText.Bcz());
                }
                if (clickable) {
                    card.Cursor = new Cursor(StandardCursorType.Hand);
                    // The handler captures this iteration's entry and card, so each row opens its
                    // own target or anchors the adapter menu on itself.
                    card.PointerReleased += (sender, e) => {
                        if (entry.ChonAdapter) {
                            ShowAdapterMenu(card);
                            return;
                        }
                        if (entry.IsServerCheck) {
                            OpenServer();
                            return;
                        }
                        OpenExternal(entry.OpenPath);
                    };
                }
                _bang.Children.Add(card);
            }
        }

        /// <summary>
        /// In a temporary session, replaces the part of the detail that starts at a translated
        /// marker and runs up to the next UiText.nb() separator, or to the end if none follows,
        /// with another translated text. Example: "X" + marker + "Y" + separator + "Z" becomes "X"
        /// + replacement + separator + "Z". A new CheckResult is returned, so the object from
        /// StatusBuilder is untouched. Without a temporary session or the marker, the same entry
        /// comes back.
        /// </summary>
        private CheckResult MaskTemporarySession(CheckResult entry) {
            if (!SessionConfig.PhienTam) {
                return entry;
            }
            string marker = Localization.Translate(UiText.aXE(), UiText.aXe());
            int start = entry.ChiTiet.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) {
                return entry;
            }
            int end = entry.ChiTiet.IndexOf(UiText.nb(), start, StringComparison.Ordinal);
            return new CheckResult {
                Nhan = entry.Nhan,
                Value = entry.Value,
                Level = entry.Level,
                OpenPath = entry.OpenPath,
                IsServerCheck = entry.IsServerCheck,
                ChonAdapter = entry.ChonAdapter,
                ChiTiet = entry.ChiTiet.Substring(0, start) + Localization.Translate(UiText.Bff(), UiText.BfG()) + (end < 0 ? UiText.Empty2() : entry.ChiTiet.Substring(end))
            };
        }

        private static string ChuCongCu {
            get { return Localization.Translate(UiText.Bfg(), UiText.BfH()); }
        }

        /// <summary>
        /// Pushes session, licence and theme state into every control. Because it runs after nearly
        /// every change, the table and mode buttons rebuild only when their cache keys change;
        /// everything else is a cheap property update.
        /// </summary>
        internal void RefreshView() {
            SpeedTestSession session = _w.Phien;
            bool busy = session.DangSong;
            bool showLogo = string.Equals(Labels.ProductName, UiText.EF(), StringComparison.OrdinalIgnoreCase);
            _logo.IsVisible = showLogo;
            _tenRieng.IsVisible = !showLogo;
            _tenRieng.Text = Labels.ProductName;
            _tenRieng.Foreground = ResourceBrush(UiText.BDC());
            _chiDoc.Foreground = ResourceBrush(UiText.BDa());
            _phuDe.Foreground = ResourceBrush(UiText.BDa());
            RebuildTable();

            DialogModel state = StatusBuilder.GetButtonState();
            // When StatusBuilder returns no badge text, the badge keeps its previous text and
            // colours and is hidden below.
            if (state.Nhan != null) {
                _khNhanChu.Text = state.Nhan;
                Color color = RenderHelpers.FindColorResource(this, LevelColorKey(state.MucNhan, UiText.BDa()));
                _khNhanChu.Foreground = new SolidColorBrush(color, 1d);
                // The badge background blends the Bcx colour toward the level colour by
                // state.NenNhan, or by 0.16 when NenNhan is zero or negative.
                _khNhan.Background = new SolidColorBrush(RenderHelpers.BlendColors(RenderHelpers.FindColorResource(this, UiText.Bcx()), color, state.NenNhan > 0d ? state.NenNhan : 0.16), 1d);
            }
            _khNhan.IsVisible = state.HienKhoi && state.Nhan != null;
            _khTieuDe.Foreground = ResourceBrush(UiText.BDb());
            // While a check is in flight the status line shows the checking text. In a temporary
            // session where CanBridge.DuocChay is true, it shows the Bfh prefix plus the
            // open-session text instead.
            _khDong.Text = _dangKiem ? DialogLabels2.DangKiem : state.Dong;
            if (!_dangKiem && SessionConfig.PhienTam && CanBridge.DuocChay) {
                _khDong.Text = UiText.Bfh() + DialogLabels2.PhienMo;
            }
            _khDong.Foreground = ResourceBrush(state.MucDong == MessageLevel.Diem ? UiText.BDC() : UiText.BDa());
            _khDong.FontWeight = state.HienKhoi ? FontWeight.Normal : FontWeight.Bold;
            _khKhoi.IsVisible = state.HienKhoi;
            _huyMa.IsVisible = !state.HienKhoi;
            _huyMa.Content = state.CancelText;
            _capLai.IsVisible = state.CapLai;
            _kichHoat.IsEnabled = !_dangKiem && !busy;
            _huyMa.IsEnabled = !_dangKiem;
            _capLai.IsEnabled = !_dangKiem;
            _svGon.Text = UiLabels.NhanServer + UiText.aL() + StatusBuilder.NormalizeUrl(_oServer.Text);
            _svGon.Foreground = ResourceBrush(UiText.BDa());
            _svDoi.Foreground = ResourceBrush(UiText.BDC());
            // A message equal to DialogLabels2.PhienMo is cleared here, and the message line hides
            // whenever its text is empty.
            if (_khLoi.Text == DialogLabels2.PhienMo) {
                _khLoi.Text = UiText.Empty2();
            }
            _khLoi.IsVisible = _khLoi.Text.Length > 0;
            _khLoi.Foreground = ResourceBrush(LevelColorKey(_mucLoi, UiText.BDa()));

            ChoiceDialog choice = StatusBuilder.BuildChoice(_kb, SessionConfig.TestDuong);
            // Key for everything the mode buttons show, including whether the runner is running,
            // since that sets their enabled state. string.Join turns each value into text, the
            // theme variant included.
            string modeKey = string.Join(UiText.ah(), new object[] {
                ActualThemeVariant,
                choice.Tieu0,
                choice.Tieu1,
                choice.SubtitleFirst,
                choice.SubtitleSecond,
                choice.Chon,
                session.Runner != null && session.Runner.DangChay
            });
            if (_cheDoKey != modeKey) {
                _cheDoKey = modeKey;
                for (int i = 0; i < 2; i++) {
                    var content = new StackPanel { Spacing = 2d };
                    content.Children.Add(new TextBlock {
                        Text = i == 0 ? choice.Tieu0 : choice.Tieu1,
                        FontSize = 13d,
                        FontWeight = FontWeight.Bold,
                        Foreground = ResourceBrush(choice.Chon == i ? UiText.BDC() : UiText.BDA())
                    });
                    content.Children.Add(new TextBlock {
                        Text = i == 0 ? choice.SubtitleFirst : choice.SubtitleSecond,
                        FontSize = 12d,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = ResourceBrush(UiText.BDa())
                    });
                    _cheDo[i].Content = content;
                    _cheDo[i].BorderBrush = ResourceBrush(choice.Chon == i ? UiText.BDC() : UiText.BcZ());
                    _cheDo[i].BorderThickness = new Thickness(choice.Chon == i ? 2 : 1);
                    // Mode buttons are disabled while a runner exists and is running.
                    _cheDo[i].IsEnabled = session.Runner == null || !session.Runner.DangChay;
                }
            }
            _canhBaoKb.Text = choice.CanhBao;
            _canhBaoKb.IsVisible = choice.CanhBao.Length > 0;
            _canhBaoKb.Foreground = ResourceBrush(UiText.BDd());

            // Connect needs CanBridge.DuocChay and no licence request, live session or driver
            // check in progress. When DuocChay is false, the lock icon and the hint appear
            // instead.
            _ketNoi.IsEnabled = CanBridge.DuocChay && !_dangKiem && !busy && !_dangDoDriver;
            _ketNoi.Classes.Set(UiText.Bdb(), CanBridge.DuocChay);
            _khoa.IsVisible = !CanBridge.DuocChay;
            _khoa.FillBrush = ResourceBrush(UiText.BDa());
            _khoa.InvalidateVisual();
            _goiY.IsVisible = !CanBridge.DuocChay;
            _goiY.Foreground = ResourceBrush(UiText.BDa());
            _trangThai.Text = CleanStatus(session.TrangThai);
            _trangThai.IsVisible = _trangThai.Text.Length > 0;
            _trangThai.Foreground = ResourceBrush(UiText.BDa());
            // Status colour: text starting with BEV uses the BDe brush, a manual stop with a
            // result uses BDD, and anything else keeps BDa. The two filter values checked next
            // override the text and colour and force the line visible.
            if ((session.TrangThai ?? UiText.Empty2()).StartsWith(UiText.BEV())) {
                _trangThai.Foreground = ResourceBrush(UiText.BDe());
            } else if (session.NgatTay && session.Result != null) {
                _trangThai.Foreground = ResourceBrush(UiText.BDD());
            }
            if (_tkTrangThai == UiText.BfI()) {
                _trangThai.Text = UiLabels.DaNgat;
                _trangThai.Foreground = ResourceBrush(UiText.BDD());
                _trangThai.IsVisible = true;
            }
            if (_tkTrangThai == UiText.Bfi()) {
                _trangThai.Text = AdapterTools.BuildConnectionLabel(UiText.BfJ(), UiText.Bfj());
                _trangThai.Foreground = ResourceBrush(UiText.BDe());
                _trangThai.IsVisible = true;
            }
            // && binds tighter than ||, so the end button shows for a live run not stopped by
            // hand, or whenever the filter equals BfK.
            _ketThuc.IsVisible = DriverSelector.IsLiveRun(session.Runner) && !session.NgatTay || _tkTrangThai == UiText.BfK();
            ReportResult report = session.Result;
            _moBienBan.IsVisible = report != null && !string.IsNullOrEmpty(report.BienBan) && File.Exists(report.BienBan);
            // Source label: a fallback text when there is no folder; otherwise a prefix and the
            // folder's last name, plus the Bfk suffix when the folder lacks the oB file. Trailing
            // slashes are trimmed first because Path.GetFileName of "C:\data\run1\" is empty,
            // while the trimmed path gives "run1".
            _nguon.Text = string.IsNullOrEmpty(_thuMuc)
                ? UiText.BfL()
                : UiText.og() + Path.GetFileName(_thuMuc.TrimEnd(new char[] { '\\', '/' })) + (File.Exists(Path.Combine(_thuMuc, UiText.oB())) ? UiText.Empty2() : UiText.Bfk());
            ToolTip.SetTip(_nguon, string.IsNullOrEmpty(_thuMuc) ? null : _thuMuc);
            _nguon.Foreground = ResourceBrush(UiText.BDa());
            _chayThu.IsEnabled = _batPhat.IsEnabled = !busy;
            _hangCongCu.IsEnabled = CanBridge.DuocChay && !_dangDoDriver;
            _congCuNhan.Foreground = ResourceBrush(UiText.BDa());
            _gioiThieu.Foreground = ResourceBrush(UiText.BDa());
            _nangCao.Foreground = ResourceBrush(UiText.BDa());
            _nangCao.Text = UiLabels.ActivationState(_nangCaoMo);
            _theNangCao.IsVisible = _nangCaoMo;
            _nghienCuu.Content = UiLabels.ConnectionState(SessionConfig.NghienCuu);
            _nghienCuu.IsEnabled = !busy;
            _kiemDriver.IsEnabled = !_dangDoDriver && AdapterRanh;
            _serverKn.Text = UiLabels.ServerKn;
            _serverKn.Foreground = ResourceBrush(UiText.BDb());
            // Maps the requested theme variant to the button order (Light 0, Dark 1, anything else
            // 2) and marks only that button with the Bdb class.
            int theme = Application.Current.RequestedThemeVariant == ThemeVariant.Dark ? 1 : Application.Current.RequestedThemeVariant == ThemeVariant.Light ? 0 : 2;
            for (int i = 0; i < 3; i++) {
                _gd[i].Classes.Set(UiText.Bdb(), theme == i);
            }
        }

        /// <summary>
        /// Skips the saved theme when either of two launch options is present, leaving the theme
        /// the app started with.
        /// </summary>
        private void ApplySavedTheme() {
            if (Launcher.Args.HasOption(UiText.BcV()) || Launcher.Args.HasOption(UiText.Bfl())) {
                return;
            }
            ApplyTheme(SessionConfig.GiaoDien);
        }

        /// <summary>
        /// HeThong maps to ThemeVariant.Default, which follows the platform, Toi maps to Dark, and
        /// every other mode, including unknown values, maps to Light.
        /// </summary>
        private static void ApplyTheme(ThemeMode mode) {
            Application app = Application.Current;
            ThemeVariant variant;
            switch (mode) {
            case ThemeMode.HeThong:
                variant = ThemeVariant.Default;
                break;
            case ThemeMode.Toi:
                variant = ThemeVariant.Dark;
                break;
            default:
                variant = ThemeVariant.Light;
                break;
            }
            app.RequestedThemeVariant = variant;
        }

        /// <summary>
        /// Saves the mode first, then applies it and refreshes, so the highlighted theme button
        /// matches.
        /// </summary>
        private void ChangeTheme(ThemeMode mode) {
            SessionConfig.SetTheme(mode);
            ApplyTheme(mode);
            RefreshView();
        }

        /// <summary>
        /// Button 0 means test mode. Nothing happens when that mode is already set or when the
        /// window refuses the change. Otherwise the scenario is reloaded because BuildChoice reads
        /// it.
        /// </summary>
        private void SelectMode(int index) {
            bool testMode = index == 0;
            if (testMode == SessionConfig.TestDuong) {
                return;
            }
            if (!_w.SetTestMode(testMode, true)) {
                return;
            }
            _kb = TestReportWriter.LoadScenario();
            RefreshView();
        }

        /// <summary>
        /// Ignored while a session is live; otherwise flips and saves the research setting, which
        /// changes the research button label.
        /// </summary>
        private void ToggleResearch() {
            if (_w.Phien.DangSong) {
                return;
            }
            SessionConfig.SetResearchMode(!SessionConfig.NghienCuu);
            RefreshView();
        }

        /// <summary>
        /// Null text becomes empty, which hides the message line on the refresh that follows.
        /// </summary>
        private void SetMessage(string text, MessageLevel level) {
            _khLoi.Text = text ?? UiText.Empty2();
            _mucLoi = level;
            RefreshView();
        }

        private void OpenServer() {
            OpenExternal(SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE());
        }

        /// <summary>
        /// Opens a path or URL through the shell. An empty target is ignored, and any exception
        /// from Process.Start is caught and dropped, leaving the UI unchanged.
        /// </summary>
        private static void OpenExternal(string target) {
            if (string.IsNullOrEmpty(target)) {
                return;
            }
            try {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            } catch {
            }
        }

        /// <summary>
        /// Runs after each successful licence start: requeues the failed items in MiroviaGui, then
        /// starts its send loop.
        /// </summary>
        private static void RestartUploads() {
            MelviRo.Lic.MiroviaGui.RequeueFailed();
            MelviRo.Lic.MiroviaGui.BatVongGui();
        }

        /// <summary>
        /// Re-checks a saved token at startup and after a session ends. It does nothing under
        /// either launch option or when no token is saved. Otherwise it marks a check in flight,
        /// refreshes so the buttons disable, and passes OnTokenChecked to CanBridge.A as the
        /// callback that ends the check.
        /// </summary>
        private void VerifyStoredToken() {
            if (Launcher.Args.HasOption(UiText.Bfl()) || Launcher.Args.HasOption(UiText.BEL())) {
                return;
            }
            if (SessionConfig.Token.Length == 0) {
                return;
            }
            _dangKiem = true;
            RefreshView();
            CanBridge.A(new Action<CanBridge.bhb, string, string>(OnTokenChecked));
        }

        /// <summary>
        /// Reads the server and code from the boxes. When CanBridge.a returns true for the entered
        /// text, PairWithCode handles it. Otherwise an empty box falls back to the saved token, and
        /// with no token at all a Vang warning is shown. The CanBridge.A call runs on a worker
        /// thread: Ok starts a session, TuChoi shows the error at Do, and any other result shows it
        /// decorated at Vang.
        /// </summary>
        private void Activate() {
            if (_dangKiem) {
                return;
            }
            string server = StatusBuilder.NormalizeUrl(_oServer.Text);
            string token = (_oMa.Text ?? UiText.Empty2()).Trim();
            if (CanBridge.a(token)) {
                PairWithCode(server, token);
                return;
            }
            if (token.Length == 0 && SessionConfig.Token.Length > 0) {
                token = SessionConfig.Token;
            }
            if (token.Length == 0) {
                SetMessage(DialogLabels2.ChuaDanMa, MessageLevel.Vang);
                return;
            }
            // Set before the task starts, so a second Enter or click returns at the top until the
            // posted callback clears the flag.
            _dangKiem = true;
            SetMessage(DialogLabels2.DangKiem, MessageLevel.Thuong);
            Task.Run(() => {
                CanBridge.bhb result = CanBridge.A(server, token, out string _, out string error);
                // Posted to the UI thread because the callback changes controls and shared fields.
                Dispatcher.UIThread.Post(() => {
                    _dangKiem = false;
                    if (result == CanBridge.bhb.Ok) {
                        CanBridge.BiThuHoi = false;
                        SessionConfig.StartSession(server, token, CanBridge.Xuong, CanBridge.ThuongHieu);
                        _oMa.Text = UiText.Empty2();
                        RestartUploads();
                        RefreshStatusItems();
                        SetMessage(UiText.Empty2(), MessageLevel.Thuong);
                        return;
                    }
                    if (result == CanBridge.bhb.TuChoi) {
                        SetMessage(error, MessageLevel.Do);
                        return;
                    }
                    SetMessage(DialogLabels2.DecoratedText(error), MessageLevel.Vang);
                });
            });
        }

        /// <summary>
        /// Sends the code together with this machine's name, which is read on the UI thread before
        /// the task starts. On Ok, the returned token is stored with ApplySession, uploads restart,
        /// and the clipboard is cleared if it still holds the same code. On failure the code stays
        /// in the box and the error is shown at Do for TuChoi, otherwise at Vang.
        /// </summary>
        private void PairWithCode(string server, string code) {
            _dangKiem = true;
            SetMessage(DialogLabels2.DangMoPhien, MessageLevel.Thuong);
            string machineName = Environment.MachineName;
            Task.Run(() => {
                CanBridge.bhb result = CanBridge.B(code, machineName, out string token, out string error);
                Dispatcher.UIThread.Post(async () => {
                    _dangKiem = false;
                    if (result != CanBridge.bhb.Ok) {
                        SetMessage(DialogLabels2.AppendSuffix(error), result == CanBridge.bhb.TuChoi ? MessageLevel.Do : MessageLevel.Vang);
                        return;
                    }
                    SessionConfig.ApplySession(server, token, CanBridge.Xuong, CanBridge.ThuongHieu);
                    _oMa.Text = UiText.Empty2();
                    RestartUploads();
                    RefreshStatusItems();
                    SetMessage(UiText.Empty2(), MessageLevel.Thuong);
                    await ClearClipboardIfMatchesAsync(code);
                });
            });
        }

        /// <summary>
        /// Clears the clipboard only when its text and the code give equal results from
        /// CanBridge.A. A missing top level or clipboard does nothing, and any exception is caught,
        /// so the pairing result stands.
        /// </summary>
        private async Task ClearClipboardIfMatchesAsync(string code) {
            try {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null) {
                    return;
                }
                string text = await clipboard.GetTextAsync();
                if (text != null && CanBridge.A(text) == CanBridge.A(code)) {
                    await clipboard.ClearAsync();
                }
            } catch {
            }
        }

        /// <summary>
        /// Tries a token from SessionConfig.LoadToken after the saved token was refused. It returns
        /// false without doing anything when that token is empty or equals the current one.
        /// Otherwise it returns true straight away while a worker checks the token, and on Ok
        /// starts a session with it. The message line is cleared either way.
        /// </summary>
        private bool TrySharedToken() {
            string sharedToken = SessionConfig.LoadToken();
            if (sharedToken.Length == 0 || string.Equals(sharedToken, SessionConfig.Token, StringComparison.Ordinal)) {
                return false;
            }
            string server = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
            SetMessage(DialogLabels2.ThuKhoChung, MessageLevel.Thuong);
            Task.Run(() => {
                CanBridge.bhb result = CanBridge.A(server, sharedToken, out string _, out string _);
                Dispatcher.UIThread.Post(() => {
                    if (result == CanBridge.bhb.Ok) {
                        CanBridge.BiThuHoi = false;
                        SessionConfig.StartSession(server, sharedToken, CanBridge.Xuong, CanBridge.ThuongHieu);
                        RestartUploads();
                        RefreshStatusItems();
                    }
                    SetMessage(UiText.Empty2(), MessageLevel.Thuong);
                });
            });
            return true;
        }

        /// <summary>
        /// Refused with a message while a session is live, and in a temporary session it ends that
        /// session instead. After confirmation it sends the saved server and token; Ok signs out
        /// and empties the code box, and any other result shows the error at Vang.
        /// </summary>
        private async Task RevokeCodeAsync() {
            if (_w.Phien.DangSong) {
                SetMessage(DialogLabels2.DangDoHuy, MessageLevel.Thuong);
                return;
            }
            if (SessionConfig.PhienTam) {
                await EndSessionAsync();
                return;
            }
            if (!await MessageDialog.ConfirmAsync(_w, Labels.ProductName, DialogLabels2.CancelCodePrompt, null)) {
                return;
            }
            _dangKiem = true;
            SetMessage(DialogLabels2.DangHuy, MessageLevel.Thuong);
            string server = SessionConfig.Server;
            string token = SessionConfig.Token;
            // Awaiting Task.Run only waits until the result is posted; the posted callback runs
            // afterwards on the UI thread.
            await Task.Run(() => {
                CanBridge.bhb result = CanBridge.A(server, token, out string error);
                Dispatcher.UIThread.Post(() => {
                    _dangKiem = false;
                    if (result == CanBridge.bhb.Ok) {
                        SessionConfig.SignOut();
                        CanBridge.BiThuHoi = false;
                        _oMa.Text = UiText.Empty2();
                        RefreshStatusItems();
                        SetMessage(DialogLabels2.CodeCancelled, MessageLevel.Thuong);
                        return;
                    }
                    SetMessage(DialogLabels2.WrapInBrackets(error), MessageLevel.Vang);
                });
            });
        }

        /// <summary>
        /// After confirmation, sends the token and then resets the session and the temporary and
        /// revoked flags whatever the result; the message only reports whether the call succeeded.
        /// If a token is still saved after the reset, it is verified again.
        /// </summary>
        private async Task EndSessionAsync() {
            if (!await MessageDialog.ConfirmAsync(_w, Labels.ProductName, DialogLabels2.HoiKetThuc, null)) {
                return;
            }
            _dangKiem = true;
            RefreshView();
            string token = SessionConfig.Token;
            await Task.Run(() => {
                CanBridge.bhb result = CanBridge.A(SessionConfig.Server, token, out string _);
                Dispatcher.UIThread.Post(() => {
                    _dangKiem = false;
                    SessionConfig.ResetSession();
                    CanBridge.PhienTam = false;
                    CanBridge.BiThuHoi = false;
                    _oMa.Text = UiText.Empty2();
                    RefreshStatusItems();
                    SetMessage(DialogLabels2.RevokeStatus(result == CanBridge.bhb.Ok), MessageLevel.Thuong);
                    if (SessionConfig.Token.Length > 0) {
                        VerifyStoredToken();
                    }
                });
            });
        }

        /// <summary>
        /// Refused while a session is live. After confirmation it asks CanBridge.a for a new token
        /// using the saved server (or the default) and the current token. On Ok the new token
        /// starts a session and a Diem message is shown; failures show at Do for TuChoi, otherwise
        /// at Vang.
        /// </summary>
        private async Task RenewCodeAsync() {
            if (_w.Phien.DangSong) {
                SetMessage(DialogLabels2.DangDoCapLai, MessageLevel.Thuong);
                return;
            }
            if (!await MessageDialog.ConfirmAsync(_w, Labels.ProductName, DialogLabels2.HoiCapLai, null)) {
                return;
            }
            _dangKiem = true;
            SetMessage(DialogLabels2.DangXinMaMoi, MessageLevel.Thuong);
            string server = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
            string token = SessionConfig.Token;
            await Task.Run(() => {
                CanBridge.bhb result = CanBridge.a(server, token, out string newToken, out string error);
                Dispatcher.UIThread.Post(() => {
                    _dangKiem = false;
                    if (result == CanBridge.bhb.Ok) {
                        SessionConfig.StartSession(server, newToken, CanBridge.Xuong, CanBridge.ThuongHieu);
                        RefreshStatusItems();
                        SetMessage(DialogLabels2.DaCapMaMoi, MessageLevel.Diem);
                        return;
                    }
                    SetMessage(DialogLabels2.AppendDefault(error), result == CanBridge.bhb.TuChoi ? MessageLevel.Do : MessageLevel.Vang);
                });
            });
        }

        /// <summary>
        /// Maps the speed combo index to a multiplier: 0 gives 1, 1 gives 5, 2 gives 10, 3 gives
        /// 20, so the default index 2 plays at 10. No selection (-1) is clamped to 0, giving 1.
        /// </summary>
        private void LoadSession() {
            double speed = new double[] { 1d, 5d, 10d, 20d }[Math.Max(0, _toc.SelectedIndex)];
            _w.LoadSessionFile(_thuMuc, speed);
        }

        /// <summary>
        /// Lets the user pick one folder. Cancelling, or a folder with no local path, returns false
        /// and keeps _thuMuc. A picked folder is stored and shown even without the oB file, but
        /// only a folder containing that file returns true, which lets OnRunTestClick load it.
        /// </summary>
        private async Task<bool> PickFolderAsync() {
            TopLevel topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) {
                return false;
            }
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
                Title = UiText.BOy(),
                AllowMultiple = false
            });
            IStorageFolder folder = folders.FirstOrDefault();
            string path = folder != null ? folder.TryGetLocalPath() : null;
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
            _thuMuc = path;
            RefreshView();
            return File.Exists(Path.Combine(path, UiText.oB()));
        }

        /// <summary>
        /// Splits the status on the UiText.nb() separator, drops lines that contain BOx or BOY or
        /// start with QC, then rejoins and trims the rest. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string CleanStatus(string text) {
            if (string.IsNullOrEmpty(text)) {
                return UiText.Empty2();
            }
            string[] lines = text.Split(new string[] { UiText.nb() }, StringSplitOptions.None)
                .Where(line => !line.Contains(UiText.BOx()) && !line.StartsWith(UiText.QC()) && !line.Contains(UiText.BOY()))
                .ToArray();
            return string.Join(UiText.nb(), lines).Trim();
        }

        /// <summary>
        /// Returns the status text only while its line is visible, so hidden text reads as empty.
        /// ChuNguon below works the same way for the source label.
        /// </summary>
        internal string ChuTrangThai {
            get {
                if (!_trangThai.IsVisible) {
                    return UiText.Empty2();
                }
                return _trangThai.Text;
            }
        }

        internal string ChuNguon {
            get {
                if (!_nguon.IsVisible) {
                    return UiText.Empty2();
                }
                return _nguon.Text;
            }
        }

        /// <summary>
        /// IsEffectivelyVisible also counts hidden ancestors, so this and LogoHien report what is
        /// actually shown.
        /// </summary>
        internal bool KhoaHien {
            get { return _khoa.IsEffectivelyVisible; }
        }

        internal bool LogoHien {
            get { return _logo.IsEffectivelyVisible || _tenRieng.IsEffectivelyVisible; }
        }

        internal Control HangGiaoDien {
            get { return _hangGd; }
        }

        internal Control TheTrai {
            get { return _theTrai; }
        }

        internal Control CotPhai {
            get { return _phai; }
        }

        /// <summary>
        /// Builds a radio menu: a disabled title, an automatic entry (checked when Chon is
        /// negative), then one entry per device. A disabled group header is inserted before the
        /// first item of each run of Link devices, with a separator before it unless it is first.
        /// Example: A, B(link), C(link), D gives A, separator, header, B, C, D.
        /// </summary>
        private void ShowAdapterMenu(Control anchor) {
            AdapterSelection selection = DriverSelector.BuildDeviceState();
            var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            menu.Items.Add(new MenuItem {
                Header = UiLabels.AdapterMenuTieuDe,
                IsEnabled = false,
                FontSize = 12d,
                FontWeight = FontWeight.Bold
            });
            menu.Items.Add(CreateAdapterItem(UiLabels.AdapterTuDong, selection.Chon < 0, false, null));
            if (selection.Items.Count > 0) {
                menu.Items.Add(new Separator());
            }
            for (int i = 0; i < selection.Items.Count; i++) {
                if (selection.Items[i].Link && (i == 0 || !selection.Items[i - 1].Link)) {
                    if (i > 0) {
                        menu.Items.Add(new Separator());
                    }
                    menu.Items.Add(new MenuItem {
                        Header = UiLabels.AdapterNhomLink,
                        IsEnabled = false,
                        FontSize = 12d,
                        FontWeight = FontWeight.Bold
                    });
                }
                menu.Items.Add(CreateAdapterItem(selection.Items[i].Nhan, i == selection.Chon, selection.Items[i].IsSimulated, selection.Items[i]));
            }
            menu.ShowAt(anchor);
        }

        /// <summary>
        /// Radio-style menu item; simulated devices use the BDB brush. The row is captured for
        /// SelectAdapter and is null for the automatic entry.
        /// </summary>
        private MenuItem CreateAdapterItem(string header, bool isChecked, bool simulated, AdapterTools.DeviceRow row) {
            var item = new MenuItem {
                Header = header,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = isChecked,
                FontSize = 13d
            };
            if (simulated) {
                item.Foreground = ResourceBrush(UiText.BDB());
            }
            item.Click += (sender, e) => SelectAdapter(row);
            return item;
        }

        /// <summary>
        /// Shows a Vang warning when DriverSelector.IsSameDevice returns false for the row, then
        /// recomputes the adapter status from _tkAdapter, not from the clicked row, and rebuilds
        /// the table.
        /// </summary>
        private void SelectAdapter(AdapterTools.DeviceRow row) {
            if (!DriverSelector.IsSameDevice(row)) {
                SetMessage(UiLabels.AdapterKhongLuu, MessageLevel.Vang);
            }
            _ttAdapter = StatusBuilder.GetAdapterStatus(_tkAdapter, DriverSelector.IsRunning(_w.Phien.Runner));
            RebuildTable();
        }

        /// <summary>
        /// Sets a status override from outside and resets the adapter filter and the message. For
        /// the BfM value, the first detected device becomes the selection when any exist. The
        /// adapter status is then recomputed and the view refreshed.
        /// </summary>
        internal void SetStatusFilter(string status) {
            _tkTrangThai = status;
            _tkAdapter = null;
            _khLoi.Text = UiText.Empty2();
            RefreshStatusItems();
            if (status == UiText.BfM()) {
                AdapterSelection selection = DriverSelector.BuildDeviceState();
                if (selection.Items.Count > 0) {
                    _tkAdapter = new AdapterSelection { Items = selection.Items, Chon = 0 };
                }
            }
            _ttAdapter = StatusBuilder.GetAdapterStatus(_tkAdapter, DriverSelector.IsRunning(_w.Phien.Runner));
            RefreshView();
        }

        /// <summary>
        /// Adapter value and detail joined by the UiText.nb() separator, or empty before any
        /// adapter status exists.
        /// </summary>
        internal string ChuAdapter {
            get {
                if (_ttAdapter == null) {
                    return UiText.Empty2();
                }
                return _ttAdapter.Value + UiText.nb() + _ttAdapter.ChiTiet;
            }
        }

        /// <summary>
        /// Measures the laid-out view and returns a text report, adding one line to problems for
        /// each failed check. Positions are taken relative to this control; edges may differ by 1
        /// and vertical centres by 2 before a check fails.
        /// </summary>
        internal string BuildLayoutReport(List<string> problems) {
            CultureInfo culture = CultureInfo.InvariantCulture;

            // Returns an all-zero Rect when TranslatePoint finds no common visual ancestor with
            // this control.
            Rect BoundsOf(Control control) {
                Point? origin = control.TranslatePoint(new Point(0d, 0d), this);
                if (!origin.HasValue) {
                    return default(Rect);
                }
                return new Rect(origin.Value, control.Bounds.Size);
            }

            string FormatNumber(double value) {
                return value.ToString(UiText.oF(), culture);
            }

            // Lists the distinct font sizes of visible, non-empty text blocks, sorted numerically
            // by parsing the formatted strings back with the same culture.
            string DescribeFonts(Control control) {
                return string.Join(UiText.bG(), control.GetVisualDescendants()
                    .OfType<TextBlock>()
                    .Where(text => text.IsEffectivelyVisible && (text.Text ?? UiText.Empty2()).Length > 0)
                    .Select(text => FormatNumber(text.FontSize))
                    .Distinct()
                    .OrderBy(size => double.Parse(size, culture)));
            }

            Rect left = BoundsOf(_theTrai);
            double top = double.MaxValue;
            double bottom = double.MinValue;
            double right = double.MinValue;
            double leftEdge = double.MaxValue;
            // Union of the visible right-column cards with a positive height. If none qualify, the
            // extremes stay at MaxValue and MinValue.
            foreach (Control card in _phai.Children.OfType<Control>()) {
                if (card.IsVisible && !(card.Bounds.Height <= 0d)) {
                    Rect bounds = BoundsOf(card);
                    top = Math.Min(top, bounds.Top);
                    bottom = Math.Max(bottom, bounds.Bottom);
                    right = Math.Max(right, bounds.Right);
                    leftEdge = Math.Min(leftEdge, bounds.Left);
                }
            }
            double width = _goc.Bounds.Width;
            var report = new StringBuilder();
            // In two columns, the table card and the right column must share a top and bottom, the
            // outer margins must match, and both blocks must be equally wide. Example: width 1280,
            // table card left edge at 40 and right column ending at 1240 give margins of 40 and
            // 40, which passes.
            if (!_hep) {
                double marginLeft = left.Left;
                double marginRight = width - right;
                report.Append(UiText.Bfm() + FormatNumber(left.Top) + UiText.BfN() + FormatNumber(left.Bottom) + UiText.Bfn() + FormatNumber(top) + UiText.BfN() + FormatNumber(bottom) + UiText.BfO() + FormatNumber(marginLeft) + UiText.bG() + FormatNumber(marginRight) + UiText.Bfo() + FormatNumber(left.Width) + UiText.bG() + FormatNumber(right - leftEdge));
                if (Math.Abs(left.Top - top) > 1d || Math.Abs(left.Bottom - bottom) > 1d) {
                    problems.Add(UiText.BfP() + FormatNumber(left.Top) + UiText.BfN() + FormatNumber(left.Bottom) + UiText.Bfp() + FormatNumber(top) + UiText.BfN() + FormatNumber(bottom));
                }
                if (Math.Abs(marginLeft - marginRight) > 1d) {
                    problems.Add(UiText.BfQ() + FormatNumber(marginLeft) + UiText.aC() + FormatNumber(marginRight));
                }
                if (Math.Abs(left.Width - (right - leftEdge)) > 1d) {
                    problems.Add(UiText.Bfq() + FormatNumber(left.Width) + UiText.aC() + FormatNumber(right - leftEdge));
                }
                // The footer note must fit on one line and start at the table card's left edge.
                // The footer links must end at the right column's right edge, and the note and
                // links must share a vertical centre.
                Rect noteBounds = BoundsOf(_chiDoc);
                Rect footerBounds = BoundsOf(_chan);
                int noteLines = _chiDoc.TextLayout != null ? _chiDoc.TextLayout.TextLines.Count : 0;
                report.Append(UiText.BfR() + noteLines.ToString() + UiText.Bfr() + FormatNumber(noteBounds.Left) + UiText.aC() + FormatNumber(footerBounds.Right));
                if (noteLines > 1) {
                    problems.Add(UiText.BfS() + noteLines.ToString() + UiText.Bfs());
                }
                if (Math.Abs(noteBounds.Left - left.Left) > 1d) {
                    problems.Add(UiText.BfT() + FormatNumber(noteBounds.Left) + UiText.Bft() + FormatNumber(left.Left) + UiText.w());
                }
                if (Math.Abs(footerBounds.Right - right) > 1d) {
                    problems.Add(UiText.BfU() + FormatNumber(footerBounds.Right) + UiText.Bft() + FormatNumber(right) + UiText.w());
                }
                if (Math.Abs(noteBounds.Center.Y - footerBounds.Center.Y) > 2d) {
                    problems.Add(UiText.Bfu());
                }
            } else {
                // In one column, the outer left and right margins around both blocks must match
                // within 1.
                double outerRight = Math.Max(left.Right, right);
                double outerLeft = Math.Min(left.Left, leftEdge);
                report.Append(UiText.BfV() + FormatNumber(outerLeft) + UiText.bG() + FormatNumber(width - outerRight));
                if (Math.Abs(outerLeft - (width - outerRight)) > 1d) {
                    problems.Add(UiText.BfQ() + FormatNumber(outerLeft) + UiText.aC() + FormatNumber(width - outerRight));
                }
            }
            // Visible non-bold table text under 12.5, such as the detail lines, must not wrap past
            // two lines.
            int maxLines = 0;
            foreach (TextBlock text in _bang.GetVisualDescendants().OfType<TextBlock>()) {
                if (text.IsEffectivelyVisible && text.FontSize < 12.5 && text.FontWeight != FontWeight.Bold && text.TextLayout != null) {
                    maxLines = Math.Max(maxLines, text.TextLayout.TextLines.Count);
                }
            }
            report.Append(UiText.Bfv() + maxLines.ToString() + UiText.BfW());
            if (maxLines > 2) {
                problems.Add(UiText.Bfw() + maxLines.ToString() + UiText.Bfs());
            }
            // In a temporary session where DuocChay is true, the last-updated stamp must appear in
            // exactly one visible text block.
            if (SessionConfig.PhienTam && CanBridge.DuocChay) {
                string stamp = StatusBuilder.GetLastUpdated();
                int count = this.GetVisualDescendants()
                    .OfType<TextBlock>()
                    .Count(text => text.IsEffectivelyVisible && (text.Text ?? UiText.Empty2()).Contains(stamp));
                report.Append(UiText.BfX() + count.ToString() + UiText.aaI());
                if (count != 1) {
                    problems.Add(UiText.Bfx() + stamp + UiText.BfY() + count.ToString() + UiText.Bfy());
                }
            }
            report.Append(UiText.BfZ() + DescribeFonts(_theTrai) + UiText.Bfn() + DescribeFonts(_phai));
            return report.ToString();
        }

        internal bool NutNgatHien {
            get { return _ketThuc.IsEffectivelyVisible; }
        }

        internal void Reload() {
            RefreshStatusItems();
            RefreshView();
        }

        /// <summary>
        /// Wraps content in a Border with the same BDo class the table and advanced cards use.
        /// </summary>
        internal static Border WrapInCard(Control content) {
            var border = new Border { Child = content };
            border.Classes.Add(UiText.BDo());
            return border;
        }

        /// <summary>
        /// Text block styled by the BDP class.
        /// </summary>
        internal static TextBlock CreateHeading(string text) {
            var block = new TextBlock { Text = text };
            block.Classes.Add(UiText.BDP());
            return block;
        }

        /// <summary>
        /// Wrapping text block with the BDn class and a 13 font size.
        /// </summary>
        internal static TextBlock CreateBodyText(string text) {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            block.Classes.Add(UiText.BDn());
            block.FontSize = 13d;
            return block;
        }

        /// <summary>
        /// Font family shared by the code, server and adapter text. As a static initializer, it is
        /// set before the constructor uses it.
        /// </summary>
        private static readonly FontFamily MONO = new FontFamily(UiText.Bfz());

        private void OnActivateClick(object sender, RoutedEventArgs e) {
            Activate();
        }

        private void OnCodeKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                Activate();
            }
        }

        private async void OnRevokeClick(object sender, RoutedEventArgs e) {
            await RevokeCodeAsync();
        }

        private async void OnRenewClick(object sender, RoutedEventArgs e) {
            await RenewCodeAsync();
        }

        /// <summary>
        /// Starts the window's session; RefreshView enables this button only when starting is
        /// allowed.
        /// </summary>
        private void OnConnectClick(object sender, RoutedEventArgs e) {
            _w.Phien.Start();
        }

        /// <summary>
        /// Delegates ending to the window's ConfirmRegenerationAsync.
        /// </summary>
        private async void OnEndClick(object sender, RoutedEventArgs e) {
            await _w.ConfirmRegenerationAsync();
        }

        private void OnOpenReportClick(object sender, RoutedEventArgs e) {
            // The file is checked again at click time, since it can be gone after RefreshView
            // showed the button.
            string path = _w.Phien.Result != null ? _w.Phien.Result.BienBan : null;
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                OpenExternal(path);
            }
        }

        private async void OnRunTestClick(object sender, RoutedEventArgs e) {
            if (await PickFolderAsync()) {
                LoadSession();
            }
        }

        /// <summary>
        /// Plays from the current folder with no picker and no file check.
        /// </summary>
        private void OnPlayClick(object sender, RoutedEventArgs e) {
            LoadSession();
        }

        private void OnRegenerateClick(object sender, RoutedEventArgs e) {
            _w.StartRegeneration();
        }

        private void OnAboutReleased(object sender, PointerReleasedEventArgs e) {
            _w.ShowScreen(UiText.HelpTabKey());
        }

        private void OnAdvancedReleased(object sender, PointerReleasedEventArgs e) {
            _nangCaoMo = !_nangCaoMo;
            RefreshView();
        }

        private void OnResearchClick(object sender, RoutedEventArgs e) {
            ToggleResearch();
        }

        private void OnServerReleased(object sender, PointerReleasedEventArgs e) {
            OpenServer();
        }

        /// <summary>
        /// Returns at once if a check is already running; when the adapter is not free it shows the
        /// BOw text instead. Otherwise it sets the flag and refreshes (disabling connect, tools and
        /// this button), shows the BOX placeholder, and builds the full report.
        /// </summary>
        private async void OnDriverCheckClick(object sender, RoutedEventArgs e) {
            if (_dangDoDriver) {
                return;
            }
            if (!AdapterRanh) {
                _adapter.Text = UiText.BOw();
                return;
            }
            _dangDoDriver = true;
            RefreshView();
            _adapter.Text = UiText.BOX();
            try {
                // The report is built on a worker thread and the await resumes on the UI thread,
                // so the text is set there. The finally clears the flag even if building the
                // report throws.
                _adapter.Text = await Task.Run(() => SystemReport.BuildReport(true));
            } finally {
                _dangDoDriver = false;
                RefreshView();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e) {
            ApplyLayout();
        }

        /// <summary>
        /// Clearing the table key forces RebuildTable to recreate its rows with the new theme's
        /// brushes.
        /// </summary>
        private void OnThemeVariantChanged(object sender, EventArgs e) {
            _khoaBang = UiText.Empty2();
            RefreshView();
        }

        /// <summary>
        /// Switches to the BdX tab only while the session's DangDong is false.
        /// </summary>
        private void OnBackClick(object sender, RoutedEventArgs e) {
            if (!_w.Phien.DangDong) {
                _w.SelectTab(UiText.BdX());
            }
        }

        /// <summary>
        /// Ok restarts the session with the saved server and token, and TuChoi tries a shared token
        /// instead. Every result clears the busy flag on the UI thread and refreshes.
        /// </summary>
        private void OnTokenChecked(CanBridge.bhb result, string message, string detail) {
            Dispatcher.UIThread.Post(() => {
                _dangKiem = false;
                if (result == CanBridge.bhb.Ok) {
                    SessionConfig.StartSession(SessionConfig.Server, SessionConfig.Token, CanBridge.Xuong, CanBridge.ThuongHieu);
                    RestartUploads();
                    RefreshStatusItems();
                } else if (result == CanBridge.bhb.TuChoi) {
                    TrySharedToken();
                }
                RefreshView();
            });
        }
    }
}
