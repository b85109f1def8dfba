/*
 * Runs rendering self-checks and logs each result as a line in a file under dir. It compares text
 * drawn through the text cache with text built directly, in light and dark, and checks that the
 * cache keys on max width and brush and stays bounded. It also draws two gauges bound to one
 * shared needle, one with TuKiemVeTrucTiep set, across themes, sizes and needle states, and
 * requires byte-identical images. The first failing check throws, so the checks that follow it do
 * not run.
 */
using System;
using System.IO;
using System.Linq;
using App.Session;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Mirovia.Preview;
using Views;

namespace Diagnostics;

/// <summary>
/// Kiểm tra hiển thị: so ảnh render chữ cache/không cache, bộ nhớ cache chữ và hai đồng hồ vẽ cùng một kim;
/// ghi kết quả từng phép kiểm ra file trong thư mục cho trước.
/// </summary>
internal static class RenderChecks
{
    internal static void RunChecks(MainWindow w, string dir)
    {
        // Counts passed checks only, for the final summary line.
        int checks = 0;

        // Writes a pass or fail line, then throws on failure before counting.
        void Check(bool ok, string tuoi)
        {
            File.AppendAllText(Path.Combine(dir, Resources.UiText.BFA()), (ok ? Resources.UiText.BFb() : Resources.UiText.BFB()) + tuoi + Environment.NewLine);
            if (!ok) throw new Exception(tuoi);
            checks++;
        }

        foreach (var dark in new[] { false, true })
        {
            var uncached = RenderProbe(false, dark);
            var cached = RenderProbe(true, dark);
            File.WriteAllBytes(Path.Combine(dir, dark ? Resources.UiText.BeU() : Resources.UiText.Bet()), cached);
            Check(uncached.SequenceEqual(cached), Resources.UiText.Beu() + (dark ? Resources.UiText.aMd() : Resources.UiText.Bcv()));
        }

        // The same text with max width 25 and 0 must give separate cache entries, and the
        // unbounded one must be wider.
        var narrow = RenderHelpers.GetCachedFormattedText(Resources.UiText.BeV(), 18, Brushes.Black, FontWeight.Normal, null, 25);
        var unbounded = RenderHelpers.GetCachedFormattedText(Resources.UiText.BeV(), 18, Brushes.Black, FontWeight.Normal, null, 0);
        Check(unbounded.MaxTextWidth != narrow.MaxTextWidth && unbounded.Width > narrow.Width, Resources.UiText.Bev());

        // The brush must be part of the cache key.
        var redText = RenderHelpers.GetCachedFormattedText(Resources.UiText.tr(), 18, Brushes.Red, FontWeight.Normal, null, 0);
        var blueText = RenderHelpers.GetCachedFormattedText(Resources.UiText.tr(), 18, Brushes.Blue, FontWeight.Normal, null, 0);
        Check(!ReferenceEquals(redText, blueText), Resources.UiText.BeW());

        // 1400 distinct strings are pushed through the cache, which must then hold at most 1024
        // entries.
        for (int i = 0; i < 1400; i++)
            RenderHelpers.GetCachedFormattedText(Resources.UiText.Bew() + i.ToString(), 14, Brushes.Black, FontWeight.Normal, null, 0);
        Check(RenderHelpers.CachedTextCount <= 1024, Resources.UiText.BeX());

        // Repeats the light comparison after the cache churn above.
        Check(RenderProbe(false, false).SequenceEqual(RenderProbe(true, false)), Resources.UiText.Bex());

        var hop = new Needle(Resources.UiText.Ni(), Resources.UiText.Bep(), Resources.UiText.Qg(), AxisPresets.CreateSpeedAxis(), Resources.UiText.vV());
        // Both gauges read the same needle, so their images may differ only because of
        // TuKiemVeTrucTiep.
        var ho = new DongHoX() { Source = hop, TuKiemVeTrucTiep = true };
        var ru = new DongHoX() { Source = hop };

        var panel = new StackPanel();
        panel.Children.Add(ho);
        panel.Children.Add(ru);
        w.Content = panel;
        foreach (var khac in new[] { false, true })
        {
            w.SetTheme(khac);
            foreach (var canh in new[] { 180, 300 })
                foreach (int caseIndex in new[] { 0, 1, 2, 3 })
                {
                    // Readings are 1350, 1450, 1550 and 1650, with case 3 invalid; alarm levels
                    // are 0, 1, 2, 0; case 1 uses lower bound 2400; only case 2 has the range
                    // 1000–1800.
                    hop.SetReading(1350 + caseIndex * 100, caseIndex != 3);
                    hop.SetAlarm(caseIndex % 3, Resources.UiText.BeY());
                    hop.SetLowerBoundValue(caseIndex == 1 ? 2400 : 2600);
                    hop.SetRange(caseIndex == 2 ? 1000 : double.NaN, caseIndex == 2 ? 1800 : double.NaN);
                    ho.ChuMin = ru.ChuMin = canh == 180 ? 11 : 10.2;
                    foreach (var gauge in new DongHoX[] { ho, ru })
                    {
                        // Each gauge is measured and arranged at the target size before rendering,
                        // so both draw at the same bounds.
                        gauge.Measure(new Size(canh, canh));
                        gauge.Arrange(new Rect(0, 0, canh, canh));
                        gauge.SetDisplayValue(1300);
                    }
                    Check(RenderControl(ho, canh).SequenceEqual(RenderControl(ru, canh)), Resources.UiText.Bey() + khac.ToString() + Resources.UiText.BeZ() + canh.ToString() + Resources.UiText.Bez() + caseIndex.ToString());
                }
        }
        File.AppendAllText(Path.Combine(dir, Resources.UiText.BFA()), Resources.UiText.BFa() + checks.ToString() + Environment.NewLine);
    }

