/*
 * Shows a scrolling list of summary cards for the current session's report, under a header with a
 * count label and a button that asks the main window to switch screens. ShowEntries builds the
 * entry list from the session's report, grows the pool of SummaryCard rows when needed, hides
 * surplus rows, and fills each visible card with data looked up by the entry's position. The last
 * session shown is kept, so a size change of the card panel re-runs ShowEntries through ThuGonAll
 * and the cards are rebuilt at the new width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Session;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Diagnostics;
using FlashTool;
using Rendering;
using Mirovia.Preview;
using UiText = Resources.UiText;

namespace Views
{
    /// <summary>
    /// Bảng thẻ tóm tắt của phiên đang chọn. Thẻ được dùng lại, thẻ thừa thì ẩn đi;
    /// khi vùng chứa đổi kích thước thì dựng lại theo độ rộng mới.
    /// </summary>
    internal sealed class EntryListView : UserControl, IDashboardHost
    {
        private readonly MainWindow _w;
        private readonly StackPanel _canvas;
        private readonly TextBlock _count;
        private readonly TextBlock _empty;
        /// <summary>
        /// Pool of card controls that only grows: rows past the current entry count are hidden
        /// rather than removed, so they can be reused later.
        /// </summary>
        private readonly List<SummaryCard> _rows = new();
        /// <summary>
        /// Last session passed to ShowEntries; it stays null until the first call, so a size change
        /// before then does nothing.
        /// </summary>
        private SpeedTestSession? _current;

        internal EntryListView(MainWindow w)
        {
            _canvas = new StackPanel { Spacing = 8 };
            _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            _w = w;
            _empty = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(10, 8), IsVisible = false };
            _count.Classes.Add(UiText.TxtDim());
            _empty.Classes.Add(UiText.TxtMuted());

            var refresh = new Button { Content = UiText.RefreshBuffer(), Padding = new Thickness(10, 4) };
            refresh.Click += Refresh;

            var header = new DockPanel { Margin = new Thickness(12, 8, 12, 0), LastChildFill = true };
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(refresh);
            header.Children.Add(_count);

            var canvas = new StackPanel { Margin = new Thickness(8, 8, 8, 12), Spacing = 8 };
            canvas.Children.Add(_empty);
            canvas.Children.Add(_canvas);

            var scroll = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            root.Children.Add(scroll);
            Content = root;

            // Card width is taken from this inner panel's Bounds, so its size changes trigger the
            // rebuild.
            _canvas.SizeChanged += Canvas_SizeChanged;
        }

        internal int VisibleCardCount => _rows.Count(row => row.IsVisible);
        /// <summary>
        /// Only visible cards are counted, so hidden reused rows add nothing to the total.
        /// </summary>
        internal int SoDongHien => _rows.Where(row => row.IsVisible).Sum(row => row.SoDongHien);

        // ------------------------------------------------------------------
        // Nạp dữ liệu từ phiên: mỗi mục trong báo cáo là một thẻ.
        // ------------------------------------------------------------------
        void IDashboardHost.Refresh(SpeedTestSession s) => ShowEntries(s);
        public void ShowEntries(SpeedTestSession session)
        {
            _current = session;
            BattleReport report = session.Reading;
            // A null report gives an empty list, so the empty message shows and every row is
            // hidden.
            List<LoadoutSlot> cards = report is null ? new List<LoadoutSlot>() : ReportBuilder.BuildEntries(report);
            _empty.Text = ReportBuilder.GetFooterText();
            _empty.IsVisible = cards.Count == 0;
            string text = UiText.BufferCountLabel() + cards.Count;
            // The label is assigned only when the text actually differs.
            if (_count.Text != text) _count.Text = text;
            // Example: with 3 rows and 5 entries, two cards are added; with 5 rows and 2 entries,
            // none are added and rows 2 to 4 are hidden by the loop below.
            while (_rows.Count < cards.Count)
            {
                var row = new SummaryCard();
                _rows.Add(row);
                _canvas.Children.Add(row);
            }
            // The width is read once, so every card gets the same width.
            double width = GetCardWidth();
            for (int i = 0; i < _rows.Count; i++)
            {
                bool show = i < cards.Count;
                if (_rows[i].IsVisible != show) _rows[i].IsVisible = show;
                if (!show) continue;
                // Looks up the summary, values and number formats for this entry's position before
                // building its card.
                ReportBuilder.FindHop(report, cards[i].Position, out EcuSummary summary, out Dictionary<string, double> values, out Dictionary<string, string> numberFmt);
                _rows[i].Update(ReportBuilder.BuildSummary(cards[i], summary, values, numberFmt, false), width);
            }
        }

        /// <summary>
        /// Width has a floor of 200, so before layout, when Bounds width is 0, cards still get 200.
        /// </summary>
        private double GetCardWidth() => Math.Max(200, _canvas.Bounds.Width);

        private void ThuGonAll()
        {
            if (_current is not null) ShowEntries(_current);
        }

        private void Refresh(object? sender, RoutedEventArgs e)
        {
            // The button does not reload data itself; it only asks the main window to show the
            // screen named by UiText.BufferScreen.
            _w.ShowScreen(UiText.BufferScreen());
        }

        private void Canvas_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ThuGonAll();
        }
    }
}
