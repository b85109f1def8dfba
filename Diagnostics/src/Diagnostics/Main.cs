/*
 * Runs a scripted UI-responsiveness benchmark against the main window, builds a text report of the
 * runtime and driver libraries, and shows a finished test's result in a panel. BenchmarkRunner
 * either hands off to RenderChecks, or loads a session, cycles through tabs and, per tab, measures
 * how long Input-priority posts wait on the UI dispatcher while sampling CPU time and GC counters.
 * It writes JSON as it goes and ends the process itself. SystemReport lists driver configs and can
 * load each driver library to read versions. ResultPanel builds its controls once and refills them
 * in ShowResult only when a composed key changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Session;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Diagnostics;
using FlashTool;
using Rendering;
using Resources;

namespace Diagnostics
{
    internal static class BenchmarkRunner
    {
        /// <summary>
        /// Ends the process on every path it reaches: exit code 0 after the check mode or a full
        /// benchmark run, and 1 after writing the exception text to a file in dir.
        /// </summary>
        internal static async void Run(Mirovia.Preview.MainWindow w, string dir)
        {
            // Created first so every later write into dir, including the failure file in the catch
            // block, has a folder to land in.
            Directory.CreateDirectory(dir);
            try
            {
                // With this option set, only the render checks run and the benchmark is skipped.
                if (Launcher.Args.HasOption(UiText.Bnw()))
                {
                    RenderChecks.RunChecks(w, dir);
                    Environment.Exit(0);
                    return;
                }

                // Records render scaling, client size and bounds before any session loads, so the
                // measurements can be read against the window geometry.
                File.WriteAllText(Path.Combine(dir, UiText.BnX()),
                UiText.Bnx()
                + w.RenderScaling
                + UiText.BnY()
                + w.ClientSize
                + UiText.Bny()
                + w.Bounds.Size);

                w.LoadSessionFile(Launcher.Args.GetOption(UiText.axG(), UiText.X()), 1);
                // Fixed settle time after loading the session so that load work is not counted in
                // the first tab's samples.
                await Task.Delay(1500);
                var listWaits = new List<object>();
                // The first and last entries are the same value, so that tab is measured twice,
                // once at the start and once after visiting the others.
                string[] tabs = { UiText.Bdz(), UiText.BEa(), UiText.BEB(), UiText.BEA(), UiText.Bdz() };
                foreach (string tab in tabs)
                {
                    SampleCollector collector = new SampleCollector();
                    Stopwatch wall = Stopwatch.StartNew();
                    w.SelectTab(tab);
                    // Lets the tab switch finish before baselines are taken; the collector's list
                    // and flag are reset only after this wait.
                    await Task.Delay(700);
                    collector.waits = new List<double>();
                    collector.pending = 0;
                    Process proc = Process.GetCurrentProcess();
                    TimeSpan cpu0 = proc.TotalProcessorTime;
                    int gc0 = GC.CollectionCount(0);
                    // Baselines for the deltas below; the "allocBytes" figure is the change in
                    // GC.GetTotalMemory, so it can be negative if a collection frees more than was
                    // added.
                    long alloc0 = GC.GetTotalMemory(false);
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // Fires OnTick at once and then every 50 ms on a thread-pool thread for the
                    // 7-second window, giving up to about 140 probes when the UI keeps up.
                    Timer timer = new Timer(collector.OnTick, null, 0, 50);
                    try
                    {
                        await Task.Delay(7000);
                    }
                    finally
                    {
                        // Disposed in finally so the timer stops even if the wait is interrupted.
                        timer.Dispose();
                    }
                    double tRun = stopwatch.Elapsed.TotalSeconds;
                    // Sorting lets percentiles be read by index. With 140 samples, p50 uses index
                    // (139*0.50)=69 and p95 uses (int)(139*0.95)=132. With no samples, each
                    // latency field is -1.0.
                    collector.waits.Sort();
                    listWaits.Add(new
                    {
                        tab,
                        wall = tRun,
                        n = collector.waits.Count,
                        p50 = collector.waits.Count > 0 ? collector.waits[(int)((collector.waits.Count - 1) * 0.50)] : -1.0,
                        p95 = collector.waits.Count > 0 ? collector.waits[(int)((collector.waits.Count - 1) * 0.95)] : -1.0,
                        worst = collector.waits.Count > 0 ? collector.waits.Last() : -1.0,
                        threadCpuMs = (proc.TotalProcessorTime - cpu0).TotalMilliseconds,
                        gc0 = GC.CollectionCount(0) - gc0,
                        allocBytes = GC.GetTotalMemory(false) - alloc0,
                        startup = RenderHelpers.CachedTextCount,
                        img = w.Phien.Reading?.SoKhung,
                        obd = w.Phien.Giay,
                        app = PhienBanApp.VersionText,
                    });
                    // The file is rewritten after every tab with all entries so far, so results
                    // for completed tabs remain if a later tab throws.
                    File.WriteAllText(Path.Combine(dir, UiText.BnZ()),
                        JsonSerializer.Serialize(listWaits, new JsonSerializerOptions { WriteIndented = true }));
                }

                // Stops the session's test and waits before writing the completion marker, then
                // exits with code 0.
                w.Phien.StopTest();
                await Task.Delay(1200);
                File.WriteAllText(Path.Combine(dir, UiText.Bnz()), UiText.BOA());
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(dir, UiText.BOa()), ex.ToString());
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Keeps at most one dispatcher probe in flight; each recorded value is how long a post
        /// waited before the UI thread ran it.
        /// </summary>
        private sealed class SampleCollector
        {
            /// <summary>
            /// 0 when no probe is pending and 1 while one is queued; changed only through
            /// Interlocked.
            /// </summary>
            public int pending;
            public List<double> waits;

            internal void OnTick(object _)
            {
                // If a probe is still queued, this tick is skipped rather than stacking more
                // posts. A stalled UI thread therefore shows up as one long wait, not many short
                // ones.
                if (Interlocked.Exchange(ref pending, 1) != 0) return;
                long sent = Stopwatch.GetTimestamp();
                Dispatcher.UIThread.Post(() =>
                {
                    // Converts timestamp ticks to milliseconds; with a 10 MHz Stopwatch.Frequency,
                    // a 250,000-tick gap gives 25 ms.
                    waits.Add((Stopwatch.GetTimestamp() - sent) * 1000.0 / Stopwatch.Frequency);
                    // Clears the flag only after the wait is recorded, so the next tick can send a
                    // new probe.
                    Interlocked.Exchange(ref pending, 0);
                }, DispatcherPriority.Input);
            }
        }
    }

    internal static class SystemReport
    {
        /// <summary>
        /// Writes the full report including the driver probing as UTF-8 without a byte order mark,
        /// echoes it to the console and returns 0; exceptions from writing are not caught here.
        /// </summary>
        public static int SaveReport(string logPath)
        {
            string diagText = BuildReport(true);
            File.WriteAllText(logPath, diagText, new UTF8Encoding(false));
            Console.WriteLine(diagText);
            return 0;
        }

        /// <summary>
        /// With doDrivers false, only config data is listed and no driver library is loaded.
        /// </summary>
        public static string BuildReport(bool doDrivers)
        {
            var sb = new StringBuilder();
            sb.AppendLine(UiText.BFF() + RuntimeInformation.FrameworkDescription
                + UiText.nb() + RuntimeInformation.ProcessArchitecture.ToString()
                + UiText.BFf() + Environment.Is64BitProcess.ToString()
                + UiText.BFG() + RuntimeInformation.OSDescription);

            string hint;
            // Besides the driver list, returns in hint the config location that was looked at; the
            // line below marks whether that path exists and gives the driver count.
            var busy = DriverLibrary.LoadDriverConfigs(out hint, out _);
            sb.AppendLine(UiText.BFg() + hint + (File.Exists(hint) ? UiText.X() : UiText.BFH()) + UiText.nb() + busy.Count.ToString() + UiText.BFh());
            foreach (var driver in busy)
            {
                sb.Append(UiText.BFI() + driver.Api + UiText.nb() + driver.Name);
                // Drivers that AdapterTools flags get an extra marker appended on their line.
                if (AdapterTools.IsFlaggedDriver(driver)) sb.Append(UiText.BFi());
                sb.AppendLine();
                sb.Append(UiText.BFJ());
                foreach (var d in driver.Devices)
                    sb.Append(d.Id.ToString() + UiText.aLv() + d.Description + UiText.KT());
                sb.AppendLine();
                sb.Append(UiText.BFj());
                foreach (var p in driver.Protocols)
                    sb.Append(p.Str + UiText.aL());
                sb.AppendLine();
                if (doDrivers)
                {
                    // The library path is built from the driver's Api value plus a suffix inside
                    // the system directory; the next line only reports whether it exists and does
                    // not stop loading if it does not.
                    string dllPath = Path.Combine(Environment.SystemDirectory, driver.Api + UiText.jj());
                    sb.Append(UiText.BFK() + dllPath + (File.Exists(dllPath) ? UiText.X() : UiText.BFk()) + UiText.bY());
                    try
                    {
                        // The library is disposed when the try block ends, after the version and
                        // missing lists are read.
                        using var api = new DriverLibrary(driver.Api);
                        if (api.ReadVersion != null)
                        {
                            // Four 32-byte buffers that ReadVersion fills, turned into text by
                            // BytesToString.
                            var hw = new byte[32]; var fw = new byte[32]; var dll = new byte[32]; var api2 = new byte[32];
                            api.ReadVersion(hw, fw, dll, api2);
                            sb.Append(UiText.BFL() + DriverLibrary.BytesToString(hw) + UiText.u() + DriverLibrary.BytesToString(fw) + UiText.BFl() + DriverLibrary.BytesToString(dll) + UiText.u() + DriverLibrary.BytesToString(api2));
                        }
                        else
                            sb.Append(UiText.BFM());
                        // Lists the names the library load reported in Missing, if any.
                        if (api.Missing.Count > 0)
                            sb.Append(UiText.BFm() + string.Join(UiText.uJ(), api.Missing));
                    }
                    catch (Exception ex)
                    {
                        // A failure on one driver is written into its line and the loop moves on
                        // to the next driver.
                        sb.Append(UiText.BFN() + ex.Message);
                    }
                    sb.AppendLine();
                }
            }
            return sb.ToString();
        }
    }
}

namespace Views
{
    /// <summary>
    /// Shows the outcome of a finished session, or an empty-state message when there is no result
    /// or a self test is running. It offers buttons to open the report, the dyno page and the
    /// result folder, plus tab switches for starting again and for error details.
    /// </summary>
    internal sealed class ResultPanel : UserControl, IDashboardHost
    {
        private readonly Mirovia.Preview.MainWindow _w;
        private readonly TextBlock _tieuDe, _tomTat, _gui, _buoc;
        private readonly StackPanel _dongTt;
        private readonly Border _khungBuoc;
        private readonly UniformGrid _nut;
        private readonly Button _moi, _thoat, _moBb, _moDyno, _xemLoi, _moThuMuc;
        private static readonly FontFamily MONO = new FontFamily(UiText.Bfz());
        private ReportResult _kq;
        /// <summary>
        /// Cache key compared in ShowResult to skip rebuilding identical content.
        /// </summary>
        private string _khoa;
        private readonly TextBlock _ghi;
        private readonly Border _the;

        internal ResultPanel(Mirovia.Preview.MainWindow w)
        {
            _w = w;
            _tieuDe = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, LetterSpacing = 0.4, TextWrapping = TextWrapping.Wrap };
            _tomTat = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            _dongTt = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            _buoc = new TextBlock { FontSize = 12, FontFamily = MONO, TextWrapping = TextWrapping.Wrap };
            _khungBuoc = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 8), Margin = new Thickness(0, 12, 0, 0) };
            _gui = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
            // Three columns of equal width; the -8 right and bottom margins cancel the 8-pixel
            // right and bottom margin each button gets, so the outer button edges line up with the
            // card.
            _nut = new UniformGrid { Columns = 3, Margin = new Thickness(0, 14, -8, -8) };
            _moBb = new Button(); _moDyno = new Button(); _xemLoi = new Button();
            _moThuMuc = new Button(); _moi = new Button(); _thoat = new Button();
            _ghi = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                Text = UiText.BOB(),
            };
            _khoa = UiText.X();
            _moBb.Classes.Add(UiText.BFO());
            _moBb.Content = UiText.BOb();
            _moDyno.Content = UiText.BOC();
            _moThuMuc.Content = UiText.BOc();
            _moi.Content = UiText.BOD();
            _thoat.Content = UiText.BOd();
            _moi.Click += MoLai;
            _thoat.Click += DongApp;
            foreach (var button in new Button[] { _moBb, _moDyno, _xemLoi, _moThuMuc, _moi, _thoat })
            {
                button.Margin = new Thickness(0, 0, 8, 8);
                button.FontSize = 13;
                button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                _nut.Children.Add(button);
            }
            // These handlers read _kq when clicked, so they always act on the result last shown;
            // Mo ignores null or missing paths.
            _moBb.Click += (s, e) => Mo(_kq != null ? _kq.BienBan : null);
            _moDyno.Click += (s, e) => Mo(_kq != null ? _kq.DynoHtml : null);
            _moThuMuc.Click += (s, e) => Mo(_kq != null ? _kq.ThuMuc : null);
            _xemLoi.Click += LoiDetail;
            _gui.Classes.Add(UiText.BDn());
            _gui.FontSize = 12;
            _ghi.Classes.Add(UiText.BDn()); _ghi.FontSize = 12;
            _khungBuoc.Child = new ScrollViewer { Content = _buoc, MaxHeight = 220 };
            // Bound to resource observables so the step box's colors follow theme changes without
            // rebuilding.
            _khungBuoc.Bind(Border.BackgroundProperty, _khungBuoc.GetResourceObservable(UiText.BcY()));
            _khungBuoc.Bind(Border.BorderBrushProperty, _khungBuoc.GetResourceObservable(UiText.Bcz()));

            var cot = new StackPanel();
            cot.Children.Add(_tieuDe);
            cot.Children.Add(_tomTat);
            cot.Children.Add(_dongTt);
            cot.Children.Add(_khungBuoc);
            cot.Children.Add(_gui);
            cot.Children.Add(_nut);
            cot.Children.Add(_ghi);
            _the = LayoutFactory.WrapInBorder(cot);
            Content = new ScrollViewer { Content = new CenteredCappedPanel(_the), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Resets the key that ShowResult compares, because the brushes looked up there must be
            // fetched again for a new theme.
            ActualThemeVariantChanged += (s, e) => _khoa = UiText.X();
        }

        internal Control TheChinh => _the;
        internal Control KhungBuoc => _khungBuoc;
        internal Control HangNut => _nut;
        internal Control TieuDe => _tieuDe;
        internal int SoDongTt => _dongTt.Children.Count;

        internal bool CoBienBan => _kq != null && Co(_kq.BienBan);

        internal string TieuDeHien => _tieuDe.Text;

        /// <summary>
        /// True only for a non-empty path that exists as a file or a directory.
        /// </summary>
        private static bool Co(string d) => !string.IsNullOrEmpty(d) && (File.Exists(d) || Directory.Exists(d));

        private static void Mo(string d)
        {
            if (!Co(d)) return;
            // Opens the path through the shell with its default handler; any failure to start is
            // ignored.
            try { Process.Start(new ProcessStartInfo(d) { UseShellExecute = true }); }
            catch { }
        }

        internal bool TuKiemTrongBat { get; private set; }

        /// <summary>
        /// Resets the cache key so the next ShowResult applies the changed self-test state.
        /// </summary>
        internal void SetSelfTestActive(bool active)
        {
            TuKiemTrongBat = active;
            _khoa = UiText.X();
        }

        void IDashboardHost.Refresh(SpeedTestSession s) => ShowResult(s);
        public void ShowResult(SpeedTestSession s)
        {
            // While a self test is active the result is treated as absent, so the empty state is
            // shown.
            ReportResult kq = TuKiemTrongBat ? null : s.Result;
            string gui = ReportBuilder2.BuildNote(kq, MelviRo.Lic.MiroviaGui.TrangThai, MelviRo.Lic.MiroviaGui.SoDangCho);
            // The key joins the result folder, report path, note text and theme. Any change among
            // these triggers a rebuild; otherwise the method returns early and no brushes or rows
            // are recreated.
            string khoa = (kq != null ? kq.ThuMuc + UiText.ah() + kq.BienBan : UiText.Be()) + UiText.ah() + gui + UiText.ah() + ActualThemeVariant;
            if (khoa == _khoa) return;
            _khoa = khoa;
            _kq = kq;

            bool trong = kq == null;
            _tieuDe.Text = (trong ? ReportBuilder2.TieuDeTrong : ReportBuilder2.GetLicenseText(kq)).ToUpperInvariant();
            _tieuDe.Foreground = RenderHelpers.FindBrushResource(this, trong ? UiText.BDb() : UiText.BDD());
            _tomTat.Text = trong ? ReportBuilder2.TomTatTrong : UiText.X();
            _tomTat.IsVisible = trong;
            _tomTat.Foreground = RenderHelpers.FindBrushResource(this, UiText.BDa());

            // Rows are rebuilt from scratch each time; a null result just hides the row list.
            ShowDetails(trong ? null : kq, s);

            _buoc.Text = trong ? UiText.X() : ReportBuilder2.ReadTextFile(kq.ThuMuc);
            _buoc.Foreground = RenderHelpers.FindBrushResource(this, UiText.BDA());
            // The steps box is shown only for a real result whose text file yields something.
            _khungBuoc.IsVisible = !trong && _buoc.Text.Length > 0;
            _gui.Text = trong ? UiText.X() : gui.Trim('\n');
            _gui.IsVisible = _gui.Text.Length > 0;
            _nut.IsVisible = !trong;
            _ghi.IsVisible = !trong;

            if (!trong)
            {
                // Button states are updated only for a real result, since the buttons are hidden
                // in the empty state.
                _xemLoi.Content = ReportBuilder2.FormatErrorCode(kq.SoLoi);
                _moBb.IsEnabled = Co(kq.BienBan);
                _moDyno.IsEnabled = Co(kq.DynoHtml);
                _moThuMuc.IsEnabled = Co(kq.ThuMuc);
            }
        }

        /// <summary>
        /// Adds one row per available field; Vin, SoMay and DauXuong rows are skipped when null,
        /// while the status, counts and pass rows always appear for a result.
        /// </summary>
        private void ShowDetails(ReportResult kq, SpeedTestSession s)
        {
            _dongTt.Children.Clear();
            _dongTt.IsVisible = kq != null;
            if (kq == null) return;
            if (kq.Vin != null) Dong(UiText.Cx(), kq.Vin);
            if (kq.SoMay != null) Dong(Localization.Translate(UiText.aPQ(), UiText.BOE()), kq.SoMay);
            if (kq.DauXuong != null) Dong(Localization.Translate(UiText.BOe(), UiText.BOF()), kq.DauXuong);
            Dong(UiText.cH(), DiagnosticTextReader.GetStatusMessage(kq.CalibrationDescription));
            Dong(Localization.Translate(UiText.BOf(), UiText.BOG()), ((long)kq.GiayGhi).ToString() + Localization.Translate(UiText.avS(), UiText.avs()) + kq.SoKhung.ToString(UiText.HG(), System.Globalization.CultureInfo.InvariantCulture)
                + Localization.Translate(UiText.avT(), UiText.avt()) + kq.SoLoi + Localization.Translate(UiText.avU(), UiText.avu()));
            // Shows passed count against the number of steps in the settings, with 0 on either
            // side when Meter or Settings is null.
            Dong(Localization.Translate(UiText.BOg(), UiText.BOH()), (s.Meter != null ? s.Meter.PassedCount() : 0) + UiText.bG() + (s.Settings != null ? s.Settings.Buoc.Count : 0));
            var d = s.Runner != null ? s.Runner.Dyno : null;
            // A power row is added only when the session has a runner, a dyno and a peak.
            var pk = d != null ? d.FindPeak() : null;
            if (pk != null)
            {
                double ngua = d.ComputePowerKw(pk.MaxPc, pk.Rpm);
                // Multiplying kilowatts by 1.341 gives mechanical horsepower; 50 kW shows as 67.05
                // before the number format is applied.
                Dong(Localization.Translate(UiText.BOh(), UiText.pp()), ngua.ToString(UiText.HO()) + UiText.aRR() + (ngua * 1.341).ToString(UiText.nP()) + UiText.aRr() + pk.Rpm.ToString() + Localization.Translate(UiText.Ok(), UiText.uF()));
            }
            if (kq.NghienCuu)
                Dong(Localization.Translate(UiText.BOI(), UiText.BOi()), Localization.Translate(UiText.BOJ(), UiText.BOj()));
        }

        /// <summary>
        /// Builds a two-column row with the label in upper case and the value beside it; a null
        /// value shows as UiText.X().
        /// </summary>
        private void Dong(string nhan, string giatri)
        {
            var di = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BFv()), Margin = new Thickness(0, 7, 0, 7) };
            di.Children.Add(new TextBlock
                {
                    Text = nhan.ToUpperInvariant(),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    LetterSpacing = 0.4,
                    Foreground = RenderHelpers.FindBrushResource(this, UiText.BDb()),
                    MinWidth = 140,
                    Margin = new Thickness(0, 1, 18, 0),
                });
            var v = new TextBlock
            {
                Text = giatri ?? UiText.X(),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                Foreground = RenderHelpers.FindBrushResource(this, UiText.BDA()),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(v, 1);
            di.Children.Add(v);
            var hang = new Border { Child = di };
            // Every row after the first gets a 1-pixel top border as a divider, so the first row
            // has no line above it.
            if (_dongTt.Children.Count > 0)
            {
                hang.BorderThickness = new Thickness(0, 1, 0, 0);
                hang.BorderBrush = RenderHelpers.FindBrushResource(this, UiText.Bcz());
            }
            _dongTt.Children.Add(hang);
        }

        /// <summary>
        /// Switches the main window to another tab; the result panel keeps its content until
        /// ShowResult is called again.
        /// </summary>
        private void MoLai(object s, Avalonia.Interactivity.RoutedEventArgs e) => _w.SelectTab(UiText.Bdw());
        private void DongApp(object s, Avalonia.Interactivity.RoutedEventArgs e) => _w.Close();
        /// <summary>
        /// The error button's label comes from the error count, and clicking it switches tabs
        /// instead of opening a file.
        /// </summary>
        private void LoiDetail(object s, Avalonia.Interactivity.RoutedEventArgs e) => _w.SelectTab(UiText.BEa());
    }
}
