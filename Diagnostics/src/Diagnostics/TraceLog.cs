using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Diagnostics;

/// <summary>Nhật ký dấu thời gian tính từ lúc tiến trình khởi động.</summary>
internal static class TraceLog
{
    /// <summary>Số mili giây kể từ khi tiến trình bắt đầu.</summary>
    public static double ElapsedMilliseconds => (DateTime.Now - _batDau).TotalMilliseconds;

    public static void Write(string A0)
    {
        // Writes lock the list, so readers of Dong must take the same lock.
        lock (Dong)
            Dong.Add(A0 + Resources.UiText.aLv() + ElapsedMilliseconds.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Times count from process start, so the first entry includes time spent before Run.
    /// </summary>
    private static readonly DateTime _batDau = Process.GetCurrentProcess().StartTime;
    public static readonly List<string> Dong = new List<string>();
}
