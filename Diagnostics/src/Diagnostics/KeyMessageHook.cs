/*
 * Installs a WH_GETMESSAGE hook on the current thread so that keyboard messages taken from the
 * queue by Avalonia's message loop still go through WinForms key preprocessing. When the WinForms
 * control that owns the target window reports a message as processed, the hook rewrites it in
 * place as WM_NULL so its normal dispatch does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Diagnostics;

/// <summary>
/// Hook WH_GETMESSAGE: xử lý phím cho control WinForms nhúng khi Avalonia chạy vòng lặp thông điệp.
/// </summary>
internal static class KeyMessageHook
{
    private delegate nint NativeHookProc(int p0, nint p1, nint p2);

    private const int WH_GETMESSAGE = 3;
    private const int PM_REMOVE = 1;
    private const uint WM_KEYFIRST = 0x0100;
    private const uint WM_KEYLAST = 0x0109;
    private const uint WM_NULL = 0;

    [DllImport("user32.dll")]
    private static extern nint SetWindowsHookEx(int idHook, NativeHookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Holds the delegate passed to SetWindowsHookEx, so the garbage collector cannot reclaim it
    /// while the native hook still calls it.
    /// </summary>
    private static NativeHookProc? _proc;
    private static nint _moc;
    internal static int HandledCount;

    internal static void Install()
    {
        // A nonzero _moc means the hook is already set, so repeated calls from each host install
        // at most one hook.
        if (_moc != 0)
        {
            return;
        }
        _proc = HookProc;
        _moc = SetWindowsHookEx(3, _proc, 0, GetCurrentThreadId());
    }

    private static nint HookProc(int code, nint wParam, nint lParam)
    {
        // A wParam of 1 is PM_REMOVE, so only messages actually being taken off the queue are
        // preprocessed, not ones that are merely peeked.
        if (code >= 0 && wParam == 1)
        {
            var msg = Marshal.PtrToStructure<NativeMessage>(lParam);
            if (msg.message is >= 0x0100 and <= 0x0109)
            {
                try
                {
                    var control = Control.FromChildHandle(msg.hwnd);
                    if (control != null)
                    {
                        var message = Message.Create(msg.hwnd, (int)msg.message, msg.wParam, msg.lParam);
                        if (control.PreProcessControlMessage(ref message) == PreProcessControlState.MessageProcessed)
                        {
                            HandledCount++;
                            // Writing 0 (WM_NULL) back into the caller's MSG makes the later
                            // dispatch of this message a no-op.
                            msg.message = 0;
                            Marshal.StructureToPtr(msg, lParam, false);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        return CallNextHookEx(_moc, code, wParam, lParam);
    }

    private struct NativeMessage
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }
}
