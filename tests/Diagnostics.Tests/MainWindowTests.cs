using System.Runtime.InteropServices;
using App.Session;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Mirovia.Preview;
using Resources;
using Views;
using Xunit;
using static Diagnostics.Tests.AppHost;

namespace Diagnostics.Tests;

/// <summary>The main window as App builds it (AppHost), behind the signature check.</summary>
public class MainWindowTests
{
    private static string Opt(string key) => UiText.BFe() + key;

    private static bool WaitFor(Func<bool> ok, int ms = 15000)
    {
        for (var t = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < t; Thread.Sleep(100))
            if (Ui(ok)) return true;
        return false;
    }

    [Fact]
    public void OpensOnHomeWithItsBarAndTheToolbarSwitchesTheme()
    {
        MainWindow w = Main;
        Ui(() =>
        {
            Assert.True(w.IsVisible);
            Assert.Equal(UiText.HomeTabKey(), w.TabDangChon);
            Assert.IsType<ConnectionView>(w.Than.Content);
            Assert.Equal(UiText.AppTitle(), w.Title);
            Assert.Equal(UiText.VersionPrefix() + PhienBanApp.VersionText, w.NhanBan.Text);
            Assert.Equal(new[] { UiText.HomeTabKey(), UiText.FlashTabKey() }, w.HangTab.Children.OfType<RadioButton>().Where(r => r.IsVisible).Select(r => (string)r.Tag!));
            Assert.False(string.IsNullOrEmpty(w.ChipChu.Text));
            Assert.Equal(ThemeVariant.Dark, StartTheme);   // the theme option of AppHost
            for (int i = 0; i < 2; i++)
            {
                bool dark = w.ActualThemeVariant == ThemeVariant.Dark;
                w.ActionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Assert.Equal(dark ? ThemeVariant.Light : ThemeVariant.Dark, w.ActualThemeVariant);
                Assert.Equal(dark, w.ActionIcon.Fill != null);   // the light icon is filled, the dark one stroked
            }
        });
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr d);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr p);

    /// <summary>Whether X window <paramref name="w"/> lies inside <paramref name="top"/>.</summary>
    private static bool InsideOf(IntPtr w, IntPtr top)
    {
        IntPtr d = XOpenDisplay(IntPtr.Zero);
        try
        {
            while (XQueryTree(d, w, out IntPtr root, out IntPtr parent, out IntPtr children, out _) != 0)
            {
                if (children != IntPtr.Zero) XFree(children);
                if (parent == top) return true;
                if (parent == root || parent == IntPtr.Zero) return false;
                w = parent;
            }
            return false;
        }
        finally { XCloseDisplay(d); }
    }

    private static void ShowFlash(MainWindow w)
    {
        // What MainWindow does once the Flash tab's licence check (InitializeAsync) passes.
        OpenScreen(w, UiText.FlashTabKey());
        typeof(MainWindow).GetMethod("NutFlash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, null);
    }

    [Fact]
    public void FlashTabShowsTheWinFormsPanelInsideTheWindowAndKeepsIt()
    {
        MainWindow w = Main;
        IntPtr top = Ui(() => w.TryGetPlatformHandle()!.Handle);
        Ui(() => ShowFlash(w));
        WinFormsPump(true);
        try
        {
            var view = Ui(() => Assert.IsType<MaxxforceHostView>(w.Than.Content));
            IntPtr panel = Ui(() => view.HostPanel.Handle);
            Assert.True(WaitFor(() => InsideOf(panel, top) && view.Panel.Visible && view.HostPanel.Width > 400));

            Ui(() => w.SelectTab(UiText.HomeTabKey()));
            Ui(() => Assert.IsType<ConnectionView>(w.Than.Content));
            Assert.True(WaitFor(() => !InsideOf(panel, top)));
            Ui(() => ShowFlash(w));
            Ui(() => Assert.Same(view, w.Than.Content));
            Ui(() => Assert.Equal(panel, view.HostPanel.Handle));
            Assert.True(WaitFor(() => InsideOf(panel, top)));
        }
        finally
        {
            Ui(() => w.SelectTab(UiText.HomeTabKey()));
            WinFormsPump(false);
        }
    }

    [Fact]
    public void TraceAndReplayOptionsReachANewWindow()
    {
        string trace = Path.GetTempFileName(), rec = Directory.CreateDirectory(trace + ".rec").FullName;
        File.Delete(trace);
        File.WriteAllText(Path.Combine(rec, UiText.DataMarkerFile()), "");
        CommandLineArgs before = Launcher.Args;
        MainWindow? w = null;
        try
        {
            Ui(() =>
            {
                Launcher.Args = new CommandLineArgs(new[] { Opt(UiText.TraceFileArg()), trace, Opt(UiText.SessionFileArg()), rec });
                w = new MainWindow();
                w.Show();
            });
            Assert.True(WaitFor(() => !w!.IsVisible && File.Exists(trace)));
        }
        finally { Ui(() => Launcher.Args = before); }
        string text = File.ReadAllText(trace);
        Assert.True(text.IndexOf(UiText.TraceStartup()) < text.IndexOf(UiText.TraceFirstFrame()));
        Assert.Contains(UiText.WorkingSetLabel(), text);
        Assert.Equal(UiText.Bel(), w!.Phien.TrangThai);   // the recorded folder was loaded
    }

    [Fact]
    public void RenderChecksWriteTheirResults()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "render-" + Guid.NewGuid().ToString("N"))).FullName;
        // The checks take the window's content over (the program exits after them): a window of their own.
        Ui(() =>
        {
            var theme = Avalonia.Application.Current!.RequestedThemeVariant;
            var w = new MainWindow();
            w.Show();
            RenderChecks.RunChecks(w, dir);
            w.Close();
            Avalonia.Application.Current.RequestedThemeVariant = theme;
        });
        string[] lines = File.ReadAllLines(Path.Combine(dir, UiText.BFA()));
        Assert.Equal(UiText.BFa() + (lines.Length - 1), lines.Last());
        Assert.All(lines.Take(lines.Length - 1), l => Assert.StartsWith(UiText.BFb(), l));
    }

    [Fact]
    public void SystemReportListsTheStandInDriverReadFromTheDriver()
    {
        string cwd = Environment.CurrentDirectory, file = Path.GetTempFileName();
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        try { Assert.Equal(0, SystemReport.SaveReport(file)); }
        finally { Environment.CurrentDirectory = cwd; }
        string r = File.ReadAllText(file);
        Assert.Contains(UiText.BFI() + "STUB1939" + UiText.nb() + "RP1210 stand-in adapter", r);
        Assert.Contains(UiText.BFJ() + "1" + UiText.aLv() + "Simulated J1939 bus", r);
        Assert.Contains(UiText.BFj() + "J1939" + UiText.aL(), r);
        Assert.Contains(UiText.BFL() + "1" + UiText.u() + "0" + UiText.BFl() + "3" + UiText.u() + "0", r);
        Assert.DoesNotContain(UiText.BFm(), r);   // no export missing
    }

    [Fact]
    public void CloseAsksFirstWhileFlashOrRegenerationHoldsTheSession()
    {
        var said = new List<string>();
        MainWindow w = null!;
        Ui(() =>
        {
            MainWindow.LogWriter = said.Add;
            MaxxforceHostView.OnAlert = said.Add;
            w = new MainWindow();
            w.Show();
            ShowFlash(w);
        });
        try
        {
            SessionGate2.RegenerationSession = true;
            Ui(() => w.Close());
            Assert.True(Ui(() => w.IsVisible));
            SessionGate2.RegenerationSession = false;
            Assert.True(SessionGate2.TryOpenRead(out _) && SessionGate2.SetWriteOpen(true));
            Ui(() => w.Close());
            Assert.True(Ui(() => w.IsVisible));
            Assert.Equal(2, said.Count);
            SessionGate2.EndSession();
            Ui(() => w.Close());
            Assert.False(Ui(() => w.IsVisible));
        }
        finally
        {
            SessionGate2.RegenerationSession = false;
            SessionGate2.EndSession();
            MainWindow.LogWriter = null;
            MaxxforceHostView.OnAlert = null;
            WinFormsPump(false);
        }
    }

    [Fact]
    public void ErrorInAHandlerReachesTheErrorDialogAndTheLog()
    {
        string marker = "handler failed " + Guid.NewGuid().ToString("N");
        int before = ErrorReporter.SoLan;
        EventHandler<RoutedEventArgs> boom = (s, e) => throw new InvalidOperationException(marker);
        Ui(() => Main.ActionButton.Click += boom);
        try
        {
            Dispatcher.UIThread.Post(() => Main.ActionButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
            Assert.True(WaitFor(() => OpenWindows.OfType<MessageDialog>().Any(d => d.MessageText.Text!.Contains(marker))));
        }
        finally { Ui(() => Main.ActionButton.Click -= boom); }
        Assert.True(ErrorReporter.SoLan > before);
        Assert.Contains(marker, File.ReadAllText(ErrorReporter.DuongFile));
        // The posted call's task also reports the error once collected; let that happen here.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Settle();
        Ui(() => { foreach (var d in OpenWindows.OfType<MessageDialog>().ToList()) d.Close(); });
    }

    [Fact]
    public void ErrorInAWinFormsHandlerOpensTheErrorDialogAndSavesItsReport()
    {
        // Letters that the report's redaction must leave as they are.
        string marker = "MainWindow Message lz Mb Mc Md Me " + Guid.NewGuid().ToString("N");
        MainWindow w = Main;
        System.Windows.Forms.Button boom = null!;
        Ui(() =>
        {
            ShowFlash(w);
            boom = new System.Windows.Forms.Button();
            bool thrown = false;
            boom.Paint += (s, e) => { if (!thrown) { thrown = true; throw new InvalidOperationException(marker); } };
            ((MaxxforceHostView)w.Than.Content!).Panel.Controls.Add(boom);
        });
        WinFormsPump(true);
        try
        {
            // The button paints from the WinForms queue that the window pumps; ErrorReporter2.Start ran in
            // AppHost. While the modal dialog is open the UI thread is inside it, so the test waits
            // here and reaches the dialog through its own queue.
            System.Windows.Forms.Form dialog = null!;
            Assert.True(SpinWait.SpinUntil(() => (dialog = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Text == UiText.BGn())!) != null, 15000));
            string[] Reports() => Directory.GetFiles(FlashTool.CrashReporter.Root).Where(f => File.ReadAllText(f).Contains(marker)).ToArray();
            Assert.Single(Reports());
            var controls = new List<System.Windows.Forms.Control> { dialog };
            for (int i = 0; i < controls.Count; i++) controls.AddRange(controls[i].Controls.Cast<System.Windows.Forms.Control>());
            System.Windows.Forms.Button Button(string text) => controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == text);
            dialog.Invoke(new Action(() => { controls.OfType<System.Windows.Forms.TextBox>().Single(b => !b.ReadOnly).Text = "note"; Button(UiText.BGD()).PerformClick(); }));
            Assert.True(SpinWait.SpinUntil(() => Reports().Count(f => File.ReadAllText(f).Contains("note")) == 1, 15000));
            dialog.Invoke(new Action(Button(UiText.BGd()).PerformClick));
            Assert.True(SpinWait.SpinUntil(() => dialog.IsDisposed, 15000));
        }
        finally
        {
            // A box left open (the dialog or its fallback) is closed through its own queue first.
            foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal).ToList()) f.Invoke(new Action(f.Close));
            Ui(() => { boom.Dispose(); w.SelectTab(UiText.HomeTabKey()); });
            WinFormsPump(false);
        }
    }

    [Fact]
    public void TabSelectionGuards()
    {
        MainWindow w = Main;
        var alerts = new List<string>();
        MaxxforceHostView.OnAlert = alerts.Add;
        try
        {
            // Keys without a screen of their own land on Home.
            Ui(() => w.SelectTab(UiText.DashboardTabKey()));
            Assert.Equal(UiText.HomeTabKey(), Ui(() => w.TenManHien));
            // The Flash tab stays behind the licence: refused, it returns to the tab before.
            Ui(() => w.SelectTab(UiText.FlashTabKey()));
            Assert.True(WaitFor(() => w.TabDangChon == UiText.HomeTabKey() && w.TenManHien == UiText.HomeTabKey()));
            Assert.Single(alerts);
            Assert.False(SessionGate2.FlashDangMo);
        }
        finally { MaxxforceHostView.OnAlert = null; }
    }

    [Fact]
    public void WindowOptionsParse()
    {
        Ui(() =>
        {
            Assert.Equal(1200, Main.Width);
            Assert.Equal(WindowStartupLocation.CenterScreen, Main.WindowStartupLocation);
            CommandLineArgs before = Launcher.Args;
            try
            {
                foreach (var size in new[] { "1200", "wide x 800", "x" })
                {
                    Launcher.Args = new CommandLineArgs(new[] { Opt(UiText.WindowSizeArg()), size, Opt(UiText.IntervalArg()), "2.5" });
                    Assert.Equal(WindowState.Maximized, new MainWindow().WindowState);
                }
                Assert.Equal(2.5, MainWindow.ReadIntervalSeconds());
                Launcher.Args = new CommandLineArgs(new[] { Opt(UiText.IntervalArg()), "0.5" });
                Assert.Equal(10, MainWindow.ReadIntervalSeconds());
            }
            finally { Launcher.Args = before; }
        });
    }
}
