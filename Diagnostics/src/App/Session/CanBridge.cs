using System.Net;
using System.Text;
using System.Text.Json;
using MelviRo.Lic;
using UiText = Resources.UiText;

namespace App.Session
{
    /// <summary>
    /// The Home screen's bridge to the licence server that SessionConfig names: check a token, pair with a
    /// code (temporary session), renew, revoke, and the background check of the stored token. The state it
    /// shares with the flash side (revoked, workshop, machine name, the check itself) is MiroviaLic's.
    /// Running is allowed only after the server accepted the token in this run, and only while it is
    /// neither revoked nor expired.
    /// </summary>
    internal static class CanBridge
    {
        /// <summary>Outcome of a request; the same values as MiroviaKq.</summary>
        internal enum bhb { Ok = MiroviaKq.Ok, TuChoi = MiroviaKq.TuChoi, Mang = MiroviaKq.Mang }

        private static volatile bool _xacNhan;

        internal static bool DuocChay => _xacNhan && !BiThuHoi && !HetHan && SessionConfig.Token.Length > 0;
        internal static bool BiThuHoi { get => MiroviaLic.BiThuHoi; set => MiroviaLic.BiThuHoi = value; }
        internal static string Xuong => MiroviaLic.Xuong;
        internal static string May => MiroviaLic.MaMay;
        internal static bool PhienTam;
        internal static string ThuongHieu = UiText.Empty2();
        /// <summary>Trial licence; FlashCon: the trial still has flashes left, FlashHan their limit text.</summary>
        internal static bool DungThu, FlashCon, HetHan, QuanTri;
        internal static string FlashHan = UiText.Empty2(), Goi = UiText.Empty2(), HanMa = UiText.Empty2(), HanText = UiText.Empty2();
        /// <summary>When the server last confirmed the session (UTC); MinValue when never.</summary>
        internal static DateTime HetLuc = DateTime.MinValue;

        /// <summary>A typed code with separators and spaces removed.</summary>
        internal static string A(string ma) => MiroviaLic.ChuanHoaToken(ma);

        /// <summary>True for a pairing code: any typed text that is not shaped as a token.</summary>
        internal static bool a(string ma) => A(ma).Length > 0 && !MiroviaLic.GiongToken(ma);

        /// <summary>Checks a token (MiroviaLic.Kiem). A refusal marks the licence revoked.</summary>
        internal static bhb A(string server, string token, out string xuong, out string loi)
        {
            xuong = UiText.Empty2();
            if ((token ?? UiText.Empty2()).Length == 0) { loi = UiText.Empty2(); return bhb.TuChoi; }
            MiroviaKq kq = MiroviaLic.Kiem(server, token, out xuong, out loi);
            if (kq == MiroviaKq.Ok) { MiroviaLic.Xuong = xuong; _xacNhan = true; HetLuc = DateTime.UtcNow; }
            if (kq == MiroviaKq.TuChoi) { _xacNhan = false; BiThuHoi = true; }
            MiroviaLic.LoiCuoi = loi;
            return (bhb)kq;
        }

        /// <summary>Background check of the stored token; the callback gets (result, error, workshop) on
        /// the worker thread.</summary>
        internal static void A(Action<bhb, string, string> xong)
        {
            string server = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
            string token = SessionConfig.Token;
            new Thread(() =>
            {
                bhb kq = A(server, token, out string xuong, out string loi);
                try { xong(kq, loi, xuong); } catch { }
            }) { IsBackground = true, Name = UiText.BM() }.Start();
        }

        /// <summary>Pairs this machine with a code; the server answers with a token for a temporary session.</summary>
        internal static bhb B(string ma, string tenMay, out string token, out string loi)
        {
            token = UiText.Empty2();
            string code = A(ma);
            if (code.Length == 0) { loi = UiText.Empty2(); return bhb.TuChoi; }
            string server = SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE();
            MiroviaLic.MaMay = tenMay ?? UiText.Empty2();
            bhb kq = GuiYeuCau(server, UiText.LicencePairPath(), code, out JsonElement tl, out loi);
            if (kq == bhb.Ok) { token = Chuoi(tl, nameof(SessionConfig.Token)); if (token.Length == 0) { loi = UiText.BJ(); return bhb.Mang; } PhienTam = true; }
            return kq;
        }

