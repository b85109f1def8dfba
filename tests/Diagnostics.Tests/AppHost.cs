using System.Text;
using App.Session;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Mirovia.Preview;
using Resources;

[assembly: Xunit.TestCollectionOrderer("Diagnostics.Tests.WindowTestsLast", "Diagnostics.Tests")]

namespace Diagnostics.Tests;

/// <summary>
/// Runs the classes that drive the Avalonia main window last: its UI thread pumps Mono's WinForms
/// queue, which must not run beside the WinForms tests' own threads.
/// </summary>
public sealed class WindowTestsLast : Xunit.ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains(nameof(MainWindowTests)) || c.DisplayName.Contains(nameof(HomeResetTests))).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
}

/// <summary>
/// One Avalonia UI thread for the whole test run: Launcher.Run's work after the signature check
/// (arguments, WinForms error hook, bootstrap), then the app with a desktop lifetime, whose
/// App.OnFrameworkInitializationCompleted builds MainWindow. Options: window 1200x800, dark theme.
/// </summary>
internal static class AppHost
{
    internal static readonly string[] Args = { UiText.BFe() + UiText.WindowSizeArg(), "1200x800", UiText.BFe() + UiText.BcV(), UiText.aMd() };
    private static ClassicDesktopStyleApplicationLifetime _desktop = null!;

    static AppHost()
    {
        // The UI thread touches no static of this class: it would wait for this constructor.
        using var ready = new ManualResetEventSlim();
        string[] args = Args;
        ClassicDesktopStyleApplicationLifetime? desktop = null;
        ThemeVariant? theme = null;
        var t = new Thread(() =>
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Launcher.Args = new CommandLineArgs(args);
            ErrorReporter2.Start();
            AppBootstrap.Start(args);
            desktop = new ClassicDesktopStyleApplicationLifetime { Args = args, ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown };
            Launcher.BuildAvaloniaApp().SetupWithLifetime(desktop);
            desktop.MainWindow!.Show();
            theme = desktop.MainWindow.ActualThemeVariant;
            ready.Set();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        _desktop = desktop!;
        StartTheme = theme!;
    }

    /// <summary>The main window's theme right after start.</summary>
    internal static ThemeVariant StartTheme { get; }

    internal static MainWindow Main => (MainWindow)_desktop.MainWindow!;

    internal static IReadOnlyList<Window> OpenWindows => _desktop.Windows;

    internal static T Ui<T>(Func<T> f) => Dispatcher.UIThread.Invoke(f);

    internal static void Ui(Action a) => Dispatcher.UIThread.Invoke(a);

    /// <summary>Lets the UI thread (and the WinForms pump it runs) work for a while.</summary>
    internal static void Settle(int ms = 600)
    {
        Thread.Sleep(ms);
        Ui(() => Dispatcher.UIThread.RunJobs());
    }

    /// <summary>
    /// Turns the WinForms pump of the embedded panels on or off. Off after a test, so it does not
    /// pump WinForms on this thread while other tests run WinForms on theirs.
    /// </summary>
    internal static void WinFormsPump(bool on) => Ui(() =>
    {
        var pump = (DispatcherTimer?)typeof(WinFormsNativeHost).GetField("_bomWinForms", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null);
        if (pump != null) pump.IsEnabled = on;
    });

    /// <summary>What MainWindow does once a tab's checks pass (private OpenScreen).</summary>
    internal static void OpenScreen(MainWindow w, string key) =>
        typeof(MainWindow).GetMethod("OpenScreen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, new object[] { key });
}
