/*
 * Provides three UI pieces: two Avalonia panels with custom measure and arrange logic, and a
 * feedback window. RemainderPanel lays its children out left to right and gives one chosen child
 * only the width the others leave over. ResponsivePairPanel keeps two children on one row, or
 * stacks them when they don't fit. Each panel's arrange pass reuses sizes from its measure pass,
 * and ResponsivePairPanel also reuses the layout mode measure picked. FeedbackWindow saves a typed
 * description through CrashReporter, uploads pending reports in the background and shows the
 * resulting status.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FlashTool;

namespace Diagnostics;

internal sealed class RemainderPanel : Panel
{
    /// <summary>
    /// Index of the filler child; when it is at or past Children.Count, no child is treated as
    /// filler and every child keeps its natural width.
    /// </summary>
    public int Gian { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        double length = 0;
        double finalSize = 0;

        for (var i = 0; i < Children.Count; i++)
        {
            if (i == Gian) continue;
            // Unbounded width lets each fixed child report its natural width, which is then
            // subtracted from the space left to the filler.
            Children[i].Measure(new Size(double.PositiveInfinity, availableSize.Height));
            length += Children[i].DesiredSize.Width;
            finalSize = Math.Max(finalSize, Children[i].DesiredSize.Height);
        }

        if (Gian >= Children.Count)
            return new Size(length, finalSize);

        var fillerControl = Children[Gian];
        // E.g. available width 300 with fixed children totalling 120 measures the filler against
        // 180.
        fillerControl.Measure(new Size(Math.Max(0.0, availableSize.Width - length), availableSize.Height));
        finalSize = Math.Max(finalSize, fillerControl.DesiredSize.Height);
        // The reported width is capped at the available width, so a filler wider than its share
        // cannot push the panel past its slot.
        return new Size(Math.Min(availableSize.Width, fillerControl.DesiredSize.Width + length), finalSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double length = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            if (i == Gian) continue;
            length += Children[i].DesiredSize.Width;
        }

        double offset = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            // The filler gets its desired width, capped by what the fixed children leave: with
            // finalSize 300 and 120 fixed, at most 180.
            var width = (i == Gian)
                ? Math.Min(child.DesiredSize.Width, Math.Max(0.0, finalSize.Width - length))
                : child.DesiredSize.Width;
            var height = Math.Min(finalSize.Height, child.DesiredSize.Height);
            // Children shorter than the row are centred vertically.
            child.Arrange(new Rect(offset, (finalSize.Height - height) / 2, width, height));
            offset += width;
        }
        return finalSize;
    }
}

internal sealed class ResponsivePairPanel : Panel
{
    /// <summary>
    /// Set during measure and read by arrange; true means the pair is stacked rather than placed on
    /// one row.
    /// </summary>
    public bool HaiDong { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With fewer than two children nothing is laid out, and children beyond the second are
        // never measured or arranged.
        if (Children.Count < 2) return new Size(0, 0);
        Children[1].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Children[0].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var a = Children[0].DesiredSize;
        var b = Children[1].DesiredSize;
        // Under unbounded width the fallback is exactly the single-row width with its 24 gap, so
        // the pair never stacks.
        var availableWidth = double.IsInfinity(availableSize.Width) ? (a.Width + b.Width + 24) : availableSize.Width;
        // E.g. widths 200 and 100 against 300 available need 324, so the pair stacks.
        HaiDong = a.Width + 24 + b.Width > availableWidth;
        // Re-measuring the first child against the real width lets it wrap once it has its own
        // row.
        if (HaiDong) Children[0].Measure(new Size(availableWidth, double.PositiveInfinity));
        return new Size(availableWidth, HaiDong ? Children[0].DesiredSize.Height + 4 + b.Height : Math.Max(a.Height, b.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 2) return finalSize;
        var a = Children[0].DesiredSize;
        var b = Children[1].DesiredSize;
        if (HaiDong)
        {
            Children[0].Arrange(new Rect(0, 0, finalSize.Width, a.Height));
            // When stacked, the second child sits 4 below the first and is right-aligned.
            Children[1].Arrange(new Rect(Math.Max(0, finalSize.Width - b.Width), a.Height + 4, Math.Min(finalSize.Width, b.Width), b.Height));
        }
        else
        {
            var rowHeight = Math.Max(a.Height, b.Height);
            Children[0].Arrange(new Rect(0, (rowHeight - a.Height) / 2, a.Width, a.Height));
            Children[1].Arrange(new Rect(finalSize.Width - b.Width, (rowHeight - b.Height) / 2, b.Width, b.Height));
        }
        return finalSize;
    }
}

internal sealed class FeedbackWindow : Window
{
    internal FeedbackWindow(string initialText = "")
    {
        Title = global::Resources.UiText.FeedbackTitle();
        Width = 560;
        Height = 470;
        MinWidth = 420;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var description = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = global::Resources.UiText.FeedbackPlaceholder(),
            Height = 150,
            MaxLength = 4000,
            Text = initialText.Length > 3000 ? initialText[..3000] : initialText
        };
        var status = new TextBox
        {
            Text = CrashReporter.LastStatus,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Height = 75
        };
        var save = new Button { Content = global::Resources.UiText.Save() };
        var close = new Button { Content = global::Resources.UiText.Close() };
        close.Click += (_, _) => Close();
        var openLogs = new Button { Content = global::Resources.UiText.OpenLogFolder() };
        openLogs.Click += (_, _) =>
        {
            try
            {
                // Creating the folder first means the shell open does not fail just because no
                // report has been written yet.
                Directory.CreateDirectory(CrashReporter.Root);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CrashReporter.Root) { UseShellExecute = true });
            }
            catch
            {
                status.Text = global::Resources.UiText.LogFolderUnavailable();
            }
        };
        save.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(description.Text))
            {
                status.Text = global::Resources.UiText.FeedbackRequired();
                return;
            }

            var id = CrashReporter.SaveErrorReport(global::Resources.UiText.FeedbackSource(), null, description.Text, false);
            status.Text = CrashReporter.GetReportStatus(id);
            // An empty id is treated as a failed save, so the form stays editable for another try.
            if (id.Length <= 0) return;
            // The form is locked before the upload so the same report cannot be saved twice while
            // pending reports upload on the thread pool.
            save.IsEnabled = false;
            description.IsReadOnly = true;
            await Task.Run(CrashReporter.UploadPendingReports);
            status.Text = CrashReporter.GetReportStatus(id);
        };

        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = global::Resources.UiText.FeedbackHeading(), FontSize = 20, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = global::Resources.UiText.FeedbackPrivacyNote(), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(description);
        panel.Children.Add(new TextBlock { Text = global::Resources.UiText.LastReportStatus(), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(status);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { save, openLogs, close }
        });
        // The scroll viewer keeps every control reachable when the window shrinks to its minimum
        // size.
        Content = new ScrollViewer { Content = panel };
    }
}
