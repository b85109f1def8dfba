/*
 * Embeds a WinForms FlashPanel in this Avalonia view through a native host and wires the panel's
 * callbacks back to the main window and SessionGate2. InitializeAsync opens the session after
 * checking, in order: the window is not closing, the bridge is running, there is no flash message,
 * a running runner has been confirmed and stopped, and the read gate has opened. TryClose and
 * TryCommit end the session, and both first require any external host to leave. Classic mode
 * lazily creates a hidden host control that launches an executable beside the application. The
 * combined busy state of the panel and host drives SessionGate2.SetWriteOpen. Theme brushes are
 * converted to System.Drawing colours and reapplied whenever the theme changes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using MelviRo.Maxxforce.Navkal;
using MelviRo.FlashUi;
using Mirovia.Preview;
using FlashTool;
using App.Session;
using Rendering;
using Diagnostics;

namespace Views;

internal sealed class MaxxforceHostView : UserControl, IDashboardHost
{
    /// <summary>
    /// _goc is the WinForms container that holds the panel and, once created, the hidden host
    /// control.
    /// </summary>
    private readonly MainWindow _w; private readonly BufferedPanel _goc;
    private readonly FlashPanel _panel;
    internal FlashPanel Panel => _panel;
    internal System.Windows.Forms.Control HostPanel => _goc;
    /// <summary>
    /// Static hooks: HopResetMoi receives the reset dialog once it is shown, and OnAlert replaces
    /// the message box when set.
    /// </summary>
    internal static Action<System.Windows.Forms.Form>? HopResetMoi;
    internal static Action<string>? OnAlert;
    internal bool DangMo => _mo; private readonly WinFormsNativeHost _host;
    /// <summary>
    /// _mo is true from a successful InitializeAsync until TryClose or TryCommit ends the session.
    /// </summary>
    private MiroviaMaxxforceHost? _maxx; private bool _mo;
    internal MaxxforceHostView(MainWindow w)
    {
        _w = w; _goc = new BufferedPanel { AutoScroll = false };
        _panel = new FlashPanel { Dock = System.Windows.Forms.DockStyle.Fill };
        // The panel calls back through these delegates for permanent reset, mode switches,
        // permission and busy changes.
        _panel.HostPermanentReset = TiemVinhVien;
        _panel.HostClassicMaxxforce = TienTackLCD;
        _panel.HostStandardMaxxforce = FlashXe;
        _panel.HostPermission = TienQuote;
        _panel.HostBusyChanged = DiNghing;
        _panel.ShowLicenceBar = false;
        MauMay(); _panel.EnterEmbeddedMode();
        _panel.ScaleProvider = TyLeRender;
        AttachedToVisualTree += MoFC;
        _w.ScalingChanged += Lao;
        _panel.AddStatusChanged(DangDan);
        // The panel is added to _goc before _goc is wrapped in the native host that becomes this
        // view's content.
        _goc.Controls.Add(_panel); _host = new WinFormsNativeHost(_goc); Content = _host;
        ActualThemeVariantChanged += IwMauMay;
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the panel is writing or an existing
    /// host reports Busy.
    /// </summary>
    private bool DangPil() => _panel != null && _panel.DangBan || _maxx != null && _maxx.Busy;

    void IDashboardHost.Refresh(SpeedTestSession s) => OnRefresh(s);
    public void OnRefresh(SpeedTestSession model) { }

    internal async Task<bool> InitializeAsync()
    {
        // Returns true at once if the session is already open, so repeated calls do not reopen it.
        if (_w.Phien.DangDong) return false;
        if (_mo) return true;
        if (!CanBridge.DuocChay) { PheVopMay(VoChuoi.PhienCh.KhongPhanHoi); return false; }
        string? _lb = StatusBuilder.GetFlashMessage();
        if (_lb != null) { PheVopMay(_lb); return false; }
        var blk = _w.Phien.Runner;
        // With an active runner, the user must confirm, and then the runner gets up to 8000 ms to
        // stop.
        if (blk != null && blk.DangChay)
        {
            if (!await MessageDialog.ConfirmAsync(_w, Labels.ProductName,
                Localization.Translate(VoChuoi.PhienCh.ThongBaoTac, VoChuoi.PhienCh.ThongBaoTacEn), null)) return false;
            if (!blk.WaitForStop(8000)) { PheVopMay(Localization.Translate(VoChuoi.PhienCh.KhongDiDuocBom, VoChuoi.PhienCh.KhongDiDuocBomEn)); return false; }
        }
        // On failure, the reason returned by TryOpenRead is appended to the alert text.
        if (!SessionGate2.TryOpenRead(out string? l)) { PheVopMay(Localization.Translate(VoChuoi.PhienCh.KhongMoPhienFlash, VoChuoi.PhienCh.KhongMoPhienFlashEn) + l); return false; }
        _mo = true;
        if (CanBridge.DuocChay) AppBootstrap.ApplyServerSettings(); _panel.ResetClosing();
        // If the panel is already in classic mode with a host, the host's session is activated
        // again.
        if (_panel.CheDoClassic && _maxx != null) _maxx.ActivateSession();
        _w.UpdateStatus(); return true;
    }
    internal bool TryClose()
    {
        // With nothing open this returns true. Otherwise the host must leave and the panel must
        // release its session before the gate session ends.
        if (!_mo) return true;
        if (!LoiNanMatchXong()) return false;
        if (!_panel.ReplaceSession()) return false;
        SessionGate2.EndSession(); _mo = false; return true;
    }

    /// <summary>
    /// Unlike TryClose, this also runs when nothing is open. It needs ConfirmClose, refuses while
    /// the flash is writing, and ends the session only if it is open.
    /// </summary>
    internal bool TryCommit()
    {
        if (!LoiNanMatchXong()) return false;
        if (!_panel.ConfirmClose()) return false;
        if (SessionGate2.FlashDangGhi) { PheVopMay(Localization.Translate(VoChuoi.PhienCh.DangDi, VoChuoi.PhienCh.DangDiEn)); return false; }
        if (_mo) { SessionGate2.EndSession(); _mo = false; }
        return true;
    }
    private void TaoHostFormMo()
    {
        MiroviaMaxxforceHost.HostPalette = BangMau();
        var h = new MiroviaMaxxforceHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelviRo.Flash.exe"),
            SessionConfig.DuongFile, FbH55);
        h.BusyChanged += BcH55;
        // The host stays invisible at 10x10 and is added to _goc so it lives in the WinForms tree.
        h.Visible = false; h.Size = new System.Drawing.Size(10, 10); h.Name = "MiroviaMaxxforceHost";
        _goc.Controls.Add(h); _maxx = h;
    }
    private void TienTackLCD()
    {
        // Switches to classic mode only when not already classic and after the panel releases its
        // session.
        if (_panel.CheDoClassic || !_panel.ReplaceSession()) return;
        try
        {
            if (_maxx == null) TaoHostFormMo();
            _panel.SetClassicMode(PartsMapper.BuildPartsFromHost(_maxx!));
            _maxx!.ActivateSession();
        }
        catch (Exception e) { if (_panel.CheDoClassic) _panel.DisableClassicMode(); _panel.ResetClosing(); PheVopMay(VoChuoi.PhienCh.MayCoTthLoi + e.Message); }
        _w.UpdateStatus();
    }
    private void FlashXe()
    {
        if (!_panel.CheDoClassic || !LoiNanMatchXong()) return;
        _panel.DisableClassicMode(); _panel.ResetClosing(); _w.UpdateStatus();
    }
    /// <summary>
    /// true selects classic mode and false selects standard. Returns null on success, or "TypeName:
    /// message" if a call throws.
    /// </summary>
    internal string? RunHostAction(bool cd) { try { if (cd) TienTackLCD(); else FlashXe(); return null; } catch (Exception e) { return e.GetType().Name + ": " + e.Message; } }
    private bool LoiNanMatchXong()
    {
        // With no host, or when the host leaves, this returns true; otherwise it alerts and
        // returns false.
        if (_maxx == null || _maxx.TryLeave()) return true;
        PheVopMay("Máy Maxxforce chưa rời phiên.");
        return false;
    }
    private void TiemVinhVien(string ten, int duoi, byte lop)
    {
        // Permanent reset is allowed only on one specific screen with this session open, the flash
        // open and the bridge running. Otherwise this throws.
        if (_w.TenManHien != VoChuoi.Cmm.MayP023 || !_mo || !SessionGate2.FlashDangMo || !CanBridge.DuocChay) throw new InvalidOperationException("Không dùng được phục hồi vĩnh viễn lúc này.");
        var bytes = DeviceLocator.GetDeviceOrThrow(ten, duoi);
        ColorThemeHelper.GetThemeColors(this);
        using var dialog = new PermanentResetDialog(bytes, duoi, lop);
        if (HopResetMoi != null) dialog.Shown += (_, _) => HopResetMoi!(dialog);
        // The dialog is shown modally over the native window that contains this control.
        dialog.ShowDialog(WindowHandle.FromControl(this));
    }
    /// <summary>
    /// A file counts as pending when the panel's status text is non-empty. The status tone comes
    /// back through duoi.
    /// </summary>
    internal bool TryGetPendingFile(out string? ten, out int duoi) { ten = _panel.GetStatusText(); duoi = _panel.GetStatusTone(); return !string.IsNullOrEmpty(ten); }
    private System.Drawing.Color ThemeColor(string tk)
    {
        var b = RenderHelpers.FindBrushResource(_w, tk) as ISolidColorBrush;
        // A missing or non-solid brush falls back to magenta. An opaque brush with R=16, G=32,
        // B=48 becomes Color.FromArgb(255, 16, 32, 48).
        var c = b != null ? b.Color : Colors.Magenta;
        return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
    }
    /// <summary>
    /// Uses Ok on a light theme and OkFg otherwise.
    /// </summary>
    private System.Drawing.Color ChuMo => ThemeColor(RenderHelpers.IsLightTheme(_w) ? "Ok" : "OkFg");
    private void MauMay()
    {
        _panel.ApplyTheme(ThemeColor("Panel"), ThemeColor("PanelSunken"), ThemeColor("Accent"), ThemeColor("AccentFg"), ChuMo, ThemeColor("OkFg"), ThemeColor("WarnFg"), ThemeColor("ErrFg"), ThemeColor("InfoFg"));
        _panel.ApplyBandColors(ThemeColor("Canvas"), ThemeColor("TextMuted"));
        _goc.BackColor = ThemeColor("Panel");
        // The static host palette is refreshed along with the panel so a host created later uses
        // the same colours.
        MiroviaMaxxforceHost.HostPalette = BangMau();
    }
    /// <summary>
    /// Ten colours in this fixed order.
    /// </summary>
    private System.Drawing.Color[] BangMau() => new[] { ThemeColor("Panel"), ThemeColor("PanelSunken"), ThemeColor("Canvas"), ThemeColor("Rule"), ThemeColor("TextMuted"), ThemeColor("AccentFg"), ChuMo, ThemeColor("OkFg"), ThemeColor("InfoFg"), ThemeColor("WarnFg") };
    private void PheVopMay(string l)
    {
        if (OnAlert != null) OnAlert(l);
        else System.Windows.Forms.MessageBox.Show(_goc, l, Labels.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
    }
    /// <summary>
    /// Permission for the standard import requires an open session, standard mode, an open flash
    /// and the run option enabled. FbH55 is the classic-mode counterpart.
    /// </summary>
    private bool TienQuote() => _mo && !_panel.CheDoClassic && SessionGate2.FlashDangMo && AppBootstrap.IsRunEnabled("standardM60ImportToEcu");
    /// <summary>
    /// Passes the combined busy state of the panel and host, not just the panel's own flag.
    /// </summary>
    private void DiNghing(bool dang) => SessionGate2.SetWriteOpen(DangPil());
    /// <summary>
    /// A scaling of zero or less is treated as 1.
    /// </summary>
    private float TyLeRender() => (float)(_w.RenderScaling > 0 ? _w.RenderScaling : 1);
    /// <summary>
    /// RefreshLayout is posted to the UI thread so it runs after the attach event has finished.
    /// </summary>
    private void MoFC(object? s, Avalonia.VisualTreeAttachmentEventArgs e) => Dispatcher.UIThread.Post(
        () => _panel.RefreshLayout());
    private void Lao(object? s, EventArgs e) => _panel.RefreshLayout();

    private void DangDan() => _w.UpdateStatus();
    private void IwMauMay(object? s, EventArgs e) => MauMay();
    private bool FbH55() => _mo && _panel.CheDoClassic && SessionGate2.FlashDangMo && AppBootstrap.IsRunEnabled("standardH55EcmRecovery");
    private void BcH55(bool dang) => SessionGate2.SetWriteOpen(DangPil());
}
