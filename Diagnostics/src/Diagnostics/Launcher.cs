/*
 * Starts the program. It checks the executable's signature first, then runs everything under a
 * crash monitor that is stopped in finally. Arguments are parsed into the shared Args, and one
 * option writes a system report and exits without showing any UI. Otherwise it starts error
 * reporting, optionally the app bootstrap, and then the Avalonia desktop lifetime. After the
 * window lifetime ends, it calls InstallGate.InstallDownloaded. Any exception is saved as an error
 * report and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Session;
using Avalonia;
using FlashTool;
using Rendering;

namespace Diagnostics;

internal static class Launcher
{
    public static CommandLineArgs Args;

    [STAThread]
    public static int Run(string[] A0)
    {
        // Returns 23 before the crash monitor starts.
        if (!SignatureVerifier.CheckExecutableSignature()) return 23;
        CrashReporter.StartCrashMonitor();
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Args = new CommandLineArgs(A0);
            // Either option sets InstallGate.Tat; the first option also skips AppBootstrap below.
            var lau = Args.HasOption(Resources.UiText.BEv()) || Args.HasOption(Resources.UiText.BEL());
            InstallGate.Tat = lau;
            TraceLog.Write(Resources.UiText.BFC());
            if (Args.HasOption(Resources.UiText.BFc()))
            {
                // Returns the report result directly, before error reporting or the UI starts.
                return SystemReport.SaveReport(Args.GetOption(Resources.UiText.BFc(), Resources.UiText.BFD()));
            }
            ErrorReporter2.Start();
            if (!Args.HasOption(Resources.UiText.BEv()))
                AppBootstrap.Start(A0);
            var hat = BuildAvaloniaApp();
            // This option makes the app start DPI-unaware on Win32.
            if (Args.HasOption(Resources.UiText.BFd()))
                hat = hat.With(new Win32PlatformOptions { DpiAwareness = Win32DpiAwareness.Unaware });
            var ketQua = hat.StartWithClassicDesktopLifetime(A0);
            InstallGate.InstallDownloaded();
            return ketQua;
        }
        catch (Exception ex)
        {
            CrashReporter.SaveErrorReport(Resources.UiText.BFE(), ex, Resources.UiText.Empty2(), true);
            throw;
        }
        finally
        {
            CrashReporter.StopCrashMonitor();
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Mirovia.Preview.App>().UsePlatformDetect().WithInterFont().LogToTrace();
}

/// <summary>Tham số dòng lệnh dạng cờ có tiền tố; cờ có thể kèm một giá trị ngay sau nó.</summary>
internal sealed class CommandLineArgs
{
    /// <summary>
    /// Flag names are matched ignoring case; a repeated flag keeps its last value.
    /// </summary>
    private readonly Dictionary<string, string> _d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public CommandLineArgs(string[] A0)
    {
        for (int i = 0; i < A0.Length; i++)
        {
            if (A0[i].StartsWith(Resources.UiText.BFe()))
            {
                // Drops the first two characters, which are taken as the prefix.
                var tay = A0[i].Substring(2);
                // The next argument becomes the value unless it is itself a flag. ++i consumes it,
                // so with arguments [flag a, v, flag b], a maps to v and b maps to empty.
                var muoi = i + 1 < A0.Length && !A0[i + 1].StartsWith(Resources.UiText.BFe()) ? A0[++i] : Resources.UiText.Empty2();
                this._d[tay] = muoi;
            }
        }
    }

    public bool HasOption(string A0) => this._d.ContainsKey(A0);

    /// <summary>Giá trị của cờ; cờ vắng hoặc không kèm giá trị thì trả giá trị mặc định.</summary>
    public string GetOption(string A0, string A3) => this._d.TryGetValue(A0, out var A4) && A4.Length > 0 ? A4 : A3;
}
