/*
 * Keeps a disk-backed upload queue of zip files under RootDirectory. XepHang copies a zip into the
 * pending folder and writes a text sidecar beside it holding vin, session name and machine name.
 * BatVongGui starts one background thread that runs MotLuot every 60 seconds. MotLuot posts each
 * pending zip through GuiLen, then ChuyenXong moves it and its sidecar to the done folder after a
 * 2xx reply, or to the broken folder after a definite rejection; any other failure leaves it in
 * place for the next pass. CapNhatTrangThai rebuilds TrangThai after each change, and GuiTuDong
 * pauses sending without stopping the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using MelviRo.Lic;

namespace MelviRo.Lic
{
    /// <summary>
    /// Hang doi zip gui len may chu, chay nen.
    /// </summary>
    public static partial class MiroviaGui
    {
        /// <summary>Thu muc goc: do UI gan.</summary>
        public static string RootDirectory = Resources.UiText.Empty2();

        /// <summary>
        /// Status text rebuilt by CapNhatTrangThai; volatile because the sender thread writes it
        /// while the UI thread reads it.
        /// </summary>
        public static volatile string TrangThai = Resources.UiText.Empty2();

        /// <summary>Tat/bat tu dong gui zip (UI bam).</summary>
        public static volatile bool GuiTuDong = true;

        /// <summary>Thu muc cho, thu muc xong va thu muc hong.</summary>
        public static string PendingDirectory { get { return System.IO.Path.Combine(RootDirectory, Resources.UiText.BN()); } }
        public static string ThuMucXong { get { return System.IO.Path.Combine(RootDirectory, Resources.UiText.Bn()); } }
        /// <summary>
        /// The broken folder sits inside PendingDirectory. Counting and sending list only top-level
        /// files, so rejected zips moved there are neither counted nor resent.
        /// </summary>
        public static string ThuMucHong { get { return System.IO.Path.Combine(PendingDirectory, Resources.UiText.BO()); } }

        /// <summary>So file dang cho (khong tinh thu muc con). An loi IO.</summary>
        public static int SoDangCho
        {
            get
            {
                try
                {
                    // A missing pending folder means nothing has been queued yet, so the count is
                    // zero. Any IO error also yields zero instead of reaching the UI.
                    if (!Directory.Exists(PendingDirectory)) { return 0; }
                    // Uses the same search pattern as MotLuot, so the count matches what a pass
                    // would try to send.
                    return Directory.GetFiles(PendingDirectory, Resources.UiText.Bo()).Length;
                }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// Xep 1 zip vao hang doi.
        /// Khong bao gio nem loi toi caller; tra false neu khong xep dc (mat file, khong ghi dc).
        /// </summary>
        public static bool XepHang(string zip, string vin, string tenPhien)
        {
            try
            {
                // With an empty RootDirectory every folder path would be relative, so queueing is
                // refused.
                if (RootDirectory.Length == 0 || zip == null || !File.Exists(zip))
                {
                    return false;
                }
                Directory.CreateDirectory(PendingDirectory);
                string ten = System.IO.Path.GetFileName(zip);
                // Khong ghi de file cu: them so tang dan vao ten.
                string duongDan = System.IO.Path.Combine(PendingDirectory, ten);
                int soTiep = 1;
                // Example: if report.zip already waits, the copy is named report plus the
                // separator, 1 and the extension text, then 2, and so on. Each try uses a new
                // number, so the loop reaches a free name.
                while (File.Exists(duongDan))
                {
                    duongDan = System.IO.Path.Combine(PendingDirectory, System.IO.Path.GetFileNameWithoutExtension(ten) + Resources.UiText.Be() + soTiep.ToString() + Resources.UiText.BP());
                    soTiep++;
                }
                // Copies rather than moves, so the caller's zip stays where it was.
                File.Copy(zip, duongDan, false);
                // Three prefixed lines that GuiLen reads back by the same prefixes. The sidecar
                // name is the queued path plus a suffix, which lets ChuyenXong and GuiLen find it
                // from the zip path.
                string noiDung = Resources.UiText.BQ() + vin + Environment.NewLine + Resources.UiText.Bs() + tenPhien + Environment.NewLine + Resources.UiText.BT() + GetMachineName();
                System.IO.File.WriteAllText(duongDan + Resources.UiText.Bp(), noiDung, new UTF8Encoding(false));
                CapNhatTrangThai();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Ten may tinh do Windows cap.</summary>
        public static string GetMachineName()
        {
            // Falls back to a fixed text, so neither queueing nor sending fails because the name
            // cannot be read.
            try { return System.Environment.MachineName; }
            catch (Exception) { return Resources.UiText.V(); }
        }

        private static readonly object khoa = new object();
        private static Thread vong;

        /// <summary>Bat vong lap gui (1 lan hien tai). Idempotent.</summary>
        public static void BatVongGui()
        {
            lock (khoa)
            {
                // The lock plus the null check mean repeated calls start at most one sender
                // thread; vong is not reset here, so later calls return at once.
                if (vong != null) { return; }
                vong = new Thread(delegate()
                {
                    while (true)
                    {
                        // An exception from a pass is swallowed so the loop keeps running. The
                        // 60-second sleep follows every pass, failed ones included.
                        try { MotLuot(); }
                        catch (Exception) { }
                        Thread.Sleep(60000);
                    }
                });
                // Background, so the endless loop does not keep the process alive at exit.
                vong.IsBackground = true;
                vong.Name = Resources.UiText.BS();
                vong.Start();
            }
        }

        /// <summary>Mot luot quet.</summary>
        public static void MotLuot()
        {
            // Status is refreshed even when sending is paused or unconfigured, so the UI count
            // stays current.
            CapNhatTrangThai();
            if (!GuiTuDong) { return; }
            if (RootDirectory.Length == 0 || !Directory.Exists(PendingDirectory)) { return; }
            // Without a server address or token, files stay queued and the status reports them as
            // waiting.
            if (MiroviaLic.Server.Length == 0 || !MiroviaLic.CoToken) { return; } // chua co may chu: de y
            string[] viec = Directory.GetFiles(PendingDirectory, Resources.UiText.Bo());
            // DangGui is true while a pass has files to send; the finally clears it even if a send
            // or move throws.
            DangGui = viec.Length > 0;
            try {
            for (int i = 0; i < viec.Length; i++)
            {
                string zip = viec[i];
                bool chung;
                string mota;
                // Three outcomes: sent goes to ThuMucXong, a definite rejection goes to
                // ThuMucHong, and any other failure stays for the next pass one minute later.
                if (GuiLen(zip, out chung, out mota))
                {
                    ChuyenXong(zip, ThuMucXong);
                }
                else if (chung)
                {
                    ChuyenXong(zip, ThuMucHong); // may chu tu choi that - khong gui lap nua
                }
                // gui loi (mang/5xx) -> de yen, luot sau thu lai
                CapNhatTrangThai();
            }
            } finally { DangGui = false; }
        }

        private static void ChuyenXong(string zip, string noi)
        {
            try
            {
                Directory.CreateDirectory(noi);
                string dich = System.IO.Path.Combine(noi, System.IO.Path.GetFileName(zip));
                // A same-named file at the destination is replaced. Otherwise File.Move would
                // throw, and the zip would stay queued and be sent again.
                if (File.Exists(dich)) { File.Delete(dich); }
                File.Move(zip, dich);
                // The sidecar follows the zip only when it exists; a zip queued without one still
                // moves.
                string meta = zip + Resources.UiText.Bp();
                if (File.Exists(meta))
                {
                    string metaDich = dich + Resources.UiText.Bp();
                    if (File.Exists(metaDich)) { File.Delete(metaDich); }
                    File.Move(meta, metaDich);
                }
            }
            catch (Exception) { }
        }

        private static bool PassTuChoi(int ma)
        {
            // Only these client-error codes count as a final rejection. For example, 401, 404, 429
            // or any 5xx returns false, so the zip is tried again.
            return ma == 400 || ma == 403 || ma == 413 || ma == 414 || ma == 415 || ma == 422;
        }

        /// <summary>Gui 1 zip len may chu.</summary>
        private static bool GuiLen(string zip, out bool chungTuChoi, out string motaLoi)
        {
            // Both out values are set first, so every return path, the catch blocks included,
            // leaves them defined.
            chungTuChoi = false;
            motaLoi = Resources.UiText.Empty2();
            try
            {
                string vin = Resources.UiText.Empty2();
                string tenPhien = Resources.UiText.Empty2();
                string tenMay = GetMachineName();
                string meta = zip + Resources.UiText.Bp();
                // Sidecar values override the defaults. Without a sidecar, vin stays empty and the
                // machine name is this computer's.
                if (File.Exists(meta))
                {
                    string[] dong = File.ReadAllLines(meta);
                    for (int i = 0; i < dong.Length; i++)
                    {
                        string d = dong[i].Trim();
                        // Prefixes match case-insensitively on the trimmed line. The value is
                        // taken after a fixed count of characters (4, 6 and 4) and then trimmed.
                        if (d.StartsWith(Resources.UiText.BQ(), StringComparison.OrdinalIgnoreCase)) { vin = d.Substring(4).Trim(); }
                        else if (d.StartsWith(Resources.UiText.Bs(), StringComparison.OrdinalIgnoreCase)) { tenPhien = d.Substring(6).Trim(); }
                        else if (d.StartsWith(Resources.UiText.BT(), StringComparison.OrdinalIgnoreCase)) { tenMay = d.Substring(4).Trim(); }
                    }
                }
                // Without a session name, the zip's base name is used; for example, report_1 for
                // report_1.zip.
                if (tenPhien.Length == 0) { tenPhien = System.IO.Path.GetFileNameWithoutExtension(zip); }

                // The whole file is read into memory and sent as the body with an exact
                // ContentLength.
                byte[] noiDung = File.ReadAllBytes(zip);
                // Adds TLS 1.2 to the process-wide set instead of replacing it, so this affects
                // every later request in the process.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
                HttpWebRequest yc = (HttpWebRequest)WebRequest.Create(MiroviaLic.Server.TrimEnd('/') + Resources.UiText.Bt());
                yc.Method = Resources.UiText.BU();
                yc.ContentType = Resources.UiText.Bu();
                yc.ContentLength = noiDung.LongLength;
                // 30 seconds to connect and get the response; 120 seconds for each read or write
                // on the body stream.
                yc.Timeout = 30000;
                yc.ReadWriteTimeout = 120000;
                yc.UserAgent = Resources.UiText.Bg();
                // The header value is a fixed prefix followed by MiroviaLic.Token.
                yc.Headers[Resources.UiText.Bh()] = Resources.UiText.BI() + MiroviaLic.Token;
                // Metadata headers are cut to 30, 120 and 60 printable ASCII characters by
                // LamSach.
                yc.Headers[Resources.UiText.BV()] = LamSach(vin, 30);
                yc.Headers[Resources.UiText.Bv()] = LamSach(tenPhien, 120);
                yc.Headers[Resources.UiText.BW()] = LamSach(tenMay, 60);
                using (Stream dong = yc.GetRequestStream())
                {
                    dong.Write(noiDung, 0, noiDung.Length);
                }
                using (HttpWebResponse dap = (HttpWebResponse)yc.GetResponse())
                {
                    int ma = (int)dap.StatusCode;
                    // GetResponse throws WebException for error statuses, so most rejections
                    // arrive in the catch below rather than here.
                    if (ma / 100 == 2) { return true; }
                    motaLoi = Resources.UiText.BK() + ma.ToString();
                    chungTuChoi = PassTuChoi(ma);
                    return false;
                }
            }
            catch (WebException we)
            {
                // Error statuses arrive with the response attached. It is closed to release the
                // connection, then its code is classified the same way as above.
                HttpWebResponse phanHoi = we.Response as HttpWebResponse;
                if (phanHoi != null)
                {
                    int ma = (int)phanHoi.StatusCode;
                    phanHoi.Close();
                    motaLoi = Resources.UiText.BK() + ma.ToString();
                    chungTuChoi = PassTuChoi(ma);
                    return false;
                }
                // No response at all, such as a timeout or connection failure: the WebException
                // status name becomes the description, and the zip is not marked rejected.
                motaLoi = we.Status.ToString();
                return false;
            }
            catch (Exception e)
            {
                // Any other failure, such as an unreadable file, also leaves chungTuChoi false, so
                // the zip stays queued.
                motaLoi = e.Message;
                return false;
            }
        }

        /// <summary>STRIP non-ASCII + CONTROL chars + cap do dai. Header HTTP khong duoc chua ky tu khac ASCII in duoc.</summary>
        private static string LamSach(string s, int doDaiToiDa)
        {
            if (s == null) { return Resources.UiText.Empty2(); }
            StringBuilder ketQua = new StringBuilder();
            foreach (char c in s)
            {
                // Keeps only characters 32 to 126. Control characters and anything from 127 up are
                // dropped, not replaced.
                if (c >= ' ' && c < 127)
                {
                    ketQua.Append(c);
                }
                // Stops once the kept count reaches the limit. For example, a 40-character vin
                // with limit 30 yields its first 30 printable characters.
                if (ketQua.Length >= doDaiToiDa)
                {
                    break;
                }
            }
            return ketQua.ToString();
        }

        private static void CapNhatTrangThai()
        {
            int n = SoDangCho;
            // An empty queue clears the status.
            if (n == 0) { TrangThai = Resources.UiText.Empty2(); return; }
            if (MiroviaLic.Server.Length == 0 || !MiroviaLic.CoToken)
            {
                TrangThai = n.ToString() + Resources.UiText.Bw();
                return;
            }
            // Check order: a missing server or token wins over paused, and paused wins over the
            // sending text that names the server.
            if (!GuiTuDong) { TrangThai = n.ToString() + Resources.UiText.BX(); return; }
            TrangThai = n.ToString() + Resources.UiText.Bx() + MiroviaLic.Server + Resources.UiText.u();
        }
    }
}
