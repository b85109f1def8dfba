/*
 * Main window of a diagnostics preview app. It builds its top bar and content host in code, keeps
 * one lazily created screen per key in `_man`, and keeps the top bar in step with the `Phien`
 * session through its pulse and status handlers. Tab clicks go through OnTabChosen, which may ask
 * for confirmation and reconnect before opening a screen. SyncTabs and NutFlash reset the radio
 * buttons under the `_chonLaiFlash` flag, so those resets open no screen. Closing can be
 * cancelled, or held back until the runner stops, by a regeneration phase, an uncommitted flash
 * tab or a running runner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;
using App.Session;
using Diagnostics;
using FlashTool;
using Rendering;
using Resources;
using Views;

namespace Mirovia.Preview;

public class MainWindow : Window
{
    /// <summary>
    /// Key of the screen shown in Than. It can also hold the regeneration or custom-screen keys,
    /// which have no entry in `_man`.
    /// </summary>
    private string? _manHien;
    /// <summary>
    /// Connection state seen at the previous status change. PhienThayDoiNoiDung compares against it
    /// to catch the moment a connection is made.
    /// </summary>
    private bool _daNoiTruoc;
    /// <summary>
    /// Last result handled, compared by reference, so each new result object moves the tab only
    /// once.
    /// </summary>
    private ReportResult? _kqTruoc;
    private int _soLoiTruoc;
    private bool _dongThat;          // Bom đã dừng thì đóng luôn, không hỏi nữa
    /// <summary>
    /// Non-null while a deferred close is polling for the runner to stop, so a second close request
    /// starts no second timer.
    /// </summary>
    private DispatcherTimer? _choDong;
    internal readonly SpeedTestSession Phien = new();     // Bộ điều phối phiên làm việc
    private bool _dangHoiTreo;       // Tránh mở nhiều hộp thoại xác nhận cùng lúc
    /// <summary>
    /// When set, ReconnectFor calls this instead of Phien.Start.
    /// </summary>
    internal Action? TuKiemKetNoiLai;
    private string? _phienDungVi;     // Bộ vi xử lý của phiên trên bom
    private string? _dichSauKetNoi;   // Tab muốn chuyển sau khi nối xong
    private string? _hangSauVao;      // Hãng muốn mở sau khi vào tab Flash
    private SessionRecorder? _bomTruoc;             // Mốc nhận ra bom vừa bị rút đi
    private FlashHostControl? _regen;             // Pha hồi phục đang chạy
    /// <summary>
    /// When set, ShowMessage sends its text here and shows no message box.
    /// </summary>
    internal static Action<string>? LogWriter;
    private bool _dangHoiQuayLai;     // Tránh mở nhiều hộp thoại xác nhận khi quay lại tab
    private bool _chonLaiFlash;       // Đánh dấu đang tự chọn lại tab thay vì do người dùng chọn
    private string? _manTruoc;        // Tab làm việc trước khi đổi màn sang màn khác
    private string? _manTruocMaLoi;   // Tab làm việc trước khi sang tab mã lỗi
    internal bool TuKiemNutNgat;      // Đang làm tác vụ tự kiểm: hiện nút Ngắt kết nối
    /// <summary>
    /// Null when no key is set or the key has no cached screen, as for the regeneration and custom
    /// screens.
    /// </summary>
    internal Control? ManHien => _manHien != null && _man.TryGetValue(_manHien, out var c) ? c : null;  // Trang đang hiển thị
    internal string? TenManHien => _manHien;  // Tên tab đang hiển thị
    internal string? PhienDungVi => _phienDungVi;  // Bộ vi xử lý của phiên hiện tại
    /// <summary>
    /// Screen cache filled by OpenScreen. SetTestMode evicts the dashboard and dyno entries so they
    /// are rebuilt.
    /// </summary>
    private readonly Dictionary<string, Control> _man = new();

    /// <summary>
    /// These fields are assigned in InitializeComponent and stay null until it runs, so the
    /// constructor calls it before anything else.
    /// </summary>
    internal Grid RootGrid = null!;
    internal ThanhTren Thanh = null!;
    internal TextBlock NhanSanPham = null!;
    internal TextBlock NhanBan = null!;
    internal StackPanel CarBlock = null!;
    internal TextBlock CarName = null!;
    internal TextBlock XeChiTiet = null!;
    internal HangTabPanel HangTab = null!;
    internal TextBlock TabLoi = null!;
    internal Border Chip = null!;
    internal Avalonia.Controls.Shapes.Ellipse ChipCham = null!;
    internal TextBlock ChipChu = null!;
    internal Button ActionButton = null!;
    internal Avalonia.Controls.Shapes.Path ActionIcon = null!;
    internal Button NutNgat = null!;
    internal ContentControl Than = null!;

    public MainWindow()
    {
        // Builds every control. The home radio is checked in there before any change handler is
        // attached, so OnTabChosen does not run for it.
        InitializeComponent();
        Title = UiText.WindowTitle();
        Title = UiText.AppTitle();
        NhanSanPham.Text = Title;
        AppSetup.SetWindowIcon(this, NhanSanPham);
        // Chỉ hiện tab chính và tab Flash
        foreach (var o in HangTab.Children)
        {
            // Every other tab stays in the strip, hidden, so code can still look it up by tag.
            if (o is RadioButton rb)
            {
                var tag = (string?)rb.Tag;
                rb.IsVisible = (tag == UiText.HomeTabKey() || tag == UiText.FlashTabKey());
                if (tag == UiText.HomeTabKey() && rb.Content is TextBlock tagNoi) tagNoi.Text = UiText.HomeTabLabel();
            }
        }
        TraceLog.Write(UiText.TraceStartup());
        // A value such as "1280x800" splits into two integers, giving a 1280 by 800 window centred
        // on screen. Any other value maximises the window.
        var kt = Diagnostics.Launcher.Args.GetOption(UiText.WindowSizeArg(), UiText.Empty2()).Split('x');
        if (kt.Length == 2 && int.TryParse(kt[0], out int rong) && int.TryParse(kt[1], out int cao))
        {
            Width = rong;
            Height = cao;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            WindowState = WindowState.Maximized;
        }
        NhanBan.Text = UiText.VersionPrefix() + PhienBanApp.VersionText;
        foreach (var o in HangTab.Children)
        {
            if (o is RadioButton rb)
                rb.IsCheckedChanged += (s, e) =>
                {
                    // Reacts only when a radio becomes checked. Unchecking the previous radio in
                    // the group would otherwise call OnTabChosen a second time.
                    if (rb.IsChecked == true) OnTabChosen((string)rb.Tag!);
                };
        }
        ActionButton.Click += ActionButton_OnClick;
        NutNgat.Content = UiLabels.NutNgat;
        NutNgat.Click += NutNgat_OnClick;
        ActualThemeVariantChanged += MainWindow_ActualThemeVariantChanged;
        // Chỉ cho cài khi bom rảnh và không có phiên flash / hồi phục nào đang mở
        InstallGate.CoTheCai = () => !Phien.DangSong
            && (Phien.Runner == null || !Phien.Runner.DangChay)
            && !SessionGate2.FlashDangMo
            && !SessionGate2.FlashDangGhi
            && !SessionGate2.RegenerationSession
            && !SessionGate2.RegenerationCritical
            && SessionGate2.TenDangGiu.Length == 0;           // RAM bom đang giữ tên file khác
        Phien.AddPulseHandler(OnPulse);
        Phien.AddStatusHandler(PhienThayDoiNoiDung);  // Bắt mọi thay đổi để cập nhật giao diện
        // Opened directly because the checked home radio raised no handler; this puts the first
        // screen into Than.
        OpenScreen(UiText.HomeTabKey());
        UpdateThemeIcon();                     // Nạp icon theo nền sáng/tối
        Opened += MoiThu;
        Closing += CuaSoDong;
    }

    /// <summary>
    /// Two-row grid: the top bar sizes to its content and the content host takes the remaining
    /// height. Brushes are bound to resource keys through GanTaiNguyen.
    /// </summary>
    private void InitializeComponent()
    {
        Title = UiText.WindowTitle();
        MinWidth = 760;
        MinHeight = 500;
        GanTaiNguyen(this, BackgroundProperty, UiText.WindowBackgroundKey());

        RootGrid = new Grid { Name = UiText.RootGridName() };
        RootGrid.RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) };

        Thanh = new ThanhTren { Name = UiText.TopBarName() };
        Grid.SetRow(Thanh, 0);
        RootGrid.Children.Add(Thanh);

        NhanSanPham = new TextBlock
        {
            Name = UiText.ProductLabelName(),
            Text = UiText.WindowTitle(),
            FontWeight = FontWeight.Bold,
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
        };
        GanTaiNguyen(NhanSanPham, TextBlock.ForegroundProperty, UiText.AccentBrushKey());
        NhanBan = new TextBlock
        {
            Name = UiText.VersionLabelName(),
            Text = UiText.VersionPlaceholder(),
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
        };
        GanTaiNguyen(NhanBan, TextBlock.ForegroundProperty, UiText.AccentBrushKey());
        var khungBan = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = NhanBan,
        };
        GanTaiNguyen(khungBan, Border.BorderBrushProperty, UiText.BadgeBorderKey());
        var khoiTen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        khoiTen.Children.Add(NhanSanPham);
        khoiTen.Children.Add(khungBan);
        Thanh.Children.Add(khoiTen);

        CarName = new TextBlock
        {
            Name = UiText.CarNameName(),
            FontSize = 12.7,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = UiText.NoRunnerText(),
        };
        GanTaiNguyen(CarName, TextBlock.ForegroundProperty, UiText.PrimaryTextBrushKey());
        XeChiTiet = new TextBlock
        {
            Name = UiText.CarDetailName(),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        GanTaiNguyen(XeChiTiet, TextBlock.ForegroundProperty, UiText.SecondaryTextBrushKey());
        CarBlock = new StackPanel { Name = UiText.CarBlockName(), VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        CarBlock.Children.Add(CarName);
        CarBlock.Children.Add(XeChiTiet);
        Thanh.Children.Add(CarBlock);

        HangTab = new HangTabPanel { Name = UiText.TabStripName() };
        TabLoi = new TextBlock { Name = UiText.CodesLabelName(), Text = UiText.CodesTabLabel() };
        HangTab.Children.Add(TaoTab(UiText.HomeTabKey(), new TextBlock { Text = UiText.HomeTabInitialText() }, true));
        HangTab.Children.Add(TaoTab(UiText.DashboardTabKey(), new TextBlock { Text = UiText.DashboardTabText() }));
        HangTab.Children.Add(TaoTab(UiText.CodesTabKey(), TabLoi));
        HangTab.Children.Add(TaoTab(UiText.DynoTabKey(), new TextBlock { Text = UiText.DynoTabText() }));
        HangTab.Children.Add(TaoTab(UiText.EntriesTabKey(), new TextBlock { Text = UiText.EntriesTabText() }));
        HangTab.Children.Add(TaoTab(UiText.ResultTabKey(), new TextBlock { Text = UiText.ResultTabText() }));
        var tabFlash = TaoTab(UiText.FlashTabKey(), new TextBlock { Text = UiText.FlashLabel() });
        ToolTip.SetTip(tabFlash, UiText.FlashTabTip());
        HangTab.Children.Add(tabFlash);
        Thanh.Children.Add(HangTab);

        ChipCham = new Avalonia.Controls.Shapes.Ellipse
        {
            Name = UiText.ChipDotName(),
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        GanTaiNguyen(ChipCham, Avalonia.Controls.Shapes.Shape.FillProperty, UiText.IdleBrushKey());
        ChipChu = new TextBlock
        {
            Name = UiText.ChipTextName(),
            FontSize = 12,
            Text = UiText.ChipPlaceholder(),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 330,
        };
        GanTaiNguyen(ChipChu, TextBlock.ForegroundProperty, UiText.SecondaryTextBrushKey());
        var hangChip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        hangChip.Children.Add(ChipCham);
        hangChip.Children.Add(ChipChu);
        Chip = new Border
        {
            Name = UiText.ChipName(),
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            Child = hangChip,
        };
        GanTaiNguyen(Chip, Border.BorderBrushProperty, UiText.ChipBorderKey());
        Thanh.Children.Add(Chip);

        ActionIcon = new Avalonia.Controls.Shapes.Path
        {
            Name = UiText.ActionIconName(),
            Data = (Geometry?)this.FindResource(UiText.ThemeIconLightKey()),
        };
        ActionIcon.Classes.Add(UiText.IconButtonClass());
        ActionButton = new Button { Name = UiText.ActionButtonName(), Content = ActionIcon };
        ActionButton.Classes.Add(UiText.IconButtonClass());
        ToolTip.SetTip(ActionButton, UiText.ThemeButtonTip());
        Thanh.Children.Add(ActionButton);

        NutNgat = new Button
        {
            Name = UiText.DisconnectButtonName(),
            IsVisible = false,
            Padding = new Thickness(13, 0, 13, 0),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        NutNgat.Classes.Add(UiText.DisconnectClass());
        NutNgat.Classes.Add(UiText.DisconnectSizeClass());
        Thanh.Children.Add(NutNgat);

        Than = new ContentControl { Name = UiText.ContentHostName() };
        Grid.SetRow(Than, 1);
        RootGrid.Children.Add(Than);

        Content = RootGrid;
    }

    /// <summary>
    /// All tabs share one group name, so checking one unchecks the others.
    /// </summary>
    private static RadioButton TaoTab(string tag, TextBlock noiDung, bool chon = false)
    {
        var rb = new RadioButton { Tag = tag, GroupName = UiText.TabClass(), Content = noiDung };
        rb.Classes.Add(UiText.TabClass());
        if (chon) rb.IsChecked = true;
        return rb;
    }

    /// <summary>
    /// Binds to the resource observable, so the property follows later changes to that resource,
    /// such as a theme switch.
    /// </summary>
    private void GanTaiNguyen(AvaloniaObject dich, AvaloniaProperty thuocTinh, string khoa) =>
        dich.Bind(thuocTinh, this.GetResourceObservable(khoa));

    // Số lỗi đổi thì rời các tab phụ thuộc kết quả cũ
    private void KiemSoLoi(bool hoanTat = false)
    {
        // The new count is stored even when hoanTat is true. A change during flash or regeneration
        // is used up here and cannot move the tab later. Example: 0 to 3 errors while flashing
        // stores 3, and the next call with 3 returns at once.
        if (Phien.ErrorCount == _soLoiTruoc) return;
        _soLoiTruoc = Phien.ErrorCount;
        if (hoanTat) return;
        var man = _manHien;
        if (man == UiText.DashboardTabKey() || man == UiText.DynoTabKey() || man == UiText.CodesTabKey()
            || man == UiText.EntriesTabKey() || man == UiText.DetailsTabKey())
            SelectTab(UiText.HomeTabKey());
    }

    // Bom còn chạy thì hoãn đóng cửa sổ, chờ bom dừng hẳn
    internal bool TryDeferClose(WindowClosingEventArgs e)
    {
        var blt = Phien.Runner;
        // Returns false to let the close go ahead once `_dongThat` is set, when no runner exists
        // or it is stopped, and on OS shutdown.
        if (_dongThat || blt == null || !blt.DangChay || e.CloseReason == WindowCloseReason.OSShutdown) return false;
        e.Cancel = true;  // Đừng đóng vội — đợi bom dừng xong
        if (_choDong != null) return true;  // Đang chờ rồi, bấm X nữa cũng vậy
        Phien.Close();
        IsEnabled = false;  // Khóa cửa sổ — không ai bấm thêm
        Title += UiText.ClosingSuffix();
        var t0 = DateTime.UtcNow;
        // Every 200 ms the tick asks the runner again to stop. Once it has stopped, `_dongThat` is
        // set and Close is called, so CuaSoDong runs again and this method returns false.
        _choDong = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _choDong.Tick += (_, _) =>
        {
            var b = Phien.Runner;
            if (b != null && b.DangChay)
            {
                b.RequestStop();
                // After 25 s it asks the user. `_dangHoiTreo` keeps later ticks from opening a
                // second dialog, and the callback resets t0 so a declined prompt waits another 25
                // s.
                if (!_dangHoiTreo && (DateTime.UtcNow - t0).TotalSeconds >= 25
                    && !SessionGate2.FlashDangGhi && !SessionGate2.RegenerationCritical)
                {
                    HoiChoBomXongAsync(() => t0 = DateTime.UtcNow);  // Chờ lâu quá thì hỏi
                }
                return;
            }
            _choDong!.Stop();
            _dongThat = true;
            ErrorReporter.InvokeSafely(Close, UiText.CloseContext());
        };
        _choDong.Start();
        return true;
    }

    // Bom làm lâu quá — hỏi có thoát ngay không; không đồng ý thì chờ tiếp
    private async void HoiChoBomXongAsync(Action choThem)
    {
        // Runs as async void, so the timer tick that called it keeps running while the dialog is
        // open.
        _dangHoiTreo = true;
        try
        {
            bool dongY = await MessageDialog.ConfirmAsync(this, UiText.AppTitle(), Localization.Translate(UiText.WaitRunnerKey(), UiText.WaitRunnerDefault()), null);
            var blt = Phien.Runner;
            if (!dongY || blt == null || !blt.DangChay) { choThem(); return; }
            // The write and critical-regeneration flags are checked again here because they may
            // have changed while the dialog was open.
            if (SessionGate2.FlashDangGhi || SessionGate2.RegenerationCritical) { choThem(); return; }  // Đang ghi / hồi phục dở thì không được thoát
            _choDong?.Stop();
            _dongThat = true;
            try { InstallGate.EndDiagnostics(); } catch { }                            // Ngắt phiên chẩn đoán trước khi thoát
            // Ends the process at once with exit code 4 instead of going back through Close.
            Environment.Exit(4);
        }
        finally
        {
            _dangHoiTreo = false;
        }
    }

    // Người dùng chọn tab — đổi màn giữa chừng sẽ hỏi trước
    private void OnTabChosen(string ten)
    {
        // Any name other than home, flash or help falls back to home.
        if (ten != UiText.HomeTabKey() && ten != UiText.FlashTabKey() && ten != UiText.HelpTabKey()) ten = UiText.HomeTabKey();
        if (Phien.DangDong) return;  // Đang đóng app thì bỏ qua yêu cầu đổi tab
        if (_chonLaiFlash) return;  // Đoạn tự chọn lại tab bỏ qua
        var truocTab = _manHien;
        // While a confirmation dialog is open, any new click is undone by reselecting the tab that
        // was showing.
        if (_dangHoiQuayLai) { Dispatcher.UIThread.Post(() => SyncTabs(truocTab)); return; }
        var flash = FlashTab;
        var hadFlash = _manHien == UiText.FlashTabKey();
        if (NeedsConfirm(ten, hadFlash))
        {
            _dangHoiQuayLai = true;
            // Both steps are posted, so they run after the current change event has finished. The
            // strip shows the old tab while SwitchTabAsync waits for the answer.
            Dispatcher.UIThread.Post(() => SyncTabs(truocTab));  // Quay lại tab cũ trong lúc hỏi
            Dispatcher.UIThread.Post(() => _ = SwitchTabAsync(ten, hadFlash));
            return;
        }
        // When the flash view refuses to close, its radio is checked again and the screen stays as
        // it is.
        if (hadFlash && ten != UiText.FlashTabKey() && flash != null && !flash.TryClose()) { Dispatcher.UIThread.Post(NutFlash); return; }
        // RestoreTabAsync initialises the flash view and returns to truocTab if that fails.
        if (ten == UiText.FlashTabKey()) { OpenScreen(ten); _ = RestoreTabAsync(truocTab); return; }
        OpenScreen(ten);
    }

    /// <summary>
    /// True only if every condition holds: the target is neither flash nor home, the last screen
    /// was flash or a processor session is recorded, the runner is not running, a result target has
    /// no runner, and no flash write is running. Example: flash to help with no runner and no write
    /// asks first.
    /// </summary>
    private bool NeedsConfirm(string dich, bool hadFlash)
    {
        var blt = Phien.Runner;
        return dich != UiText.FlashTabKey() && dich != UiText.HomeTabKey() &&
            (hadFlash || _phienDungVi != null) &&
            (blt == null || !blt.DangChay) &&
            (dich != UiText.ResultTabKey() || blt == null) &&
            !SessionGate2.FlashDangGhi;
    }

    // Hỏi xác nhận, đồng ý thì nối lại cho tab đích
    private async Task SwitchTabAsync(string dich, bool hadFlash)
    {
        bool Acc;
        // Cleared in finally, so a failing dialog cannot leave tab clicks blocked.
        _dangHoiQuayLai = true;
        try
        {
            // Leaving flash confirms for the default processor; otherwise for the recorded
            // `_phienDungVi`.
            Acc = await ConfirmWindow.ShowConfirmAsync(this, hadFlash ? UiText.DefaultProcessor() : _phienDungVi);
        }
        finally
        {
            _dangHoiQuayLai = false;
        }
        if (!Acc) return;
        var xe = FlashTab;
        if (hadFlash && xe != null && !xe.TryClose())
        {
            NutFlash();
            return;
        }
        ReconnectFor(dich);
    }

    private void ReconnectFor(string dich)
    {
        // Result and home need no pending target. Any other target is kept for PhienThayDoiNoiDung
        // to select once the connection is made.
        _dichSauKetNoi = dich == UiText.ResultTabKey() || dich == UiText.HomeTabKey() ? null : dich;
        OpenScreen(UiText.HomeTabKey()); SelectTab(UiText.HomeTabKey());
        // While the gate is busy or a file name is held, the pending target is dropped and the
        // status shows the held name, or the flash label if none is held.
        if (!SessionGate2.CheckIdle(out _) || !string.IsNullOrEmpty(SessionGate2.TenDangGiu))
        {
            _dichSauKetNoi = null;
            Phien.SetStatus(DialogTexts.DecorateText(SessionGate2.TenDangGiu.Length > 0 ? SessionGate2.TenDangGiu : UiText.FlashLabel()));
            return;
        }
        if (!CanBridge.DuocChay) { _dichSauKetNoi = null; return; }
        AdapterTools.Log(UiText.ReconnectLogPrefix() + (_phienDungVi ?? UiText.DefaultProcessor()) + UiText.ReconnectLogTarget() + (_dichSauKetNoi ?? UiText.DashboardTabKey()));
        if (TuKiemKetNoiLai != null) TuKiemKetNoiLai();
        else Phien.Start();   // Nối lại + kiểm tra lại tức thì
        Phien.SetStatus(DialogTexts.DangKetNoiLai);
    }

    // Đặt lại nút tab theo tên, không kích hoạt đổi màn
    private void SyncTabs(string? ten)
    {
        // Setting IsChecked raises the change handler; this flag makes OnTabChosen return early. A
        // null or unknown name unchecks every radio.
        _chonLaiFlash = true;
        try
        {
            foreach (var o in HangTab.Children)
                if (o is RadioButton rb) rb.IsChecked = (string)rb.Tag! == ten;
        }
        finally { _chonLaiFlash = false; }
        UpdateStatus();
    }

    // Mở tab Flash với một hãng đã chọn
    internal void RequestTab(string hoP)
    {
        // Already on flash: the brand goes straight to the panel.
        if (_manHien == UiText.FlashTabKey()) { FlashTab?.Panel.SelectBrand(hoP); return; }
        _hangSauVao = hoP;
        SelectTab(UiText.FlashTabKey());
        // RestoreTabAsync takes and clears `_hangSauVao` before its first await. If it is still
        // set here, the flash screen was not opened, for example because a confirmation or a
        // refused close stopped it.
        if (_manHien != UiText.FlashTabKey()) _hangSauVao = null;
    }

    internal FlashHostControl? Regen => _regen;  // Pha hồi phục đang chạy
    internal void StartRegeneration()
    {
        // Returns early while the app is closing, when the bridge may not run, when a phase is
        // already active, when a flash message is pending, or while flash is open or writing.
        if (Phien.DangDong) return;
        if (!CanBridge.DuocChay) return;
        if (_regen != null) return;
        var ban = StatusBuilder.GetFlashMessage();
        if (ban != null) { ShowMessage(ban); return; }
        if (SessionGate2.FlashDangMo || SessionGate2.FlashDangGhi) { ShowMessage(UiText.FlashBusyMessage()); return; }
        var b = Phien.Runner;
        if (b != null && b.DangChay)
        {
            b.RequestStop();
            // Waits up to 8000 ms for the runner to stop before taking over the device.
            if (!b.WaitForStop(8000)) { ShowMessage(UiText.RunnerStuckMessage()); return; }  // Bom không dừng — mời rút/cắm lại
        }
        // Recording a processor makes later tab changes go through NeedsConfirm.
        _phienDungVi = UiText.RegenScreenKey();
        _regen = new FlashHostControl(this);
        _regen.AddClosedHandler(RegenHetVong);
        // The regeneration host replaces the whole view: the top bar is hidden and the host is not
        // cached in `_man`.
        Thanh.IsVisible = false;
        _manHien = UiText.RegenScreenKey();
        Than.Content = _regen;
    }
    /// <summary>
    /// Runs when the host closes: clears `_regen`, shows the top bar again and returns to home.
    /// </summary>
    private void RegenHetVong() { _regen = null; Thanh.IsVisible = true; OpenScreen(UiText.HomeTabKey()); SelectTab(UiText.HomeTabKey()); }

    internal void ShowMessage(string tinhTrang)
    {
        if (LogWriter != null) { LogWriter(tinhTrang); return; }
        System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)WindowHandle.FromControl(this), tinhTrang);
    }

    /// <summary>
    /// Null until OpenScreen has created the flash screen, or if the cached control is of another
    /// type.
    /// </summary>
    internal MaxxforceHostView? FlashTab =>
        _man.TryGetValue(UiText.FlashTabKey(), out var c) ? c as MaxxforceHostView : null;
    /// <summary>
    /// Checks the flash radio again with `_chonLaiFlash` set, so OnTabChosen does nothing.
    /// </summary>
    private void NutFlash() { _chonLaiFlash = true; try { foreach (var o in HangTab.Children) if (o is RadioButton rb && (string)rb.Tag! == UiText.FlashTabKey()) rb.IsChecked = true; } finally { _chonLaiFlash = false; } UpdateStatus(); }
    // Tên (các) tab đang chọn
    internal string TabDangChon
    {
        get
        {
            var List = new List<string>();
            foreach (var o in HangTab.Children)
            {
                if (o is RadioButton rb && rb.IsChecked == true) List.Add((string)rb.Tag!);
            }
            // Tags of the checked radios joined by the separator. With one shared group this is at
            // most one tag; it is empty when none is checked.
            return string.Join(UiText.TabSeparator(), List);
        }
    }
    // Mở tab Flash; không mở được thì trả về tab trước
    private async Task RestoreTabAsync(string? truoc)
    {
        if (Phien.DangDong) return;
        var xe = FlashTab;
        var hang = _hangSauVao;
        _hangSauVao = null;
        // A missing flash view counts as success. Only a failed InitializeAsync sends the user
        // back.
        bool xong = xe == null || await xe.InitializeAsync();
        if (xong)
        {
            if (xe != null && xe.DangMo) _phienDungVi = UiText.DefaultProcessor();
            if (xe != null && hang != null) xe.Panel.SelectBrand(hang);
            UpdateStatus();
            return;
        }
        // Goes back to the previous tab, or to home if there was none or it was flash itself.
        Dispatcher.UIThread.Post(() => SelectTab(string.IsNullOrEmpty(truoc) || truoc == UiText.FlashTabKey() ? UiText.HomeTabKey() : truoc));
    }

    internal static double ReadIntervalSeconds()
    {
        // Parsed with the invariant culture. Values below 1 or unparsable text give 10. Example:
        // "2.5" gives 2.5 and "0.5" gives 10.
        return double.TryParse(Diagnostics.Launcher.Args.GetOption(UiText.IntervalArg(), UiText.IntervalDefault()), NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && b >= 1 ? b : 10;
    }
    // Tìm thư mục dữ liệu mẫu, đi ngược lên từ thư mục chương trình
    internal static string FindDataDirectory()
    {
        var thuMuc = new DirectoryInfo(AppContext.BaseDirectory);
        // Tries the base directory and up to seven parents. The first one whose data path holds
        // the marker file wins.
        for (int i = 0; i < 8 && thuMuc != null; i++, thuMuc = thuMuc.Parent)
        {
            var duong = Path.Combine(thuMuc.FullName, UiText.DataFolder(), UiText.DataSubFolder(), UiText.DataLeafFolder());
            if (File.Exists(Path.Combine(duong, UiText.DataMarkerFile()))) return duong;
        }
        return UiText.Empty2();
    }
    // Mở phiên từ thư mục dữ liệu ghi sẵn
    internal void LoadSessionFile(string B, double Memory)
    {
        if (Phien.DangDong) return;
        // Returns early while closing and for a path without the marker file, so the session is
        // never fed a folder that lacks it.
        if (string.IsNullOrEmpty(B) || !File.Exists(Path.Combine(B, UiText.DataMarkerFile()))) return;
        Phien.SetStatusWithSpeed(B, Memory);
        SelectTab(UiText.DashboardTabKey());
    }

    internal void SelectTab(string ten)
    {
        // Checking the radio raises its handler, so the change goes through OnTabChosen. If that
        // radio is already checked, the value does not change and nothing happens.
        if (ten != UiText.HomeTabKey() && ten != UiText.FlashTabKey() && ten != UiText.HelpTabKey()) ten = UiText.HomeTabKey();
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && (string)rb.Tag! == ten) { rb.IsChecked = true; return; }
    }

    internal void ShowScreen(string ten)
    {
        if (ten != UiText.HomeTabKey() && ten != UiText.FlashTabKey() && ten != UiText.HelpTabKey()) ten = UiText.HomeTabKey();
        // A name that has a radio goes through SelectTab. Only names without a radio are opened
        // directly below.
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && (string)rb.Tag! == ten) { SelectTab(ten); return; }
        if (_manHien == UiText.FlashTabKey() && FlashTab != null && !FlashTab.TryClose()) return;
        // Remembered for RevertToPreviousScreen.
        if (_manHien != ten) _manTruoc = _manHien;   // Nhớ tab trước để quay lại sau
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && rb.IsChecked == true) rb.IsChecked = false;
        OpenScreen(ten);
    }

    // Hiện một nội dung riêng, bỏ chọn mọi tab
    internal void ShowContent(Control man)
    {
        // Unchecks every tab so a later click on any tab raises a change. The control is shown as
        // it is and not cached.
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && rb.IsChecked == true) rb.IsChecked = false;
        _manHien = UiText.CustomScreenKey();
        Than.Content = man;
    }
    // Quay lại tab làm việc trước đó
    internal void RevertToPreviousScreen()
    {
        var ten = _manTruoc ?? UiText.HomeTabKey();
        bool coTab = false;
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && (string)rb.Tag! == ten) coTab = true;
        if (!coTab) ten = UiText.HomeTabKey();
        // Unchecks the target first, so the SelectTab below always raises a change and reopens the
        // screen.
        foreach (var o in HangTab.Children)
            if (o is RadioButton rb && (string)rb.Tag! == ten && rb.IsChecked == true) rb.IsChecked = false;
        SelectTab(ten);
    }

    internal void ReturnFromErrorScreen()
    {
        // Without a remembered screen, this returns to the dashboard key.
        ShowScreen(_manTruocMaLoi ?? UiText.DashboardTabKey());
    }

    private void OpenScreen(string ten)
    {
        if (ten != UiText.HomeTabKey() && ten != UiText.FlashTabKey() && ten != UiText.HelpTabKey()) ten = UiText.HomeTabKey();
        if (!_man.TryGetValue(ten, out var man))
        {
            // Each screen is created once per key and reused afterwards; unknown keys get a
            // ReportView.
            man = ten switch
            {
                var t when t == UiText.HomeTabKey() => new ConnectionView(this),
                var t when t == UiText.DashboardTabKey() => new DashboardPanel(),
                var t when t == UiText.DynoTabKey() => new DynoTestPanel(),
                var t when t == UiText.CodesTabKey() => new RecordGridView(),
                var t when t == UiText.FlashTabKey() => new MaxxforceHostView(this),
                var t when t == UiText.EntriesTabKey() => new EntryListView(this),
                var t when t == UiText.ResultTabKey() => new ResultPanel(this),
                var t when t == UiText.DetailsTabKey() => new DetailsView(this),
                var t when t == UiText.HelpTabKey() => new HelpView(this),
                _ => new ReportView(ten),
            };
            _man[ten] = man;
        }
        // Remembers where the user came from, for ReturnFromErrorScreen.
        if (ten == UiText.CodesTabKey() && _manHien != null && _manHien != UiText.CodesTabKey()) _manTruocMaLoi = _manHien;  // Nhớ chỗ cũ trước khi sang
        // Set before UpdateStatus, so the chip and vehicle text are computed for the new screen.
        _manHien = ten;
        UpdateStatus();
        Than.Content = man;
        if (man is IDashboardHost hip) hip.Refresh(Phien);
        if (man is ConnectionView md) md.Reload();
    }

    private void OnPulse()
    {
        UpdateStatus();
        if (ManHien is IDashboardHost m) m.Refresh(Phien);
    }

    // Cập nhật chip trạng thái, tên xe, nút ngắt và nhãn tab lỗi
    internal void UpdateStatus()
    {
        var anh = Phien.Reading;
        var bom = Phien.Runner;
        UpdateChip(bom, anh);
        var flash = FlashTab;
        // On flash, a pending file replaces the chip text, and its level picks the dot colour: 4
        // error, 3 warning, 2 success, 1 accent, anything else idle.
        if (_manHien == UiText.FlashTabKey() && flash != null && flash.TryGetPendingFile(out string chu, out int muc))
        {
            ChipChu.Text = chu;
            ChipCham.Fill = RenderHelpers.FindBrushResource(this, muc switch
            {
                4 => UiText.ErrorBrushKey(),
                3 => UiText.WarningBrushKey(),
                2 => UiText.SuccessBrushKey(),
                1 => UiText.AccentBrushKey(),
                _ => UiText.IdleBrushKey(),
            });
        }
        ToolTip.SetTip(Chip, string.IsNullOrEmpty(Phien.TrangThai) ? null : Phien.TrangThai);
        var xe = UiText.VehicleOverride();
        // A non-empty override wins; otherwise the text comes from whether a runner exists and
        // whether it is running.
        if (xe.Length == 0)
            xe = bom == null ? UiText.NoRunnerText() : bom.DangChay ? UiText.RunnerActiveText() : UiText.RunnerIdleText();
        var dong = xe.Split(new[] { UiText.LineSeparator() }, StringSplitOptions.None);
        // On the dashboard, text with at least three lines is replaced by the title built from the
        // reading.
        if (_manHien == UiText.DashboardTabKey() && dong.Length >= 3)
        {
            DashboardState.BuildTitle(anh, out string ten, out string chiTiet);
            CarName.Text = ten;
            CarName.FontWeight = FontWeight.Bold;
            CarName.Foreground = RenderHelpers.FindBrushResource(this, UiText.PrimaryTextBrushKey());
            XeChiTiet.Text = chiTiet;
            XeChiTiet.IsVisible = true;
        }
        else
        {
            CarName.Text = xe;
            CarName.FontWeight = FontWeight.Normal;
            CarName.Foreground = RenderHelpers.FindBrushResource(this, UiText.SecondaryTextBrushKey());
            XeChiTiet.IsVisible = false;
        }
        // && binds tighter than ||: the button shows during self-test, or during a live run that
        // was not cut by hand.
        NutNgat.IsVisible = TuKiemNutNgat || DriverSelector.IsLiveRun(Phien.Runner) && !Phien.NgatTay;
        int soLoi = anh != null ? anh.SoLoi : 0;
        // The count is added only when above zero. Example: 3 errors give the label, the prefix,
        // "3" and the suffix.
        TabLoi.Text = UiText.CodesTabLabel() + (soLoi > 0 ? UiText.CountPrefix() + soLoi.ToString() + UiText.CountSuffix() : UiText.Empty2());
    }

    private void UpdateChip(SessionRecorder? bom, BattleReport? anh)
    {
        // GetStatusText returns the chip text and a state; states without their own brush show the
        // idle colour.
        ChipChu.Text = VehicleReport.GetStatusText(bom != null, bom != null && bom.DangChay, bom != null && bom.ChayThu, anh, out ChipState trangThai);
        ChipCham.Fill = RenderHelpers.FindBrushResource(this, trangThai switch
        {
            ChipState.Vang => UiText.WarningBrushKey(),
            ChipState.Xanh => UiText.SuccessBrushKey(),
            ChipState.Diem => UiText.AccentBrushKey(),
            _ => UiText.IdleBrushKey(),
        });
    }

    internal bool SetTestMode(bool bat, bool luu = true)
    {
        // Refused while the runner is running, and the caller gets false.
        if (Phien.Runner != null && Phien.Runner.DangChay) return false;
        if (luu)
        {
            SessionConfig.SetTestMode(bat);
        }
        else
        {
            // The mode is set only in memory, and EpCheDo is set along with it.
            SessionConfig.TestDuong = bat;
            SessionConfig.EpCheDo = true;
        }
        _man.Remove(UiText.DashboardTabKey());
        _man.Remove(UiText.DynoTabKey());
        // Reopens the current screen so a fresh instance is built in the new mode.
        if (_manHien == UiText.DashboardTabKey() || _manHien == UiText.DynoTabKey()) OpenScreen(_manHien);
        return true;
    }

    // Hỏi trước khi ngắt phiên đang chạy
    internal async Task ConfirmRegenerationAsync()
    {
        // Only a live run not already cut by hand can be cancelled; declining the dialog changes
        // nothing.
        if (!DriverSelector.IsLiveRun(Phien.Runner) || Phien.NgatTay) return;
        if (!await MessageDialog.ConfirmAsync(this, Labels.ProductName, UiLabels.HoiNgat, null)) return;
        Phien.CancelByUser();
        UpdateStatus();
    }

    internal void ToggleTheme()
    {
        // Based on the theme actually shown, so a Default request also switches to the opposite of
        // what is on screen.
        Application.Current!.RequestedThemeVariant = ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    internal void SetTheme(bool toi)
    {
        Application.Current!.RequestedThemeVariant = toi ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    // Nạp icon nút giao diện theo nền sáng/tối
    private void UpdateThemeIcon()
    {
        // Dark uses an outline stroke 2 wide with no fill; light uses a fill with no stroke. The
        // brush is looked up once here, so this runs again on each theme change.
        bool toi = ActualThemeVariant == ThemeVariant.Dark;
        ActionIcon.Data = (Geometry?)this.FindResource(toi ? UiText.ThemeIconDarkKey() : UiText.ThemeIconLightKey());
        var mau = RenderHelpers.FindBrushResource(this, UiText.PrimaryTextBrushKey());
        ActionIcon.Fill = toi ? null : mau;
        ActionIcon.Stroke = toi ? mau : null;
        ActionIcon.StrokeThickness = toi ? 2 : 0;
        UpdateStatus();
    }

    // Ghi nhật ký khởi động cùng bộ nhớ đang dùng rồi đóng cửa sổ
    private void WriteTraceAndClose()
    {
        try
        {
            var duong = Diagnostics.Launcher.Args.GetOption(UiText.TraceFileArg(), UiText.TraceFileDefault());
            var tienTrinh = System.Diagnostics.Process.GetCurrentProcess();
            lock (TraceLog.Dong)
            {
                // Holds the lock on TraceLog.Dong while joining it. Memory is written in MiB, for
                // example 209715200 bytes / 1048576 gives 200.
                File.AppendAllText(duong, string.Join(UiText.TraceSeparator(), TraceLog.Dong)
                    + UiText.WorkingSetLabel() + (tienTrinh.WorkingSet64 / 1048576).ToString()
                    + UiText.PrivateMemoryLabel() + (tienTrinh.PrivateMemorySize64 / 1048576).ToString()
                    + Environment.NewLine);
            }
        }
        catch { }
        // Posted at background priority, so the close also happens when writing the trace failed.
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }

    private void ActionButton_OnClick(object? s, RoutedEventArgs e)
    {
        ToggleTheme();
    }

    private async void NutNgat_OnClick(object? s, RoutedEventArgs e)
    {
        await ConfirmRegenerationAsync();
    }

    private void MainWindow_ActualThemeVariantChanged(object? s, EventArgs e)
    {
        UpdateThemeIcon();
    }

    // Thay đổi nội dung từ phiên (nối, ngắt, quét xong) → cập nhật giao diện
    private void PhienThayDoiNoiDung()
    {
        UpdateStatus();
        if (ManHien is ConnectionView md) md.Reload();
        bool hoanTat = false;
        var dich = UiText.DashboardTabKey();
        // While flash or regeneration is active, automatic tab changes are suppressed.
        hoanTat = _manHien == UiText.FlashTabKey() || _regen != null;
        // Bom vừa rút ra hoặc vừa gắn lại: bộ vi xử lý mang theo là của phiên cũ, không còn đáng tin
        if (!ReferenceEquals(Phien.Runner, _bomTruoc))
        {
            _bomTruoc = Phien.Runner;
            // A new runner clears the processor; a removed runner, where Runner is null, keeps it.
            if (Phien.Runner != null) _phienDungVi = null;
        }
        // A manual status drops any pending target from ReconnectFor.
        if (Phien.TrangThai.StartsWith(UiText.ManualStatusPrefix())) _dichSauKetNoi = null;
        // Bắt cạnh vừa nối (tự động lẫn nối tay): dùng đích đang chờ nếu có
        if (Phien.IsConnected && !_daNoiTruoc && _dichSauKetNoi != null)
        {
            dich = _dichSauKetNoi;
            _dichSauKetNoi = null;
        }
        // Moves the tab only at the moment of connecting, and not during a test run.
        if (!hoanTat && Phien.IsConnected && !_daNoiTruoc && Phien.Runner != null && !Phien.Runner.ChayThu)
        {
            SelectTab(dich);
            // The codes screen opened automatically goes back to the dashboard.
            if (dich == UiText.CodesTabKey()) _manTruocMaLoi = UiText.DashboardTabKey();
        }
        _daNoiTruoc = Phien.IsConnected;
        // Kết quả mới của phiên — một lần mỗi lần quét (tham chiếu mới = quét mới)
        if (Phien.Result != null && !ReferenceEquals(Phien.Result, _kqTruoc))
        {
            _kqTruoc = Phien.Result;
            // A run cut by hand returns to home instead of the result tab.
            if (!hoanTat) SelectTab(Phien.NgatTay ? UiText.HomeTabKey() : UiText.ResultTabKey());
        }
        KiemSoLoi(hoanTat);
    }

    private void MoiThu(object? s, EventArgs e)
    {
        // Benchmark mode skips the trace and the session loading below.
        if (Diagnostics.Launcher.Args.HasOption(UiText.BenchmarkArg()))
        {
            BenchmarkRunner.Run(this, Diagnostics.Launcher.Args.GetOption(UiText.BenchmarkArg(), UiText.BenchmarkDefault()));
            return;
        }
        TraceLog.Write(UiText.TraceOpened());
        RequestAnimationFrame(OnFirstFrame);
        // Without a path in the option, the data directory found by searching upward is used.
        if (Diagnostics.Launcher.Args.HasOption(UiText.SessionFileArg()))
            LoadSessionFile(Diagnostics.Launcher.Args.GetOption(UiText.SessionFileArg(), FindDataDirectory()), ReadIntervalSeconds());
    }

    private void OnFirstFrame(TimeSpan t)
    {
        TraceLog.Write(UiText.TraceFirstFrame());
        // With a trace-file option, the window writes its startup trace after the first frame and
        // then closes.
        if (Diagnostics.Launcher.Args.HasOption(UiText.TraceFileArg())) WriteTraceAndClose();
    }

    // Hỏi / chặn trước khi tắt cửa sổ chính
    private void CuaSoDong(object? s, WindowClosingEventArgs e)
    {
        // Checks run in order: the regeneration host may refuse, active regeneration blocks
        // closing, the flash view must commit, then a running runner defers the close.
        if (_regen != null && !_regen.TryClose()) { e.Cancel = true; return; }
        if (SessionGate2.RegenerationCritical || SessionGate2.RegenerationSession)
        {
            e.Cancel = true;
            ShowMessage(UiText.RegenBusyMessage());
            return;
        }
        var flash = FlashTab;
        if (flash != null && !flash.TryCommit()) { e.Cancel = true; return; }
        if (TryDeferClose(e)) return;
        // Reached only when the close actually goes ahead.
        Phien.Reset();
    }
}
