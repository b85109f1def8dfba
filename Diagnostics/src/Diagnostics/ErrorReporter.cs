/*
 * Installs process-wide error handlers and routes every caught error through HandleError.
 * HandleError counts the error, saves a report with CrashReporter, writes a throttled log entry
 * and, when asked to, posts a report dialog on the UI thread. The _dangHien flag keeps a second
 * dialog from being queued while one is pending or open. WriteLog writes identical details in full
 * once, then adds a count summary at most every GIAY_GOP seconds. Once TOI_DA_KHOA distinct
 * details are tracked, all other details share one counter, and the log file is rotated at
 * TRAN_FILE bytes.
 */
using Avalonia.Threading;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using FlashTool;
using App.Session;

namespace Diagnostics
{
    internal static class ErrorReporter
    {
        /// <summary>
        /// True from the moment a dialog is queued until it closes; both the worker-error path and
        /// HandleError return early while it is set.
        /// </summary>
        private static bool _dangHien;
        /// <summary>
        /// _cuoi holds the detail text of the last dialog and _cuoiLuc holds its UTC time; together
        /// they suppress repeats for 30 seconds.
        /// </summary>
        private static string _cuoi;
        private static DateTime _cuoiLuc;
        /// <summary>
        /// Incremented on every HandleError call, before anything that could fail.
        /// </summary>
        internal static int SoLan;

