using System.Diagnostics;
using System.Reflection;
using App.Session;
using FlashTool;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>Settings, licence, update and crash reporting, against the stand-in servers in
/// stubs/servers on 127.0.0.1. No token or licence is made: the licence stand-in refuses everything.</summary>
public sealed class SettingsLicenceTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _servers = new();

    public SettingsLicenceTests()
    {
        Directory.CreateDirectory(_tmp);
        SessionConfig.DuongFile = Path.Combine(_tmp, "settings.json");
    }

    public void Dispose()
    {
        foreach (var p in _servers) { try { p.Kill(); p.WaitForExit(); } catch { } }
        try { Directory.Delete(_tmp, true); } catch { }
    }

    /// <summary>Starts a stand-in server and returns its address.</summary>
    private string Start(string script, string dir, string extra = "")
    {
        _servers.Add(StartServer(script, dir, extra, out string url));
        return url;
    }

    /// <summary>Starts a stand-in server of stubs/servers on a free port of this machine; url is its address.</summary>
    internal static Process StartServer(string script, string dir, string extra, out string url)
    {
        string d = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs", "servers"))) d = Path.GetDirectoryName(d)!;
        Directory.CreateDirectory(dir);
        var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(d, "stubs", "servers", script)}\" --dir \"{dir}\" {extra}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        url = "http://127.0.0.1:" + p.StandardOutput.ReadLine()!.Split(' ')[1];
        return p;
    }

    private void WriteSettings(string json) { File.WriteAllText(SessionConfig.DuongFile, json); SessionConfig.LoadSettings(); }

    private static int Lines(string file) => File.Exists(file) ? File.ReadAllLines(file).Length : 0;

    [Fact]
    public void LicenceActivation_TypedCodeReachesStandInAndIsRefused()
    {
        string dir = Path.Combine(_tmp, "lic"), log = Path.Combine(dir, "requests.log");
        WriteSettings("{\"Server\":\"" + Start("licence_server.py", dir) + "\"}");
        string token = string.Concat(Enumerable.Repeat("1234567890", 5)).Substring(0, 48);

        Assert.False(CanBridge.a(token));
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.A(SessionConfig.Server, token, out _, out string error));
        Assert.NotEqual("", error);
        Assert.Equal(1, Lines(log));
        Assert.True(CanBridge.BiThuHoi);
        Assert.False(CanBridge.DuocChay);

        // Any other typed code is a pairing code; pairing is refused as well.
        Assert.True(CanBridge.a("ABCD-1234"));
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.B("ABCD-1234", "pc", out string got, out _));
        Assert.Equal("", got);
        Assert.Equal(2, Lines(log));
    }

    [Fact]
    public void LicenceRules_EmptyCodeRefusedBeforeAnyRequest_AndRefusalKeepsEverythingClosed()
    {
        string dir = Path.Combine(_tmp, "lic"), log = Path.Combine(dir, "requests.log");
        WriteSettings("{\"Server\":\"" + Start("licence_server.py", dir) + "\"}");

        Assert.False(CanBridge.a("  "));
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.B("   ", "pc", out _, out _));
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.A(SessionConfig.Server, "", out _, out _));
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.a(SessionConfig.Server, "", out _, out _));
        Assert.Equal(0, Lines(log));

        // Renew and revoke go to the server and are refused; nothing runs, no server feature is on.
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.a(SessionConfig.Server, "abc", out string tokenMoi, out _));
        Assert.Equal("", tokenMoi);
        Assert.Equal(CanBridge.bhb.TuChoi, CanBridge.A(SessionConfig.Server, "abc", out string _));
        Assert.Equal(2, Lines(log));
        Assert.False(CanBridge.DuocChay);
        AppBootstrap.ApplyServerSettings();
        Assert.False(AppBootstrap.IsRunEnabled("standardH55EcmRecovery"));

        // No server at all is a network failure, not a licence.
        Assert.Equal(CanBridge.bhb.Mang, CanBridge.a("http://127.0.0.1:1", "abc", out _, out _));
        Assert.False(CanBridge.DuocChay);
    }

    [Fact]
    public void UpdateCheck_FindsNewerRelease_DownloadsWithProgress_InstallsAfterExit()
    {
        string rel = Path.Combine(_tmp, "releases"), app = Path.Combine(_tmp, "app");
        Directory.CreateDirectory(rel); Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "readme.txt"), "old");
        string src = Path.Combine(_tmp, "readme.txt");
        File.WriteAllText(src, new string('n', 200000));
        foreach (string v in new[] { "0.0.1", "99.1.0" })
            Process.Start(new ProcessStartInfo("python3", $"-m zipfile -c \"{Path.Combine(rel, "Diagnostics-" + v + ".zip")}\" \"{src}\"") { UseShellExecute = false })!.WaitForExit();
        WriteSettings("{\"MayCapNhat\":\"" + Start("update_server.py", rel) + "\"}");

        InstallGate.Kiem(SessionConfig.Token);
        for (int i = 0; i < 200 && (InstallGate.TrangThai == InstallGate.Ket.DangKiem || InstallGate.TrangThai == InstallGate.Ket.DangTai); i++) Thread.Sleep(100);
        Assert.Equal(InstallGate.Ket.SanSang, InstallGate.TrangThai);
        Assert.Equal("99.1.0", InstallGate.PhienBanMoi);
        Assert.Equal(100, InstallGate.TienDo);

        InstallGate.ThuMucCai = app;
        InstallGate.InstallDownloaded();
        Assert.Equal(200000, File.ReadAllText(Path.Combine(app, "readme.txt")).Length);
        Assert.Equal(InstallGate.Ket.ChuaKiem, InstallGate.TrangThai);
    }

    [Fact]
    public void CrashReport_WrittenThenRecoveryDetectedAtNextStart_UploadStaysBehindLicence()
    {
        CrashReporter.Root = Path.Combine(_tmp, "reports");
        string posted = Path.Combine(_tmp, "posted");
        SessionConfig.MayBaoLoi = Start("report_server.py", posted);
        var timer = typeof(CrashReporter).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static)!;

        CrashReporter.StartCrashMonitor();
        string id = CrashReporter.SaveErrorReport("crash", new InvalidOperationException("boom"), "", true);
        Assert.NotEqual("", id);
        CrashReporter.StopCrashMonitor();

        timer.SetValue(null, null); // the next start, in this process
        CrashReporter.StartCrashMonitor();
        Assert.True(CrashReporter.RecoveryDetected);
        Assert.NotEqual("", CrashReporter.RecoveredReportId);
        CrashReporter.StopCrashMonitor();

        CrashReporter.UploadPendingReports();
        Assert.Empty(Directory.GetFiles(posted));
        Assert.Equal(2, Directory.GetFiles(CrashReporter.Root, "*" + Resources.UiText.MQ()).Length);
    }

    [Fact]
    public void ReportRedactionAndSizeLimits()
    {
        CrashReporter.Root = Path.Combine(_tmp, "reports");
        SessionConfig.Token = "s3cr3t-value";
        try
        {
            Assert.DoesNotContain("s3cr3t-value", CrashReporter.RedactSensitiveText("x S3CR3T-value y"));
            Assert.Equal(24000, CrashReporter.RedactSensitiveText(new string('a', 30000)).Length);
            // Three fields of 24000 characters make a report over the 60000-byte limit: not written.
            Assert.Equal("", CrashReporter.SaveErrorReport(new string('c', 30000), new Exception(new string('m', 30000)), new string('d', 30000)));
            Assert.Empty(Directory.GetFiles(CrashReporter.Root, "*" + Resources.UiText.MQ()));
        }
        finally { SessionConfig.Token = ""; }
    }

    [Fact]
    public void Settings_ThemeAndResearchModeSavedAndReadBackAtNextStart()
    {
        WriteSettings("{\"Other\":\"kept\"}");
        SessionConfig.SetTheme(ThemeMode.Toi);
        SessionConfig.SetResearchMode(true);
        SessionConfig.GiaoDien = ThemeMode.Sang; SessionConfig.NghienCuu = false;

        SessionConfig.LoadSettings();
        Assert.Equal(ThemeMode.Toi, SessionConfig.GiaoDien);
        Assert.True(SessionConfig.NghienCuu);
        Assert.Contains("kept", File.ReadAllText(SessionConfig.DuongFile));

        File.WriteAllText(SessionConfig.DuongFile, "{not json");
        SessionConfig.LoadSettings();
        Assert.Equal(ThemeMode.Sang, SessionConfig.GiaoDien);
    }

    [Fact]
    public void SessionGate2_HasOneOwnerAtATime()
    {
        Assert.False(SessionGate2.SetWriteOpen(true));
        Assert.True(SessionGate2.TryOpenRead(out _));
        Assert.False(SessionGate2.CheckIdle(out string owner));
        Assert.NotEqual("", owner);
        Assert.False(SessionGate2.TryOpenRead(out _));
        Assert.True(SessionGate2.SetWriteOpen(true));
        Assert.True(SessionGate2.FlashDangGhi);
        SessionGate2.EndSession();
        Assert.False(SessionGate2.FlashDangGhi);

        SessionGate2.RegenerationSession = true;
        try { Assert.False(SessionGate2.TryOpenRead(out string why)); Assert.NotEqual("", why); }
        finally { SessionGate2.RegenerationSession = false; }
        Assert.True(SessionGate2.CheckIdle(out _));
    }

    [Fact]
    public void SessionPackage_QueuedAtClose_IsPostedWithItsHeaders_AndStaysPendingWhenRefused()
    {
        string dir = Path.Combine(_tmp, "lic"), name = "session_20240101_000000_abcdef", pack = Path.Combine(_tmp, name + Resources.UiText.BP());
        SessionConfig.StartSession(Start("licence_server.py", dir), "abc", "", "");   // a token stored, the settings' server
        MelviRo.Lic.MiroviaGui.RootDirectory = _tmp;
        File.WriteAllText(pack, "pk");
        try
        {
            Assert.True(MelviRo.Lic.MiroviaGui.XepHang(pack, "1XKYD49X0RJ123456", name));   // as the panel's close handler queues it
            MelviRo.Lic.MiroviaGui.MotLuot();
            string request = Assert.Single(File.ReadAllLines(Path.Combine(dir, "requests.log")));
            Assert.StartsWith(Resources.UiText.BU() + " " + Resources.UiText.Bt() + " ", request);
            foreach (var (header, value) in new[] { (Resources.UiText.BV(), "1XKYD49X0RJ123456"), (Resources.UiText.Bv(), name), (Resources.UiText.BW(), Environment.MachineName) })
                Assert.Contains("\"" + header + "\": \"" + value + "\"", request);
            Assert.Equal(1, MelviRo.Lic.MiroviaGui.SoDangCho);   // refused with 401: it stays pending
        }
        finally { SessionConfig.SignOut(); }
    }
}
