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
    private static extern nint SetWindowsHookEx(int p0, NativeHookProc p1, nint p2, uint p3);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint p0, int p1, nint p2, nint p3);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// The static field keeps the delegate alive. A collected delegate would leave the native hook
    /// calling freed code.
    /// </summary>
    private static NativeHookProc? _proc;
    private static nint _moc;
    internal static int HandledCount;

    internal static void Install()
    {
        if (_moc != 0)
        {
            return;
        }
        _proc = HookProc;
        // Hooks only the calling UI thread's queue.
        _moc = SetWindowsHookEx(3, _proc, 0, GetCurrentThreadId());
    }

    private static nint HookProc(int c, nint d, nint e)
    {
        // 1 is PM_REMOVE. Peeked messages that stay queued are skipped, so one key is not handled
        // twice.
        if (c >= 0 && d == 1)
        {
            var f = Marshal.PtrToStructure<NativeMessage>(e);
            if (f.message is >= 0x0100 and <= 0x0109)
            {
                try
                {
                    var g = Control.FromChildHandle(f.hwnd);
                    if (g != null)
                    {
                        var h = Message.Create(f.hwnd, (int)f.message, f.wParam, f.lParam);
                        if (g.PreProcessControlMessage(ref h) == PreProcessControlState.MessageProcessed)
                        {
                            HandledCount++;
                            // Rewritten to WM_NULL so the message loop dispatches nothing for a
                            // key WinForms already consumed.
                            f.message = 0;
                            Marshal.StructureToPtr(f, e, false);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        return CallNextHookEx(_moc, c, d, e);
    }

    /// <summary>
    /// Mirrors the Win32 MSG layout. Field order and types must match.
    /// </summary>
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
