using System.Diagnostics;
using System.Reflection;
using App.Session;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Diagnostics;
using FlashTool;
using Mirovia.Preview;
using Rendering;
using Views;
using Xunit;
using UiText = Resources.UiText;
using static Diagnostics.Tests.AppHost;

namespace Diagnostics.Tests;

/// <summary>
/// About, permanent reset, the Home licence card and saved settings, through the
/// program's own MainWindow and ConnectionView on an Avalonia UI thread of this file's own.
/// </summary>
public sealed class HomeResetTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
    private readonly string _cwd = Environment.CurrentDirectory;
    private Process _server;

    public HomeResetTests()
    {
        Directory.CreateDirectory(_tmp);
        SessionConfig.DuongFile = Path.Combine(_tmp, "settings.json");
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        if (_server != null) { try { _server.Kill(); _server.WaitForExit(); } catch { } }
        try { Directory.Delete(_tmp, true); } catch { }
    }

    private static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    private static void Call(object o, string handler) => o.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new object[] { null, null });

    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static MainWindow Start() { var w = new MainWindow { WindowState = WindowState.Normal, Width = 900, Height = 700 }; w.Show(); return w; }

    // About on Home opens HelpView; its back button returns to Home.
    [Fact]
    public void About_OpensHelpView_AndBackReturnsHome()
    {
        Ui(() =>
        {
            MainWindow w = Start();
            var home = Assert.IsType<ConnectionView>(w.Than.Content);
            Call(home, "OnAboutReleased");
            var help = Assert.IsType<HelpView>(w.Than.Content);
            Assert.Equal(UiText.HelpTabKey(), w.TenManHien);
            Click(help.GetLogicalDescendants().OfType<Button>().First());
            Assert.Same(home, w.Than.Content);
            Assert.Equal(UiText.HomeTabKey(), w.TenManHien);
            w.Close();
        });
    }

    // An empty code is refused before any request; a typed code reaches the licence
    // stand-in, is refused, and the Home card shows the refusal.
    [Fact]
    public void HomeActivation_EmptyCodeRefusedLocally_TypedCodeRefusedByServer()
    {
        string log = Path.Combine(_tmp, "requests.log");
        _server = SettingsLicenceTests.StartServer("licence_server.py", _tmp, "", out string url);
        File.WriteAllText(SessionConfig.DuongFile, "{\"Server\":\"" + url + "\"}");

        MainWindow w = null; ConnectionView home = null;
        string empty = Ui(() =>
        {
            w = Start();
            home = (ConnectionView)w.Than.Content;
            Get<TextBox>(home, "_oMa").Text = "  ";
            Call(home, "OnActivateClick");
            return Get<TextBlock>(home, "_khLoi").Text;
        });
        Assert.Equal(DialogLabels2.ChuaDanMa, empty);
        Assert.False(File.Exists(log));

        Ui(() => { Get<TextBox>(home, "_oMa").Text = "ABCD-1234"; Call(home, "OnActivateClick"); });
        for (int i = 0; i < 100 && Ui(() => Get<bool>(home, "_dangKiem")); i++) Thread.Sleep(50);
        Ui(() =>
        {
            var card = Get<TextBlock>(home, "_khLoi");
            Assert.True(card.IsVisible);
            Assert.Equal(DialogLabels2.AppendSuffix("refused"), card.Text);   // the stand-in's refusal
            Assert.Equal(MessageLevel.Do, Get<MessageLevel>(home, "_mucLoi"));
            w.Close();
        });
        Assert.Single(File.ReadAllLines(log));
        Assert.False(CanBridge.DuocChay);
    }

    // Theme and research mode chosen on Home are saved and read back at the next start.
    [Fact]
    public void HomeThemeAndResearchMode_SavedAndReadBackAtNextStart()
    {
        CommandLineArgs args = Launcher.Args;
        Launcher.Args = new CommandLineArgs(new string[0]);   // a theme option would override the saved choice
        try
        {
            Ui(() =>
            {
                MainWindow w = Start();
                var home = (ConnectionView)w.Than.Content;
                Click(Get<Button[]>(home, "_gd")[(int)ThemeMode.Toi]);
                Click(Get<Button>(home, "_nghienCuu"));
                w.Close();
                Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
            });
            // The next start: the process's values are the defaults again, the file holds the choice.
            SessionConfig.GiaoDien = ThemeMode.Sang; SessionConfig.NghienCuu = false;
            Ui(() =>
            {
                Application.Current.RequestedThemeVariant = ThemeVariant.Light;
                MainWindow w = Start();
                var home = (ConnectionView)w.Than.Content;
                Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
                Assert.True(Get<bool>(home, "_nangCaoMo"));
                Assert.True(SessionConfig.NghienCuu);
                w.Close();
            });
        }
        finally { Ui(() => Application.Current.RequestedThemeVariant = ThemeVariant.Light); SessionConfig.NghienCuu = false; Launcher.Args = args; }
    }

    // Permanent reset reads the device from the stand-in adapter and sends the
    // hard reset to the chosen module over the driver's ISO 15765 channel.
    [Fact]
    public void PermanentReset_ReadsDevice_SendsHardResetAndShowsTheAnswer()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;   // the Windows folder under Mono
        Assert.Equal(new byte[] { 0x01, 0x18, 0xDA, 0x3D, 0xF1, 0x00, 0x11, 0x01 }, PermanentResetDialog.BuildRequest(0x3D));
        Assert.Throws<InvalidOperationException>(() => DeviceLocator.GetDeviceOrThrow("STUB1939", 2));
        byte[] device = DeviceLocator.GetDeviceOrThrow("STUB1939", 1);
        using var dialog = new PermanentResetDialog(device, 1, 0x01);
        Assert.Equal("51-01", dialog.Send());
    }

    // Classic mode through the Flash view. Behind the licence the view refuses and
    // undoes classic mode; past the check (the host's permission taken as passed) the view starts
    // the stand-in program, shows its status in the classic parts, and leaves it cleanly.
    [Fact]
    public void ClassicMode_RefusedBehindLicence_PastTheCheckStartsAndLeavesTheProgram()
    {
        var alerts = new List<string>();
        MaxxforceHostView.OnAlert = alerts.Add;
        try
        {
            Ui(() =>
            {
                MainWindow w = Start();
                var view = new MaxxforceHostView(w);
                Assert.Null(view.RunHostAction(true));
                Assert.False(view.Panel.CheDoClassic);
                var host = Get<MelviRo.Maxxforce.Navkal.MiroviaMaxxforceHost>(view, "_maxx");
                Assert.False(host.Running);
                Assert.Equal(VoChuoi.PhienCh.MayCoTthLoi + new UnauthorizedAccessException().Message, Assert.Single(alerts));

                typeof(MelviRo.Maxxforce.Navkal.MiroviaMaxxforceHost).GetField("permission", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, (Func<bool>)(() => true));
                Assert.Null(view.RunHostAction(true));
                Assert.True(view.Panel.CheDoClassic && host.Running);
                for (int i = 0; i < 300 && host.Status == ""; i++) Thread.Sleep(50);
                Assert.Equal("active " + SessionConfig.DuongFile, host.Status);
                Assert.Null(view.RunHostAction(false));
                Assert.False(view.Panel.CheDoClassic || host.Running);
                Assert.Single(alerts);
                w.Close();
            });
        }
        finally
        {
            MaxxforceHostView.OnAlert = null;
            // The view's WinForms pump (one static timer on this UI thread) ends with the test, so that
            // WinForms tests on other threads do not race it for Mono's X queue.
            WinFormsPump(false);
        }
    }
}
