using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// Turns a control's painting off while many children move, and back on (WM_SETREDRAW). Where the
/// window system lacks the message, both calls do nothing and layout runs as usual.
/// </summary>
public static class ControlRedraw
{
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public static void SuspendRedraw(Control control)
    {
        Send(control, false);
    }

    /// <summary>
    /// Lets the control paint again and repaints it; <paramref name="children"/> repaints the
    /// children too.
    /// </summary>
    public static void SetRedraw(Control control, bool children)
    {
        Send(control, true);
        if (!control.IsDisposed) control.Invalidate(children);
    }

    private static void Send(Control control, bool on)
    {
        if (control.IsDisposed || !control.IsHandleCreated) return;
        // 0x000B = WM_SETREDRAW
        try { SendMessage(control.Handle, 0x000B, on ? (IntPtr)1 : IntPtr.Zero, IntPtr.Zero); }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }
}
