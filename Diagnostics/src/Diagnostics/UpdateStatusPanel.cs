/*
 * Builds a small update panel with a status line, a check button and an install button, all
 * redrawn from InstallGate's static state. A one-second DispatcherTimer runs only while the panel
 * is in the visual tree and calls UpdateView on each tick. The first UpdateView that finds the
 * bridge running and the gate not disabled starts one automatic check. Installing from here only
 * sets InstallGate.MoLaiSauKhiThoat and closes the main window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Mirovia.Preview;
using FlashTool;
using App.Session;
using Rendering;

namespace Diagnostics;

/// <summary>
/// Builds the header bar used by detail screens: a button docked left and a bold title that fills
/// the rest and trims with an ellipsis. Both controls come back through out parameters so the
/// caller can set their content and handlers.
/// </summary>
internal static class HeaderBorderFactory
{
    internal static Border CreateHeader(out Button dong, out TextBlock tieuDe)
    {
        dong = new Button { Padding = new Thickness(12, 4), VerticalAlignment = VerticalAlignment.Center };
        tieuDe = new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        var nen = new DockPanel(); DockPanel.SetDock(dong, Dock.Left);
        nen.Children.Add(dong); nen.Children.Add(tieuDe);
        var b = new Border { Padding = new Thickness(12, 7), BorderThickness = new Thickness(0, 0, 0, 1), Child = nen };
        // Background and border are bound to resource observables, so they follow theme changes
        // instead of being read once.
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable("Sunken"));
        b.Bind(Border.BorderBrushProperty, b.GetResourceObservable("Rule"));
        return b;
    }
}

internal sealed class UpdateStatusPanel : StackPanel
{
    private readonly MainWindow _w; private readonly TextBlock _status; private readonly Button _check, _install;
    /// <summary>
    /// _checked makes the automatic check in UpdateView run at most once per panel instance.
    /// </summary>
    private readonly DispatcherTimer _timer; private bool _checked;
    public UpdateStatusPanel(MainWindow w)
    {
        _w = w; Spacing = 8; _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _check = new Button { Content = VoChuoi.Tong.KiemTra }; _check.Classes.Add("link");
        _install = new Button { Content = VoChuoi.Tong.Cai }; _install.Classes.Add("link");
        Children.Add(LayoutFactory.CreateLabel(VoChuoi.Tong.TieuDeCapNhat, "Muted")); Children.Add(_status);
        Children.Add(_check); Children.Add(_install);
        // The manual check repeats the gating: the bridge must be running and the session not
        // closing. UpdateView runs at once so the new state shows before the next tick.
        _check.Click += (_, _) => { if (CanBridge.DuocChay && !_w.Phien.DangDong) InstallGate.Kiem(SessionConfig.Token); UpdateView(); };
        _install.Click += Cai; _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) }; _timer.Tick += (_, _) => UpdateView();
        // The timer starts on attach and stops on detach, so a detached panel does not poll.
        AttachedToVisualTree += (_, _) => { _timer.Start(); UpdateView(); };
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    private void UpdateView()
    {
        if (!_checked && CanBridge.DuocChay && !InstallGate.Tat) { _checked = true; InstallGate.Kiem(SessionConfig.Token); }
        // The check button is disabled while a download is in progress.
        _check.IsEnabled = CanBridge.DuocChay && !_w.Phien.DangDong && InstallGate.TrangThai != InstallGate.Ket.DangTai;
        _install.IsVisible = InstallGate.TrangThai == InstallGate.Ket.SanSang;
        // This must run before the status text is built, because the ready message appends
        // VoChuoi.Tong.CanDong when install is disabled.
        _install.IsEnabled = _install.IsVisible && InstallGate.CoTheCai() && !_w.Phien.DangDong;
        _status.Text = InstallGate.TrangThai switch
        {
            InstallGate.Ket.DangKiem => VoChuoi.Tong.DangKiem,
            InstallGate.Ket.DangTai => VoChuoi.Tong.DangTai + InstallGate.TienDo + "%",
            InstallGate.Ket.SanSang => (VoChuoi.Tong.CoBanMoi + InstallGate.PhienBanMoi + VoChuoi.Tong.SanSang)
                + (!_install.IsEnabled ? VoChuoi.Tong.CanDong : ""),
            InstallGate.Ket.ChiBao => VoChuoi.Tong.CoBanMoi + InstallGate.PhienBanMoi + VoChuoi.Tong.ChiBao,
            InstallGate.Ket.Loi => VoChuoi.Tong.LoiKiem + InstallGate.Loi,
            InstallGate.Ket.KhongCo => VoChuoi.Tong.KhongCo,
            _ => VoChuoi.Tong.ChuaKiem
        };
    }

    private void Cai(object? s, RoutedEventArgs e)
    {
        // Conditions are checked again because state may have changed since the last tick, up to a
        // second ago. If any fails, the view is refreshed instead.
        if (!InstallGate.CoTheCai() || _w.Phien.DangDong || InstallGate.TrangThai != InstallGate.Ket.SanSang) { UpdateView(); return; }
        InstallGate.MoLaiSauKhiThoat = true;
        _w.Close();
    }
}
