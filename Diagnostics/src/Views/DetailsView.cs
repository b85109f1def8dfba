/*
 * Shows a detail page: a header bar with a back button, a two-column grid of up to ten label/value
 * rows, a note and a continue button, inside a scrolling card no wider than 900. Refresh builds
 * report lines from the session's reading and folds them, with the theme variant, into a key
 * string. When the key matches the last one, all UI work is skipped. A theme change clears the key
 * so the next Refresh repaints the theme-dependent brushes. Back calls RevertToPreviousScreen and
 * continue selects the "chan" tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mirovia.Preview;
using App.Session;
using Rendering;
using Diagnostics;
using FlashTool;

namespace Views;

internal sealed class DetailsView : UserControl, IDashboardHost
{
    /// <summary>
    /// A fallback font list gives the value column a monospace face so values line up.
    /// </summary>
    private static readonly FontFamily MONO = new("Consolas,Courier New,monospace");
    private readonly MainWindow _w;
    private readonly TextBlock _tieuDe, _ghiChu;
    private readonly TextBlock[] _nhan, _gt;
    private readonly Button _dong, _tiep;
    private string _khoa;
    internal DetailsView(MainWindow w)
    {
        // Both arrays are fixed at ten rows. Refresh fills at most this many and ignores extra
        // report lines.
        _w = w; _nhan = new TextBlock[10]; _gt = new TextBlock[10];
        var bar = HeaderBorderFactory.CreateHeader(out _dong, out _tieuDe); _dong.Click += (_, _) => { _w.RevertToPreviousScreen(); };
        _tiep = new Button(); _tiep.Classes.Add("primary"); _tiep.Click += (_, _) => { _w.SelectTab("chan"); };
        _ghiChu = new TextBlock { FontSize = 12, Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap };
        _ghiChu.Classes.Add("dim"); _tiep.Margin = new Thickness(0, 14, 0, 0); _tiep.HorizontalAlignment = HorizontalAlignment.Center;
        _tiep.Padding = new Thickness(24, 8);
        // The label column is fixed at 260; the value column takes the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*") };
        for (int i = 0; i < 10; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _nhan[i] = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 5, 0, 5), VerticalAlignment = VerticalAlignment.Top };
            _nhan[i].Classes.Add("dim"); _nhan[i].FontSize = 14;
            _gt[i] = new TextBlock { FontSize = 14, FontFamily = MONO, Margin = new Thickness(18, 5, 0, 5), VerticalAlignment = VerticalAlignment.Top, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(_nhan[i], i); Grid.SetRow(_gt[i], i); Grid.SetColumn(_gt[i], 1);
            grid.Children.Add(_nhan[i]); grid.Children.Add(_gt[i]);
        }
        var sp = new StackPanel(); sp.Children.Add(grid); sp.Children.Add(_ghiChu); sp.Children.Add(_tiep);
        var khung = ConnectionView.WrapInCard(sp); khung.Padding = new Thickness(24, 18);
        var noi = new StackPanel { Margin = new Thickness(16), MaxWidth = 900 };
        noi.Children.Add(khung);
        var goc = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top); goc.Children.Add(bar);
        goc.Children.Add(new ScrollViewer { Content = noi, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        // The key is emptied on theme change so the next Refresh with a non-empty key repaints the
        // brushes.
        Content = goc; _khoa = ""; ActualThemeVariantChanged += (_, _) => _khoa = "";
    }
    /// <summary>
    /// i must be 0 to 9. The label and value are joined by eight spaces.
    /// </summary>
    internal string ComposeRowText(int i) => _nhan[i].Text + "        " + _gt[i].Text;
    public void Refresh(SpeedTestSession model)
    {
        // A null reading is replaced by an empty BattleReport, so report lines are still produced.
        var db = model.Reading ?? new BattleReport();
        // mayBut is true only when a runner exists and reports DangChay.
        bool mayBut = model.Runner is not null && model.Runner.DangChay;
        var row = VehicleReport.BuildReportLines(db, mayBut);
        // The key starts with the theme variant text. Each row then adds label=value, or "$" plus
        // the reason when the value is null, then "!" if LaMelviRo is set, then "|". A row "A"
        // with no value, reason "x" and the flag off gives "A=$x|". The "$" keeps a reason from
        // matching a value with the same text.
        var session = new System.Text.StringBuilder(((object)ActualThemeVariant)?.ToString() + "");
        foreach (var p in row) session.Append(p.Nhan).Append('=').Append(p.GiaTri ?? "$" + p.LyDo).Append(p.LaMelviRo ? "!" : "").Append('|');
        string kh = session.ToString();
        if (kh == _khoa) return; _khoa = kh;
        _tieuDe.Text = DialogLabels.TieuDe;
        _dong.Content = DialogLabels.Dong; _tiep.Content = DialogLabels.Tiep;
        _ghiChu.Text = DialogLabels.NoteLabel;
        // The loop is bounded by both the row count and the ten available slots.
        for (int i = 0; i < row.Length && i < _gt.Length; i++)
        {
            _nhan[i].Text = row[i].Nhan; string gt = row[i].GiaTri;
            _gt[i].Text = gt ?? row[i].LyDo;
            // Brush choice: a null value (reason shown) uses Muted. Row 6 uses Ok when LaMelviRo
            // is set and TextMuted otherwise. Every other row with a value uses WarnFg.
            _gt[i].Foreground = RenderHelpers.FindBrushResource(this, gt == null ? "Muted" : i == 6 ? (row[i].LaMelviRo ? "Ok" : "TextMuted") : "WarnFg");
        }
    }
}
