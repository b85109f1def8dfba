using System.Text;
using System.Text.Json;
using UiText = Resources.UiText;

namespace App.Session
{
    /// <summary>
    /// The program's settings and its licence session: licence server and token, theme, research and test
    /// mode, scenario file, the update and report servers. Stored as one JSON object in the settings file
    /// (DuongFile); the token is kept protected for the current user (DataProtector).
    /// A session is started only after the licence server accepted the token (CanBridge): StartSession
    /// stores it, ApplySession holds a temporary one (paired with a code) in memory only.
    /// </summary>
    internal static class SessionConfig
    {
        private static readonly object Khoa = new object();

        /// <summary>The settings file; the classic flash host reads the same file.</summary>
        internal static string DuongFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiText.EF(), UiText.SettingsFileName());

        internal static string Server = UiText.Empty2();
        internal static string Token = UiText.Empty2();
        internal static ThemeMode GiaoDien = ThemeMode.Sang;
        internal static bool NghienCuu;
        internal static bool TestDuong;
        /// <summary>Set when the test mode was forced for this run only; loading then keeps it.</summary>
        internal static bool EpCheDo;
        internal static string KichBanFile = UiText.Empty2();
        /// <summary>A temporary session (paired with a code) is in use; its token is not stored.</summary>
        internal static bool PhienTam;
        internal static string Xuong = UiText.Empty2();
        internal static string ThuongHieu = UiText.Empty2();
        /// <summary>Update server; empty means the licence server.</summary>
        internal static string MayCapNhat = UiText.Empty2();
        /// <summary>Address crash reports are posted to.</summary>
        internal static string MayBaoLoi = UiText.MX();

        /// <summary>Reads the settings file. A missing or unreadable file leaves the defaults. The live
        /// temporary session and a forced test mode are kept.</summary>
        internal static void LoadSettings()
        {
            lock (Khoa)
            {
                Dictionary<string, string> d = Doc();
                if (!PhienTam)
                {
                    Server = Lay(d, nameof(Server));
                    Token = Diagnostics.DataProtector.Unprotect(Lay(d, nameof(Token)));
                    Xuong = Lay(d, nameof(Xuong));
                    ThuongHieu = Lay(d, nameof(ThuongHieu));
                }
                GiaoDien = int.TryParse(Lay(d, nameof(GiaoDien)), out int g) && Enum.IsDefined(typeof(ThemeMode), g) ? (ThemeMode)g : ThemeMode.Sang;
                NghienCuu = Lay(d, nameof(NghienCuu)) == bool.TrueString;
                if (!EpCheDo) TestDuong = Lay(d, nameof(TestDuong)) == bool.TrueString;
                KichBanFile = Lay(d, nameof(KichBanFile));
                MayCapNhat = Lay(d, nameof(MayCapNhat));
                string bl = Lay(d, nameof(MayBaoLoi));
                MayBaoLoi = bl.Length > 0 ? bl : UiText.MX();
            }
        }

        /// <summary>The token stored in the settings file now (another instance may have saved a newer one).</summary>
        internal static string LoadToken()
        {
            lock (Khoa) return Diagnostics.DataProtector.Unprotect(Lay(Doc(), nameof(Token)));
        }

        internal static void SetTheme(ThemeMode mode) { lock (Khoa) { GiaoDien = mode; Luu(); } }
        internal static void SetResearchMode(bool bat) { lock (Khoa) { NghienCuu = bat; Luu(); } }
        internal static void SetTestMode(bool bat) { lock (Khoa) { TestDuong = bat; EpCheDo = false; Luu(); } }

        /// <summary>A token the server accepted: stored and handed to the flash side's licence.</summary>
        internal static void StartSession(string server, string token, string xuong, string thuongHieu)
        {
            lock (Khoa)
            {
                PhienTam = false;
                Dat(server, token, xuong, thuongHieu);
                Luu();
            }
        }

        /// <summary>A temporary session from a pairing code: used for this run, never stored.</summary>
        internal static void ApplySession(string server, string token, string xuong, string thuongHieu)
        {
            lock (Khoa)
            {
                PhienTam = true;
                Dat(server, token, xuong, thuongHieu);
            }
        }

        /// <summary>Ends a temporary session and goes back to what the settings file holds.</summary>
        internal static void ResetSession()
        {
            lock (Khoa) PhienTam = false;
            LoadSettings();
            MelviRo.Lic.MiroviaLic.Token = UiText.Empty2();
        }

        /// <summary>Forgets the token (the server revoked it on request).</summary>
        internal static void SignOut()
        {
            lock (Khoa)
            {
                PhienTam = false;
                Token = UiText.Empty2();
                Xuong = ThuongHieu = UiText.Empty2();
                MelviRo.Lic.MiroviaLic.Token = UiText.Empty2();
                Luu();
            }
        }

        private static void Dat(string server, string token, string xuong, string thuongHieu)
        {
            Server = (server ?? UiText.Empty2()).TrimEnd('/');
            Token = token ?? UiText.Empty2();
            Xuong = xuong ?? UiText.Empty2();
            ThuongHieu = thuongHieu ?? UiText.Empty2();
            MelviRo.Lic.MiroviaLic.Server = Server;
            MelviRo.Lic.MiroviaLic.Token = Token;
            MelviRo.Lic.MiroviaLic.Xuong = Xuong;
        }

        private static Dictionary<string, string> Doc()
        {
            try
            {
                if (File.Exists(DuongFile))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DuongFile, Encoding.UTF8)) ?? new Dictionary<string, string>();
            }
            catch { }
            return new Dictionary<string, string>();
        }

        private static string Lay(Dictionary<string, string> d, string k) => d.TryGetValue(k, out string v) && v != null ? v : UiText.Empty2();

        /// <summary>Writes every setting; keys the file holds that this program does not know are kept.
        /// A temporary session's token is never written.</summary>
        private static void Luu()
        {
            try
            {
                Dictionary<string, string> d = Doc();
                if (!PhienTam)
                {
                    d[nameof(Server)] = Server;
                    d[nameof(Token)] = Diagnostics.DataProtector.Protect(Token);
                    d[nameof(Xuong)] = Xuong;
                    d[nameof(ThuongHieu)] = ThuongHieu;
                }
                d[nameof(GiaoDien)] = ((int)GiaoDien).ToString();
                d[nameof(NghienCuu)] = NghienCuu.ToString();
                d[nameof(TestDuong)] = TestDuong.ToString();
                d[nameof(KichBanFile)] = KichBanFile;
                Directory.CreateDirectory(Path.GetDirectoryName(DuongFile));
                string tam = DuongFile + UiText.Ij();
                File.WriteAllText(tam, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                if (File.Exists(DuongFile)) File.Delete(DuongFile);
                File.Move(tam, DuongFile);
            }
            catch { }
        }
    }
}
