using System.IO.Compression;
using System.Net;
using System.Text.Json;
using UiText = Resources.UiText;

namespace App.Session
{
    /// <summary>
    /// Program updates: Kiem asks the update server (SessionConfig.MayCapNhat, else the licence server)
    /// for its newest release, downloads a newer one with progress, and b() installs it into the program
    /// folder after the window has closed (and starts the program again when asked to).
    /// </summary>
    internal static class InstallGate
    {
        internal enum Ket { ChuaKiem, DangKiem, KhongCo, DangTai, SanSang, ChiBao, Loi }

        private static readonly object Khoa = new object();
        internal static volatile Ket TrangThai = Ket.ChuaKiem;
        /// <summary>Update checks are off for this run (start options).</summary>
        internal static bool Tat;
        /// <summary>Start the program again once b() has installed.</summary>
        internal static bool MoLaiSauKhiThoat;
        /// <summary>Whether installing may start now; the main window sets it from its own state.</summary>
        internal static Func<bool> CoTheCai = () => true;
        internal static volatile int TienDo;
        internal static string PhienBanMoi = UiText.Empty2(), Loi = UiText.Empty2();
        /// <summary>The downloaded release archive.</summary>
        internal static string TepTai = UiText.Empty2();
        /// <summary>Where b() installs: the program folder.</summary>
        internal static string ThuMucCai = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Starts a check in the background; ignored while one is running or downloading.</summary>
        internal static void Kiem(string token)
        {
            lock (Khoa)
            {
                if (TrangThai == Ket.DangKiem || TrangThai == Ket.DangTai) return;
                TrangThai = Ket.DangKiem; TienDo = 0; Loi = UiText.Empty2();
            }
            Task.Run(() => KiemVaTai(token ?? UiText.Empty2()));
        }

        private static void KiemVaTai(string token)
        {
            try
            {
                string may = (SessionConfig.MayCapNhat.Length > 0 ? SessionConfig.MayCapNhat : SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE()).TrimEnd('/');
                Version hienTai = typeof(InstallGate).Assembly.GetName().Version;
                string ds;
                using (var wc = new WebClient())
                {
                    wc.Headers[UiText.Bh()] = UiText.BI() + token;
                    ds = wc.DownloadString(may + "/" + UiText.UpdateListPath());
                }
                using var doc = JsonDocument.Parse(ds);
                JsonElement o = doc.RootElement;
                string ban = o.TryGetProperty(nameof(PhienBanMoi), out var b) ? b.GetString() ?? UiText.Empty2() : UiText.Empty2();
                if (!Version.TryParse(ban, out Version moi) || moi <= hienTai) { TrangThai = Ket.KhongCo; return; }
                PhienBanMoi = ban;
                string tep = o.TryGetProperty(nameof(TepTai), out var t) ? t.GetString() ?? UiText.Empty2() : UiText.Empty2();
                if (tep.Length == 0) { TrangThai = Ket.ChiBao; return; }
                TrangThai = Ket.DangTai;
                string dich = Path.Combine(Path.GetTempPath(), UiText.EF(), Path.GetFileName(tep));
                Directory.CreateDirectory(Path.GetDirectoryName(dich));
                var req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(may + "/"), tep));
                req.Headers[UiText.Bh()] = UiText.BI() + token;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var f = File.Create(dich))
                {
                    long tong = resp.ContentLength, da = 0; var buf = new byte[65536]; int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        f.Write(buf, 0, n); da += n;
                        if (tong > 0) TienDo = (int)(da * 100 / tong);
                    }
                    if (tong > 0 && da != tong) throw new IOException(UiText.BJ());
                }
                // A broken archive is an error now, not at install time.
                using (ZipFile.OpenRead(dich)) { }
                TepTai = dich; TienDo = 100;
                TrangThai = Ket.SanSang;
            }
            catch (Exception ex)
            {
                Loi = ex.Message;
                TrangThai = Ket.Loi;
            }
        }

        /// <summary>After exit: installs a downloaded release into the program folder. A file in use is
        /// renamed aside first. Starts the program again when MoLaiSauKhiThoat is set.</summary>
        internal static void InstallDownloaded()
        {
            if (TrangThai != Ket.SanSang || !File.Exists(TepTai)) return;
            try
            {
                using (ZipArchive z = ZipFile.OpenRead(TepTai))
                {
                    string goc = Path.GetFullPath(ThuMucCai);
                    foreach (ZipArchiveEntry e in z.Entries)
                    {
                        string dich = Path.GetFullPath(Path.Combine(goc, e.FullName));
                        // Entries may not leave the program folder.
                        if (!dich.StartsWith(goc, StringComparison.OrdinalIgnoreCase)) continue;
                        if (e.Name.Length == 0) { Directory.CreateDirectory(dich); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dich));
                        if (File.Exists(dich))
                        {
                            string cu = dich + UiText.Bek();
                            if (File.Exists(cu)) File.Delete(cu);
                            File.Move(dich, cu);
                        }
                        e.ExtractToFile(dich);
                    }
                }
                File.Delete(TepTai);
                TrangThai = Ket.ChuaKiem;
                if (MoLaiSauKhiThoat)
                {
                    string exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                    if (!string.IsNullOrEmpty(exe)) System.Diagnostics.Process.Start(exe);
                }
            }
            catch (Exception ex) { Loi = ex.Message; TrangThai = Ket.Loi; }
        }

        /// <summary>The forced exit path: the flash session is released and a ready update is still installed.</summary>
        internal static void EndDiagnostics()
        {
            SessionGate2.EndSession();
            InstallDownloaded();
        }
    }
}
