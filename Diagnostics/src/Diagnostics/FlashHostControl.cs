/*
 * Hosts a WinForms form inside Avalonia. The form becomes a borderless, docked child of a panel,
 * and that panel is wrapped in a WinFormsNativeHost set as this control's content. The control
 * tracks whether the form has closed. Whether the close comes from TryClose or from inside the
 * form, it runs OnDialogClosed once, which detaches and disposes the form and then raises Dong for
 * the registered handlers. Theme changes recolor the panel tree until the form has closed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rendering;

namespace Diagnostics
{
    /// <summary>Form WinForms cũ nhúng vào UI Avalonia.</summary>
    internal sealed class FlashHostControl : Avalonia.Controls.UserControl
    {
        private const int GWL_STYLE = -16;
        private const int WS_HSCROLL = 0x00100000;
        private const int SB_HORZ = 0;

        private readonly RegenerationForm _dlg;
        private readonly Panel _goc;
        private bool _daDong;

        /// <summary>
        /// Starts with an empty handler, so the Invoke in OnDialogClosed always has a target even
        /// when no handler was added.
        /// </summary>
        private event Action Dong = () => { };

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(nint hWnd, int nBar, bool bShow);

        internal FlashHostControl(Avalonia.Controls.Control themeSource)
        {
            ColorThemeHelper.GetThemeColors(themeSource);
            _goc = new MelviRo.FlashUi.BufferedPanel { AutoScroll = false, BackColor = ThemeHelper.Background };
            _dlg = new RegenerationForm
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                Dock = DockStyle.Fill,
                MinimumSize = Size.Empty,
            };
            _dlg.FormClosed += OnDialogClosed;
            _goc.Controls.Add(_dlg);
            _dlg.Show();

            var host = FindScrollablePanel(_dlg);
            if (host != null)
            {
                // The native horizontal bar is hidden again after every layout and resize. It is
                // also hidden once through BeginInvoke, so the check runs again after construction
                // has finished.
                host.Layout += (s, e) => HideHorizontalScrollBar(host);
                host.SizeChanged += (s, e) => HideHorizontalScrollBar(host);
                host.BeginInvoke(new Action(() => HideHorizontalScrollBar(host)));
            }

            Content = new WinFormsNativeHost(_goc);
            ActualThemeVariantChanged += OnThemeVariantChanged;
        }

        internal Form HostedForm => _dlg;

        internal Control PanelControl => _goc;

        internal bool DaDong => _daDong;

        internal void AddClosedHandler(Action handler) => Dong += handler;

        internal void RemoveClosedHandler(Action handler) => Dong -= handler;

        /// <summary>Đóng hộp thoại nhúng; trả về true nếu hộp thoại đã đóng.</summary>
        internal bool TryClose()
        {
            if (_daDong)
            {
                return true;
            }
            // Close raises FormClosed during the call unless a FormClosing handler cancels, so
            // _daDong here reports whether the close actually went through.
            _dlg.Close();
            return _daDong;
        }

        private static ScrollablePanel? FindScrollablePanel(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as ScrollablePanel ?? FindScrollablePanel(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void HideHorizontalScrollBar(ScrollableControl? control)
        {
            // The bar is left alone while WinForms itself reports a horizontal scroll bar, so only
            // a native bar that WinForms does not account for is removed.
            if (control == null || control.IsDisposed || !control.IsHandleCreated || control.HorizontalScroll.Visible)
            {
                return;
            }
            if ((GetWindowLong(control.Handle, GWL_STYLE) & WS_HSCROLL) != 0)
            {
                ShowScrollBar(control.Handle, SB_HORZ, false);
            }
        }

        private void OnDialogClosed(object? sender, FormClosedEventArgs e)
        {
            // Guards against a second call, so the form is removed, disposed and Dong raised at
            // most once.
            if (_daDong)
            {
                return;
            }
            _daDong = true;
            _goc.Controls.Remove(_dlg);
            _dlg.Dispose();
            Dong.Invoke();
        }

        private void OnThemeVariantChanged(object? sender, EventArgs e)
        {
            var colors = ColorThemeHelper.GetThemeColors(this);
            if (colors != null && !_daDong)
            {
                ThemeHelper.RecolorControl(_goc, colors);
                _goc.Invalidate(true);
            }
        }
    }
}
