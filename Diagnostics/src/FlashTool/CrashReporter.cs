/*
 * Records error reports as JSON files under a per-user local application data folder, redacting
 * the session token and several text patterns first, then posts them to a server endpoint.
 * SaveErrorReport deduplicates, caps disk use, writes each report through a temporary file that is
 * then renamed, and stores a hash of the current token beside it. StartCrashMonitor creates a
 * sentinel file that stays locked while the process runs. A leftover sentinel that can be opened
 * becomes a recovery report, and a timer drives UploadPendingReports. StopCrashMonitor releases
 * the sentinel and deletes it unless a fatal report was captured; saving and startup share Gate,
 * while uploads use an interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Session;
using Rendering;
using UiText = Resources.UiText;

namespace FlashTool
{
    internal static class CrashReporter
    {
        /// <summary>
        /// Serializes report writing and monitor startup. StartCrashMonitor calls SaveErrorReport
        /// while holding it, which works because a C# lock is reentrant on the same thread.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Maps the dedup hash of condition, type and message to its last save time. The whole map
        /// is cleared once it reaches 64 entries rather than evicting single keys.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Recent = new();
        /// <summary>
        /// With redirects off, a 3xx reply is returned as a non-success status and ends the upload
        /// pass. The 8-second timeout bounds each blocking send.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        private static System.Threading.Timer? timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so timer ticks and direct calls never run an upload
        /// pass at the same time.
        /// </summary>
        private static int sending;
        /// <summary>
        /// Held open with FileShare.None for the life of the process, so another run can open a
        /// sentinel only after its owner has exited without deleting it.
        /// </summary>
        private static System.IO.FileStream? sentinel;
        private static string? sentinelPath;
        /// <summary>
        /// Set by fatal reports other than the recovery condition, and keeps the sentinel on disk
        /// at stop so the next start records a recovery.
        /// </summary>
        private static bool fatalCaptured;
        internal static string RecoveredReportId = UiText.Empty2();
        internal static bool RecoveryDetected;
        /// <summary>
        /// Arguments are the condition, the redacted message, the two SessionGate2 flags and the
        /// new report id.
        /// </summary>
        private static event Action<string, string, bool, bool, string>? WorkerErrorCaptured;
        internal static string Root = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiText.EF(), UiText.mA(), UiText.dr());
        internal static string LastStatus = UiText.ma();

        internal static void AddWorkerErrorCaptured(Action<string, string, bool, bool, string> handler)
        {
            WorkerErrorCaptured += handler;
        }
        internal static void RemoveWorkerErrorCaptured(Action<string, string, bool, bool, string> handler)
        {
            WorkerErrorCaptured -= handler;
        }
        internal static string RedactSensitiveText(string? value)
        {
            value ??= UiText.Empty2();
            // Truncation to 24000 characters happens before any regex work, which bounds the cost
            // of all the replacements below.
            if (value.Length > 24000) value = value[..24000];
            var secret = SessionConfig.Token;
            // The token is matched as an escaped literal, ignoring case. Each "$" in the
            // replacement is doubled so it is inserted literally rather than read as a group
            // reference.
            if (!string.IsNullOrEmpty(secret)) value = System.Text.RegularExpressions.Regex.Replace(value, System.Text.RegularExpressions.Regex.Escape(secret), UiText.lZ().Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The six pattern replacements run in a fixed order, so each later pattern sees the
            // output of the earlier ones.
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.lz(), UiText.MA());
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.Ma(), UiText.MB());
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.Mb(), UiText.MC());
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.Mc(), UiText.MD());
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.Md(), UiText.ME());
            value = System.Text.RegularExpressions.Regex.Replace(value, UiText.Me(), UiText.MF());
            return value;
        }
        internal static string SaveErrorReport(string condition, Exception? exception, string detail = "", bool fatal = false)
        {
            try
            {
                lock (Gate)
                {
                    // The recovery condition is excluded so the report written at startup does not
                    // keep the new run's sentinel.
                    if (fatal && condition != UiText.Mf()) fatalCaptured = true;
                    Directory.CreateDirectory(Root);
                    var message = RedactSensitiveText(exception == null ? detail : exception.ToString()); var type = RedactSensitiveText(exception == null ? UiText.MG() : exception.GetType().FullName);
                    // The key is 64 uppercase hex characters. A second report with the same
                    // condition, type and message within 10 minutes returns an empty id and writes
                    // nothing, except for the exempt condition.
                    var key = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(condition + type + message))).Replace("-", "");
                    if (condition != UiText.Mg() && Recent.TryGetValue(key, out var seen) && DateTime.UtcNow - seen < TimeSpan.FromMinutes(10)) return UiText.Empty2();
                    // Root holds more than reports (binding, temporary and sentinel files), so
                    // both the 400-file total and the 100-report cap can stop saving.
                    if (Directory.GetFiles(Root).Length >= 400 || Directory.GetFiles(Root, "*" + UiText.MQ()).Length >= 100) { LastStatus = UiText.Mh(); return UiText.Empty2(); }
                    var report = new Dictionary<string, object?>
                    {
                        [UiText.MI()] = 1,
                        [UiText.Mi()] = System.Guid.NewGuid().ToString(UiText.Cj()),
                        [UiText.jd()] = DateTime.UtcNow.ToString(UiText.CL()),
                        [UiText.MJ()] = PhienBanApp.VersionText,
                        [UiText.Mj()] = UiText.dr(),
                        [UiText.MK()] = RedactSensitiveText(condition),
                        [UiText.Mk()] = type,
                        [UiText.ML()] = message,
                        [UiText.Ml()] = RedactSensitiveText(detail),
                        [UiText.MM()] = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                        [UiText.Mm()] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                        [UiText.MN()] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                        [UiText.Mn()] = fatal,
                        [UiText.MO()] = SessionGate2.FlashDangGhi,
                        [UiText.Mo()] = SessionGate2.RegenerationCritical,
                        [UiText.MP()] = RedactSensitiveText(SessionGate2.TenDangGiu)
                    };
                    // The 60000-byte limit on the UTF-8 body matches the limit
                    // UploadPendingReports applies before sending.
                    var content = System.Text.Encoding.UTF8.GetBytes(CrashJson.Serialize(report)); if (content.Length > 60000) { LastStatus = UiText.Mp(); return UiText.Empty2(); }
                    // The binding file holds the hex hash of the token at save time, or an empty
                    // string when there is no token. Uploads skip a report whose non-empty hash
                    // differs from the current one.
                    var id = (string)report[UiText.Mi()]!; var final = System.IO.Path.Combine(Root, id + UiText.MQ()); var binding = string.IsNullOrEmpty(SessionConfig.Token) ? UiText.Empty2() : BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(SessionConfig.Token))).Replace("-", ""); System.IO.File.WriteAllText(final + UiText.Mq(), binding);
                    // CreateNew throws if the temporary file already exists. Flush(true) reaches
                    // disk before the rename, so any file with the final extension is complete.
                    using (var f = new System.IO.FileStream(final + UiText.Ij(), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(content, 0, content.Length); f.Flush(true); }
                    // Recent is updated only after the rename succeeds. Handler exceptions are
                    // swallowed so a failing subscriber cannot turn a saved report into an error
                    // status.
                    System.IO.File.Move(final + UiText.Ij(), final); if (Recent.Count >= 64) Recent.Clear(); Recent[key] = DateTime.UtcNow; LastStatus = UiText.MR() + id + UiText.Mr(); if (condition == UiText.MS() || condition == UiText.Ms() || condition == UiText.MT()) { try { WorkerErrorCaptured?.Invoke(condition, message, SessionGate2.FlashDangGhi, SessionGate2.RegenerationCritical, id); } catch { } } return id;
                }
            }
            catch { LastStatus = UiText.Mt(); return UiText.Empty2(); }
        }
        internal static void StartCrashMonitor()
        {
            try
            {
                lock (Gate)
                {
                    // Makes repeat calls return without creating a second sentinel or timer.
                    if (timer != null) return;
                    Directory.CreateDirectory(Root);
                    foreach (var blocker in Directory.GetFiles(Root, "*" + UiText.MV())) try
                    {
                        // The exclusive open throws for a sentinel still held by a running
                        // instance, and the catch skips that file.
                        using (new System.IO.FileStream(blocker, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                        RecoveryDetected = true;
                        var id = SaveErrorReport(UiText.Mf(), null, UiText.Mu(), true);
                        // The old sentinel is deleted only when a report id comes back. A
                        // deduplicated or capped save leaves it for the next start.
                        if (id != UiText.Empty2()) { RecoveredReportId = id; System.IO.File.Delete(blocker); }
                    }
                    catch { }
                    sentinelPath = System.IO.Path.Combine(Root, System.Guid.NewGuid().ToString(UiText.Cj()) + UiText.MV());
                    sentinel = new System.IO.FileStream(sentinelPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); sentinel.Flush(true);
                    // The first upload runs 30 seconds after start, then once a minute.
                    timer = new System.Threading.Timer(_ => UploadPendingReports(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
                }
            }
            catch { }
        }
        internal static void StopCrashMonitor()
        {
            try
            {
                timer?.Dispose();
                sentinel?.Dispose();
                // The sentinel is deleted only after it is disposed, because the open handle
                // denies all sharing.
                if (sentinelPath != null && !fatalCaptured) System.IO.File.Delete(sentinelPath);
            }
            catch { }
        }
        internal static string GetReportStatus(string id)
        {
            // The sent subfolder is checked before the pending root. An empty or unknown id falls
            // back to LastStatus.
            try { if (string.IsNullOrEmpty(id)) return LastStatus; if (System.IO.File.Exists(System.IO.Path.Combine(Root, UiText.Mv(), id + UiText.MQ()))) return UiText.MW() + id; if (System.IO.File.Exists(System.IO.Path.Combine(Root, id + UiText.MQ()))) return UiText.MR() + id + UiText.Mr(); } catch { }
            return LastStatus;
        }
        /// <summary>
        /// Uploads wait while any of these session flags is set or TenDangGiu is non-empty.
        /// </summary>
        private static bool Busy() { return SessionGate2.FlashDangMo || SessionGate2.FlashDangGhi || SessionGate2.RegenerationSession || !string.IsNullOrEmpty(SessionGate2.TenDangGiu); }
        internal static void UploadPendingReports()
        {
            // A previous value of 1 means another pass holds the flag.
            if (Interlocked.Exchange(ref sending, 1) != 0) return;
            try
            {
                // Each pass handles at most the five oldest reports by creation time, and only
                // with a token and CanBridge.DuocChay true.
                if (Busy() || !CanBridge.DuocChay || string.IsNullOrEmpty(SessionConfig.Token)) return; foreach (var file in Directory.GetFiles(Root, "*" + UiText.MQ()).OrderBy(File.GetCreationTimeUtc).Take(5))
                {
                    // Busy is checked again per file. Oversized reports and reports bound to a
                    // different token are skipped and stay on disk.
                    if (Busy() || !CanBridge.DuocChay) return; var id = System.IO.Path.GetFileNameWithoutExtension(file); var body = System.IO.File.ReadAllBytes(file); if (body.Length > 60000) continue; var bindingFile = file + UiText.Mq(); var storedHash = System.IO.File.Exists(bindingFile) ? System.IO.File.ReadAllText(bindingFile) : UiText.Empty2(); var currentHash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(SessionConfig.Token!))).Replace("-", ""); if (storedHash.Length > 0 && storedHash != currentHash) { LastStatus = UiText.Mw(); continue; }
                    using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, SessionConfig.MayBaoLoi); request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(UiText.Mx(), SessionConfig.Token); request.Headers.TryAddWithoutValidation(UiText.BH(), MachineHeader.Value()); request.Content = new System.Net.Http.ByteArrayContent(body); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(UiText.MY());
                    // The blocking Result ties up the timer thread for up to the timeout. A failed
                    // status ends the pass and leaves the remaining files for a later tick.
                    using var response = Http.SendAsync(request).Result; if (!response.IsSuccessStatusCode) { LastStatus = UiText.My(); return; }
                    // Reading 4097 characters detects a reply longer than 4096, which ends the
                    // pass without changing LastStatus.
                    using var raw = response.Content.ReadAsStreamAsync().Result; using var reader = new StreamReader(raw); var buffer = new char[4097]; var count = reader.ReadBlock(buffer, 0, buffer.Length); if (count > 4096) return;
                    // The reply must carry the accepted key with exactly boolean true and echo the
                    // file's id, or the pass stops with the report still pending.
                    var json = CrashJson.Parse(new string(buffer, 0, count), 4096, 4); if (json == null || !json.TryGetValue(UiText.MZ(), out var accepted) || accepted is not true || !json.TryGetValue(UiText.Mi(), out var acceptedId) || acceptedId as string != id) { LastStatus = UiText.Mz(); return; }
                    // Only an acknowledged report moves into the sent folder, replacing any copy
                    // there, and then its binding file is removed.
                    var dir = System.IO.Path.Combine(Root, UiText.Mv()); Directory.CreateDirectory(dir); var sentCopy = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(file)); if (File.Exists(sentCopy)) File.Delete(sentCopy); File.Move(file, sentCopy); if (File.Exists(bindingFile)) File.Delete(bindingFile);
                    // Keeps the 100 newest sent reports by last write time.
                    foreach (var old in new DirectoryInfo(dir).GetFiles("*" + UiText.MQ()).OrderByDescending(f => f.LastWriteTimeUtc).Skip(100)) old.Delete();
                    LastStatus = UiText.MW() + id;
                }
            }
            catch { LastStatus = UiText.My(); }
            finally { Volatile.Write(ref sending, 0); }
        }
    }
}
