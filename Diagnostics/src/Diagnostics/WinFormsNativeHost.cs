/*
 * Lets Avalonia place a WinForms control as a native child window. On creation, the control's
 * handle is restyled as a child and reparented under Avalonia's window. On destruction, it is
 * hidden and moved to an offscreen parking form so that the same handle can be reused on the next
 * attach. Arrange passes Avalonia's size, converted to pixels, to the control. A shared timer
 * pumps the WinForms queue, and the keyboard hook is installed. A focus handler on the top-level
 * window returns Win32 focus to it when a WinForms window still holds focus.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace Diagnostics;

/// <summary>
/// Nhúng một Control WinForms gốc trong Avalonia.
/// </summary>
internal sealed class WinFormsNativeHost : NativeControlHost
{
    private readonly System.Windows.Forms.Control _c;
    private static System.Windows.Forms.Form? _baiDo;
    private bool _gocFocus;
    /// <summary>Mono's WinForms maps and paints only while its own queue is pumped; Avalonia's loop pumps it.</summary>
    private static Avalonia.Threading.DispatcherTimer? _bomWinForms;

    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    private static extern nint GetFocus();

    [DllImport("user32.dll", EntryPoint = "SetFocus")]
    private static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "SetParent")]
    private static extern nint SetParent(nint hWndChild, nint hWndNewParent);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    private const int GWL_STYLE = -16;
    private const int WS_CHILD = 0x40000000;
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;

    public WinFormsNativeHost(System.Windows.Forms.Control control)
    {
        _c = control;
        // One timer is shared by all hosts and created by the first. It calls DoEvents every 30 ms
        // at Background priority.
        _bomWinForms ??= new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(30), Avalonia.Threading.DispatcherPriority.Background, (s, e) => System.Windows.Forms.Application.DoEvents());
        base.AttachedToVisualTree += this.OnAttachedToVisualTree;
    }

    internal System.Windows.Forms.Control HostedControl => _c;

    private static nint GetParkingHandle()
    {
        if (_baiDo == null)
        {
            _baiDo = new System.Windows.Forms.Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            };
            // Placed far offscreen and kept out of the taskbar, so the parking form stays out of
            // sight.
            _baiDo.Bounds = new System.Drawing.Rectangle(-32000, -32000, 10, 10);
        }
        return _baiDo.Handle;
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        if (_c.Parent == null && !_c.IsHandleCreated)
        {
            GetParkingHandle();
        }

        var hwnd = _c.Handle;
        var style = GetWindowLong(hwnd, GWL_STYLE);
        // Adds the child and clipping styles. Masking with int.MaxValue clears bit 31, which is
        // WS_POPUP, because a window cannot be both a popup and a child.
        _ = SetWindowLong(hwnd, GWL_STYLE, (style | WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS) & int.MaxValue);
        _ = SetParent(hwnd, parent.Handle);
        _c.Visible = true;
        KeyMessageHook.Install();
        return new PlatformHandle(hwnd, global::Resources.UiText.HandleDescriptor());
    }

    /// <summary>The hosted control follows the host's size (the windowing system does not tell Mono's WinForms).</summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Converts the device-independent size to pixels, truncating any fraction. For example,
        // 401.5 x 300 at a scaling of 1.5 gives 602 x 450.
        _c.Size = new System.Drawing.Size((int)(finalSize.Width * scale), (int)(finalSize.Height * scale));
        return base.ArrangeOverride(finalSize);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        _c.Visible = false;
        // The handle stays alive under the parking form, so a later CreateNativeControlCore reuses
        // it instead of creating a new one.
        _ = SetParent(control.Handle, GetParkingHandle());
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs args)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null || _gocFocus)
        {
            return;
        }
        // Set before the handler is added, so each host subscribes on its first attach only and
        // not on every reattach.
        _gocFocus = true;
        top.AddHandler(InputElement.GotFocusEvent, (s, e) =>
        {
            var topHandle = top.TryGetPlatformHandle();
            var focused = GetFocus();
            // Acts only when focus sits on a WinForms-owned window other than the top-level window
            // itself, and then gives keyboard focus back to Avalonia's window.
            if (topHandle != null && focused != 0 && focused != topHandle.Handle && System.Windows.Forms.Control.FromChildHandle(focused) != null)
            {
                _ = SetFocus(topHandle.Handle);
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