    private static byte[] RenderControl(Control control, int canh)
    {
        // Renders at 96 DPI into a canh-by-canh bitmap and returns the encoded bytes.
        using var rb = new RenderTargetBitmap(new PixelSize(canh, canh), new Vector(96, 96));
        rb.Render(control);
        using var ms = new MemoryStream();
        rb.Save(ms);
        return ms.ToArray();
    }

    private static byte[] RenderProbe(bool cached, bool dark)
    {
        // Fixed 520 by 380 surface, so cached and uncached images are comparable byte for byte.
        var mang = new TextProbeControl { Cached = cached, Dark = dark };
        mang.Measure(new Size(520, 380));
        mang.Arrange(new Rect(0, 0, 520, 380));
        using var rb = new RenderTargetBitmap(new PixelSize(520, 380), new Vector(96, 96));
        rb.Render(mang);
        using var ms = new MemoryStream();
        rb.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Control vẽ 12 dòng chữ, qua cache hoặc dựng trực tiếp có cắt ellipsis.</summary>
    private sealed class TextProbeControl : Control
    {
        internal bool Cached;
        internal bool Dark;

        public override void Render(DrawingContext g)
        {
            g.FillRectangle(Dark ? Brushes.Black : Brushes.White, new Rect(Bounds.Size));
            // Rows are 29 px apart, font sizes run from 11 to 22, every third row has a 70 px
            // width limit (others 480), and opacity alternates between 1 and 0.65.
            for (int dong = 0; dong < 12; dong++)
            {
                string chu = dong % 2 == 0 ? global::Resources.UiText.BnW() : global::Resources.UiText.Bnv();
                double co = 11 + dong;
                double rong = dong % 3 == 0 ? 70 : 480;
                IBrush mau = new SolidColorBrush(Dark ? Colors.White : Colors.Black, dong % 2 == 0 ? 1d : 0.65);
                FormattedText ft;
                if (Cached)
                {
                    ft = RenderHelpers.GetCachedFormattedText(chu, co, mau, FontWeight.Bold, null, rong);
                }
                else
                {
                    // The direct path applies width, one line and character ellipsis by hand; the
                    // cached path must match it.
                    ft = RenderHelpers.CreateFormattedText(chu, co, mau, FontWeight.Bold, null, FontStretch.Normal);
                    ft.MaxTextWidth = rong;
                    ft.MaxLineCount = 1;
                    ft.Trimming = TextTrimming.CharacterEllipsis;
                }
                g.DrawText(ft, new Point(10, dong * 29));
            }
        }
    }
}
