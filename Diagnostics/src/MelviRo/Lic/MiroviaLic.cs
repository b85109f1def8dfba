/*
 * Holds process-wide license state in static fields and checks a token against a server. Nap picks
 * a config file from a prefixed argument or beside the executable, and DocCauHinh reads server and
 * token lines from it. LuuToken rewrites those lines and updates the in-memory values. Kiem sends
 * one HTTP request carrying the token and maps the outcome to Ok, TuChoi (HTTP 401) or Mang.
 * KiemNgam runs Kiem on a background thread and records the result in Xuong, BiThuHoi and LoiCuoi,
 * which DuocChay and callers then read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Resources;
namespace MelviRo.Lic;

public static class MiroviaLic
{
    public const string MacDinhServer = "https://license-server.example";
    public static string Server = UiText.Empty2();
    public static string Token = UiText.Empty2();

    public static bool CoToken { get { return Token.Length > 0; } }
    /// <summary>
    /// Running is allowed only while a token is loaded and no 401 rejection has been recorded.
    /// </summary>
    public static bool DuocChay { get { return CoToken && !BiThuHoi; } }

    public static string MaMay = UiText.Empty2();
    public static string Xuong = UiText.Empty2();
    public static string NguonFile = UiText.Empty2();
    public static string LoiCuoi = UiText.Empty2();
    /// <summary>
    /// Volatile because KiemNgam sets it on a worker thread; LuuToken clears it.
    /// </summary>
    public static volatile bool BiThuHoi;

    /// <summary>Nap da nguon theo dung thu thap: co --config thi no minh (khong chay them); neu khong thi config.txt canh EXE.</summary>
    public static void Nap(string[] args)
    {
        string fileCoCo = null;
        // Each matching argument overwrites the previous one, so the last wins; its value is what
        // follows the first ten characters, trimmed and unquoted.
        if (args != null) foreach (var a in args)
            if (a != null && a.StartsWith(UiText.Bb(), StringComparison.OrdinalIgnoreCase))
                fileCoCo = a.Substring(10).Trim().Trim('"');
        if (fileCoCo == null || !DocCauHinh(fileCoCo))
            DocCauHinh(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UiText.BC()));
        // NguonFile stays empty when neither file yielded a token, so a later LuuToken writes to
        // the file beside the executable.
        if (NguonFile.Length == 0) NguonFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UiText.BC()); // fallback an toan
    }

    /// <summary>Doc server/token; TRẢ TRUE nếu thực sự lấy được (file tồn tại VÀ token không rỗng).</summary>
    public static bool DocCauHinh(string file)
    {
        try
        {
            if (!File.Exists(file)) return false;
            string sv = UiText.Empty2(), k = UiText.Empty2();
            foreach (var raw in File.ReadAllLines(file))
            {
                var ln = raw.Trim();
                // Lines starting with the comment prefix are ignored, and a repeated key
                // overwrites the earlier value.
                if (ln.StartsWith(UiText.Bc())) continue;
                if (ln.StartsWith(UiText.BD(), StringComparison.OrdinalIgnoreCase)) sv = ln.Substring(7).Trim();
                else if (ln.StartsWith(UiText.Bd(), StringComparison.OrdinalIgnoreCase)) k = ln.Substring(6).Trim();
            }
            if (k.Length == 0) return false; // không có token hợp lệ ⇒ coi như không có cân cứ

            // A missing server falls back to UiText.BE(), and trailing slashes are removed.
            Server = sv.Length > 0 ? sv.TrimEnd('/') : UiText.BE();
            k = Diagnostics.DataProtector.Unprotect(k);
            Token = k;
            NguonFile = file;
            return true;
        }
        catch (Exception) { return false; }
    }

    public static void LuuToken(string server, string token)
    {
        string f = NguonFile;
        // A missing file starts from no lines. Every non-comment server or token line is replaced,
        // and the other lines are copied unchanged.
        string[] dong = File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        var ghiDong = new StringBuilder();
        bool coSv = false, coTo = false;
        foreach (var raw in dong)
        {
            var l = raw.TrimStart();
            if (l.StartsWith(UiText.BD(), StringComparison.OrdinalIgnoreCase) && !l.StartsWith(UiText.Bc()))
            { ghiDong.AppendLine(UiText.BD() + server); coSv = true; continue; }
            if (l.StartsWith(UiText.Bd(), StringComparison.OrdinalIgnoreCase) && !l.StartsWith(UiText.Bc()))
            { ghiDong.AppendLine(UiText.Bd() + token); coTo = true; continue; }
            ghiDong.AppendLine(raw);
        }
        // Keys that were absent are appended at the end, and the whole file is then written as
        // UTF-8 without a BOM.
        if (!coSv) ghiDong.AppendLine(UiText.BD() + server);
        if (!coTo) ghiDong.AppendLine(UiText.Bd() + token);
        File.WriteAllText(f, ghiDong.ToString(), new UTF8Encoding(false));
        Server = server.TrimEnd('/');
        Token = token;
        BiThuHoi = false; // nhập token mới ⇒ cho thử lại
    }

    public static bool GiongToken(string vao)
    {
        if (vao == null) return false;
        var chuan = vao.Replace(UiText.Be(), UiText.Empty2()).Replace(UiText.aL(), UiText.Empty2()).Trim();
        // After the two separators are removed and the string is trimmed, 48 hex digits pass, as
        // do 20 characters that all appear in UiText.BF() once upper-cased; a 21-character input
        // fails.
        if (chuan.Length == 48) { foreach (char c in chuan) if (!Uri.IsHexDigit(c)) return false; return true; }
        if (chuan.Length != 20) return false;
        var u = chuan.ToUpperInvariant();
        foreach (char c in u) if (UiText.BF().IndexOf(c) < 0) return false;
        return true;
    }

    public static string ChuanHoaToken(string vao)
    {
        // Same normalisation as GiongToken, without validation.
        return vao == null ? UiText.Empty2() : vao.Replace(UiText.Be(), UiText.Empty2()).Replace(UiText.aL(), UiText.Empty2()).Trim();
    }

    public static MiroviaKq Kiem(string server, string token, out string xuong, out string loi)
    {
        xuong = UiText.Empty2(); loi = UiText.Empty2();
        try
        {
            // The OR adds TLS 1.2 to the protocols already enabled for the whole process rather
            // than replacing them.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)System.Net.WebRequest.Create(server.TrimEnd('/') + UiText.Bf());
            // Connecting and reading each time out after 12 seconds.
            req.Method = UiText.BG(); req.Timeout = 12000; req.ReadWriteTimeout = 12000; req.UserAgent = UiText.Bg();
            if (!string.IsNullOrEmpty(MaMay))
            {
                req.Headers[UiText.BH()] = MaMay;
            }
            req.Headers[UiText.Bh()] = UiText.BI() + token;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                string body = DocBody(resp);
                if ((int)resp.StatusCode / 100 == 2)
                {
                    // A 2xx reply without the expected marker in its body still counts as Mang.
                    if (body.IndexOf(UiText.Bi(), StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        loi = UiText.BJ();
                        return MiroviaKq.Mang;
                    }
                    xuong = DocChuoi(body, UiText.Bj());
                    return MiroviaKq.Ok;                                        // dùng được
                }
                loi = UiText.BK() + ((int)resp.StatusCode).ToString();
                return MiroviaKq.Mang;
            }
        }
        catch (WebException we)
        {
            // With a response, 401 becomes TuChoi and any other code becomes Mang, with an extra
            // suffix for 404; without one (timeouts, name lookup) the WebException status name is
            // the error.
            var hr = we.Response as HttpWebResponse;
            if (hr != null)
            {
                int code = (int)hr.StatusCode;
                if (code == 401)
                {
                    string msg = UiText.Empty2();
                    // Errors while reading the 401 body are ignored, and the message is then built
                    // from the server address.
                    try { msg = DocChuoi(DocBody(hr), UiText.Bk()); } catch { }
                    loi = msg.Length > 0 ? msg : UiText.BL() + server + UiText.u();
                    return MiroviaKq.TuChoi;
                }
                loi = UiText.BK() + code + (code == 404 ? UiText.Bl() : UiText.Empty2()); return MiroviaKq.Mang;
            }
            loi = we.Status.ToString(); return MiroviaKq.Mang;
        }
        catch (Exception ex) { loi = ex.Message; return MiroviaKq.Mang; }
    }

    public static void KiemNgam(Action<MiroviaKq, string> xong)
    {
        // Without a token no thread starts and the callback is never called.
        if (!CoToken) return;
        new System.Threading.Thread(new System.Threading.ThreadStart(delegate {
            string x, e;
            MiroviaKq kq = Kiem(Server, Token, out x, out e);
            // Xuong changes only on Ok, and LoiCuoi is overwritten on every run. The callback runs
            // on this background thread, and its exceptions are swallowed.
            if (kq == MiroviaKq.Ok) Xuong = x;
            if (kq == MiroviaKq.TuChoi) BiThuHoi = true;
            LoiCuoi = e;
            try { xong(kq, e); } catch { }
        })) { IsBackground = true, Name = UiText.BM() }.Start();
    }

    static string DocBody(HttpWebResponse r)
    {
        try
        {
            using (var s = r.GetResponseStream())
            {
                if (s == null) return UiText.Empty2();
                // The body is cut to its first 1000 characters.
                using (var sr = new StreamReader(s, Encoding.UTF8)) { var t = sr.ReadToEnd(); return t.Length > 1000 ? t.Substring(0, 1000) : t; }
            }
        }
        catch { return UiText.Empty2(); }
    }

    static string DocChuoi(string body, string khoa)
    {
        // Builds the key pattern, then matches it case-insensitively, skips spaces and requires an
        // opening quote. Any mismatch returns an empty string.
        string kq = UiText.ai() + khoa + UiText.Bm();
        int i = body.IndexOf(kq, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return UiText.Empty2();
        i += kq.Length;
        while (i < body.Length && body[i] == ' ') i++;
        if (i >= body.Length || body[i] != '"') return UiText.Empty2();
        i++;
        var sb = new StringBuilder();
        // Copies up to the next unescaped quote; a backslash makes the next character literal, so
        // a\"b yields a"b and \n yields n.
        while (i < body.Length && body[i] != '"') { if (body[i] == '\\' && i + 1 < body.Length) i++; sb.Append(body[i]); i++; }
        return sb.ToString();
    }
}