        internal static void HookGlobalExceptions()
        {
            // Worker errors skip HandleError and go straight to a dialog; the heading prefers
            // taiTao over dangGhi. If a dialog is already open, the error is not shown.
            CrashReporter.AddWorkerErrorCaptured((chu, chiTiet, dangGhi, taiTao, ma) =>
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    if (_dangHien) return;
                    _dangHien = true;
                    var dau = taiTao ? Resources.UiText.BqC() : dangGhi ? Resources.UiText.BGm() : Resources.UiText.Bqb();
                    try { await MessageDialog.ShowReportAsync(Window(), Labels.ProductName, dau + Resources.UiText.Bnj() + chiTiet, ma); }
                    catch { }
                    finally { _dangHien = false; }
                });
            });
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Marking the exception handled keeps the dispatcher from rethrowing it, so the
                // app keeps running and shows the dialog instead.
                e.Handled = true;
                HandleError(Resources.UiText.BnI(), e.Exception, true);
            };
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                // Marks the exception observed so the runtime treats it as handled.
                e.SetObserved();
                HandleError(Resources.UiText.Bni(), e.Exception, true);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                // ex is null when the thrown object is not an Exception; HandleError and
                // DescribeError both accept null. Passing false skips the posted dialog.
                HandleError(Resources.UiText.BnJ(), ex, false);
                try
                {
                    // Only on Windows, a native message box is shown synchronously; 0x00040010
                    // combines MB_TOPMOST with MB_ICONERROR.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        MessageBox(IntPtr.Zero, DescribeError(ex) + Resources.UiText.Bnj() + Localization.Translate(Resources.UiText.BnK(), Resources.UiText.Bnk()), Labels.ProductName, 0x00040010);
                }
                catch { }
            };
        }

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        private static readonly object _khoaFile = new object();
        /// <summary>
        /// Keyed by the full detail text, and entries are never removed; new keys stop being added
        /// once there are TOI_DA_KHOA of them.
        /// </summary>
        private static readonly Dictionary<string, ErrorThrottleState> _dem = new Dictionary<string, ErrorThrottleState>();
        /// <summary>
        /// Shared bucket for details past the key limit; TomTatLuc starts at MinValue so the first
        /// overflow is logged at once.
        /// </summary>
        private static readonly ErrorThrottleState _khac = new ErrorThrottleState { TomTatLuc = DateTime.MinValue };

        private sealed class ErrorThrottleState
        {
            /// <summary>
            /// Lap counts occurrences since the last written line; TomTatLuc is the UTC time of
            /// that line.
            /// </summary>
            public int Lap;
            public DateTime TomTatLuc;
        }

        /// <summary>
        /// Counts only lines that pass throttling and are written.
        /// </summary>
        internal static int SoDongGhi;

        internal const string FILE = "loi-giao-dien.txt";
        internal const int GIAY_GOP = 10, TOI_DA_KHOA = 16;
        /// <summary>
        /// 2,097,152 bytes is 2 MiB.
        /// </summary>
        internal const long TRAN_FILE = 2_097_152;

        internal static void InvokeSafely(Action action, string nguon)
        {
            try { action(); }
            catch (Exception ex) { HandleError(nguon, ex, true); }
        }

        private static void HandleError(string nguon, Exception loi, bool hienHop)
        {
            try
            {
                SoLan++;
                // The returned id is shown in the dialog. Saving happens before logging, so a
                // report exists even if the steps after it fail.
                var id = CrashReporter.SaveErrorReport(nguon, loi, Resources.UiText.Empty2(), !hienHop);

                var ct = loi != null ? loi.ToString() : Resources.UiText.BeC();
                WriteLog(nguon, ct);
                if (!hienHop) return;

                // The comparison uses the full ToString text, stack trace included. Example: shown
                // at t=0, the same text is skipped at t=20 and shown again at t=31.
                if (_dangHien) return;
                // Cung loi lap lien tuc => khoi hien trung nhau.
                if (ct == _cuoi && (DateTime.UtcNow - _cuoiLuc).TotalSeconds < 30) return;
                _cuoi = ct;
                _cuoiLuc = DateTime.UtcNow;

                var chu = DescribeError(loi);
                // Set before posting, so an error that arrives before the UI callback runs is not
                // queued as well.
                _dangHien = true;
                Dispatcher.UIThread.Post(async () =>
                {
                    try { await MessageDialog.ShowReportAsync(Window(), Labels.ProductName, chu, id); }
                    catch { }
                    finally { _dangHien = false; }
                });
            }
            catch { _dangHien = false; /* buoc cuoi: loi trong luc xu ly loi, nuot */ }
        }

        /// <summary>
        /// While a session flag is set, only the message follows a fixed prefix, and
        /// RegenerationCritical is checked first. Otherwise the full ToString is used.
        /// </summary>
        private static string DescribeError(Exception loi)
        {
            var m = loi != null ? loi.Message : Resources.UiText.Empty2();
            if (SessionGate2.RegenerationCritical) return Resources.UiText.Bec() + m;
            if (SessionGate2.FlashDangGhi) return Localization.Translate(Resources.UiText.BeD(), Resources.UiText.Bed()) + m;
            return loi == null ? Resources.UiText.BeC() : loi.ToString();
        }

        private static Avalonia.Controls.Window Window()
        {
            try
            {
                var t = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                // Returns the main window only when it is visible, and null otherwise or on any
                // exception.
                return t?.MainWindow is { IsVisible: true } w ? w : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the file line and the adapter log line under the lock. Example: a detail first
        /// seen at t=0 is written in full; repeats at t=3 and t=5 only raise Lap; at t=12 a summary
        /// with Lap=3 is written, then Lap resets and TomTatLuc becomes 12.
        /// </summary>
        private static void WriteLog(string nguon, string chiTiet)
        {
            string dongFile, dongLog;
            lock (_khoaFile)
            {
                var lucUtc = DateTime.UtcNow;
                var gio = DateTime.Now.ToString(Resources.UiText.BeE());
                var ngu = (SessionGate2.FlashDangGhi ? Resources.UiText.Bee() : Resources.UiText.Empty2())
                          + (SessionGate2.RegenerationCritical ? Resources.UiText.BeF() : Resources.UiText.Empty2());
                if (_dem.TryGetValue(chiTiet, out var nhom))
                {
                    nhom.Lap++;
                    if ((lucUtc - nhom.TomTatLuc).TotalSeconds < GIAY_GOP) return;
                    var be = FirstLine(chiTiet);
                    dongLog = Resources.UiText.Bef() + nguon + Resources.UiText.BeG() + nhom.Lap + Resources.UiText.Beg() + GIAY_GOP + Resources.UiText.nS() + ngu + Resources.UiText.bY() + be;
                    dongFile = gio + Resources.UiText.zT() + nguon + Resources.UiText.BeH() + nhom.Lap + ngu + Resources.UiText.bY() + be + Environment.NewLine;
                    nhom.Lap = 0; nhom.TomTatLuc = lucUtc;
                }
                else if (_dem.Count >= TOI_DA_KHOA)
                {
                    _khac.Lap++;
                    if ((lucUtc - _khac.TomTatLuc).TotalSeconds < GIAY_GOP) return;
                    var be = FirstLine(chiTiet);
                    dongLog = Resources.UiText.Bef() + nguon + Resources.UiText.Beh() + _khac.Lap + Resources.UiText.BeI() + TOI_DA_KHOA + Resources.UiText.Bei() + ngu + Resources.UiText.BeJ() + be;
                    dongFile = gio + Resources.UiText.zT() + nguon + Resources.UiText.Bej() + _khac.Lap + Resources.UiText.BeK() + ngu + Resources.UiText.BeJ() + be + Environment.NewLine;
                    _khac.Lap = 0; _khac.TomTatLuc = lucUtc;
                }
                else
                {
                    // New key: full detail plus version go to the file, and the adapter line is
                    // cut to 400 characters.
                    _dem[chiTiet] = new ErrorThrottleState { TomTatLuc = lucUtc };
                    dongFile = gio + Resources.UiText.zT() + nguon + Resources.UiText.Hp() + PhienBanApp.VersionText + ngu + Environment.NewLine
                        + chiTiet + Environment.NewLine + Environment.NewLine;
                    dongLog = Resources.UiText.Bef() + nguon + ngu + Resources.UiText.bY()
                        + (chiTiet.Length > 400 ? chiTiet.Substring(0, 400) : chiTiet);
                }
                SoDongGhi++;
                try
                {
                    var file = DuongFile;
                    var fi = new FileInfo(file);
                    // Vuot tran: doi ten file cu; dong hien tai duoc ghi vao file moi.
                    if (fi.Exists && fi.Length >= TRAN_FILE) { if (File.Exists(file + Resources.UiText.Bek())) File.Delete(file + Resources.UiText.Bek()); File.Move(file, file + Resources.UiText.Bek()); }
                    // Rotation keeps one backup; the file can grow past TRAN_FILE by the line that
                    // triggers rotation.
                    File.AppendAllText(file, dongFile);
                }
                catch { /* ghi log that bai cung khong lam sap app */ }
            }
            // Called outside the lock, and its failures are swallowed.
            try { AdapterTools.Log(dongLog); } catch { }
        }

        internal static string DuongFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, Resources.UiText.BeL()); }
        }

        private static string FirstLine(string chu)
        {
            // Keeps text up to the first CR or LF, capped at 200 characters; "Boom\r\n at X" gives
            // "Boom".
            var xuong = chu.IndexOfAny(new[] { '\r', '\n' });
            var ke = xuong < 0 ? chu : chu.Substring(0, xuong);
            return ke.Length <= 200 ? ke : ke.Substring(0, 200);
        }
    }
}
