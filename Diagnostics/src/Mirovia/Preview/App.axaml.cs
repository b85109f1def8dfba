/*
 * Starts the Avalonia app: loads markup and theme, lets a launch option pick a dark or light
 * variant, then hooks global exception handling and builds the desktop main window, reporting any
 * recovered crash once it opens.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using FlashTool;
using Diagnostics;
using Resources;

namespace Mirovia.Preview
{
    public class App : Avalonia.Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            AppSetup.ApplyTheme(this);
            // Without launch arguments the fallback value matches neither branch, so the variant
            // set earlier stays.
            string theme = Launcher.Args != null ? Launcher.Args.GetOption(UiText.BcV(), UiText.Empty2()) : UiText.Empty2();
            if (theme == UiText.aMd()) RequestedThemeVariant = ThemeVariant.Dark;
            else if (theme == UiText.Bcv()) RequestedThemeVariant = ThemeVariant.Light;
            TraceLog.Write(UiText.BcW());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Runs before the main window is constructed.
            ErrorReporter.HookGlobalExceptions();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                if (CrashReporter.RecoveryDetected)
                {
                    // Waits for Opened so the dialog has a shown owner; the message suffix depends
                    // on whether a report id was recovered.
                    mainWindow.Opened += async (_, _) => await MessageDialog.ShowReportAsync(desktop.MainWindow, UiText.BQj(), UiText.BQK() + (string.IsNullOrEmpty(CrashReporter.RecoveredReportId) ? UiText.BQL() : UiText.BQk()), CrashReporter.RecoveredReportId);
                }
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