        /// <summary>Asks the server for a new token in place of this one.</summary>
        internal static bhb a(string server, string token, out string tokenMoi, out string loi)
        {
            tokenMoi = UiText.Empty2();
            bhb kq = GuiYeuCau(server, UiText.LicenceRenewPath(), token, out JsonElement tl, out loi);
            if (kq == bhb.Ok) { tokenMoi = Chuoi(tl, nameof(SessionConfig.Token)); if (tokenMoi.Length == 0) { loi = UiText.BJ(); return bhb.Mang; } }
            return kq;
        }

        /// <summary>Revokes the token at the server (also ends a temporary session there).</summary>
        internal static bhb A(string server, string token, out string loi)
        {
            bhb kq = GuiYeuCau(server, UiText.LicenceRevokePath(), token, out JsonElement _, out loi);
            if (kq == bhb.Ok) _xacNhan = false;
            return kq;
        }

        /// <summary>One POST with the token as bearer. 2xx: Ok and the licence details of the answer are
        /// taken; 401/403: TuChoi; anything else: Mang.</summary>
        private static bhb GuiYeuCau(string server, string duong, string token, out JsonElement traLoi, out string loi)
        {
            traLoi = default; loi = UiText.Empty2();
            if ((token ?? UiText.Empty2()).Length == 0) return bhb.TuChoi;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create((server ?? UiText.Empty2()).TrimEnd('/') + "/" + duong);
                req.Method = "POST"; req.Timeout = 12000; req.ReadWriteTimeout = 12000; req.UserAgent = UiText.Bg();
                req.Headers[UiText.Bh()] = UiText.BI() + token;
                if (MiroviaLic.MaMay.Length > 0) req.Headers[UiText.BH()] = MiroviaLic.MaMay;
                req.ContentLength = 0;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    traLoi = Doc(resp);
                    if (traLoi.ValueKind != JsonValueKind.Object) { loi = UiText.BJ(); return bhb.Mang; }
                    NhanChiTiet(traLoi);
                    _xacNhan = true; HetLuc = DateTime.UtcNow;
                    return bhb.Ok;
                }
            }
            catch (WebException we)
            {
                if (we.Response is HttpWebResponse hr)
                {
                    int code = (int)hr.StatusCode;
                    string msg = Chuoi(Doc(hr), nameof(loi));
                    loi = msg.Length > 0 ? msg : UiText.BK() + code;
                    if (code == 401 || code == 403) { _xacNhan = false; return bhb.TuChoi; }
                    return bhb.Mang;
                }
                loi = we.Status.ToString(); return bhb.Mang;
            }
            catch (Exception ex) { loi = ex.Message; return bhb.Mang; }
        }

        private static void NhanChiTiet(JsonElement o)
        {
            ThuongHieu = Chuoi(o, nameof(ThuongHieu));
            string x = Chuoi(o, nameof(Xuong)); if (x.Length > 0) MiroviaLic.Xuong = x;
            Goi = Chuoi(o, nameof(Goi)); HanMa = Chuoi(o, nameof(HanMa)); HanText = Chuoi(o, nameof(HanText)); FlashHan = Chuoi(o, nameof(FlashHan));
            DungThu = Co(o, nameof(DungThu)); FlashCon = Co(o, nameof(FlashCon)); HetHan = Co(o, nameof(HetHan)); QuanTri = Co(o, nameof(QuanTri));
        }

        /// <summary>The answer as JSON, at most 64 KiB; anything unreadable is Undefined.</summary>
        private static JsonElement Doc(HttpWebResponse r)
        {
            try
            {
                using (var s = r.GetResponseStream())
                using (var sr = new StreamReader(s, Encoding.UTF8))
                {
                    var buf = new char[65536]; int n = sr.ReadBlock(buf, 0, buf.Length);
                    using (var d = JsonDocument.Parse(new string(buf, 0, n))) return d.RootElement.Clone();
                }
            }
            catch { return default; }
        }

        private static string Chuoi(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : UiText.Empty2();
        private static bool Co(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
