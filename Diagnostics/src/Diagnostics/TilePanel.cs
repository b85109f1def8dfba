/*
 * Lays out a strip or grid of SeatTile children for the entries of a DashboardState, above a
 * background layer that is drawn first. UpdateTiles rebuilds only when the state's PhienBanHop
 * differs from the last value seen. It truncates entries to MaxItems, appends tiles when there are
 * too few, and hides surplus tiles instead of removing them. When CaoHang is positive, tiles wrap
 * into fixed-height rows whose column count comes from RongToiThieu. Otherwise every visible tile
 * shares one row that fills the height. After arranging, the smallest FitScale among visible tiles
 * becomes every tile's TextScale, so all names share one size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using App.Session;
using Views;
using Rendering;
using UiText = Resources.UiText;

namespace Diagnostics;

internal sealed class TilePanel : Panel
{
    private DashboardState? _h;
    internal DashboardState? Board { get => _h; set { _h = value; UpdateTiles(); } }

    /// <summary>
    /// Last PhienBanHop applied; -1 makes the first update run unless the state's own version is
    /// -1.
    /// </summary>
    private int _veLuc = -1;

    public int MaxItems = 8;
    public double ChuMin = 10.2;
    public Action<int> ItemClicked = _ => { };
    public double RongToiThieu = 172;

    public double CaoHang;
    private readonly RenderHostControl _nen;

    public TilePanel()
    {
        // The background is the first child, so it sits under the tiles; the count check in
        // UpdateTiles subtracts one for it.
        _nen = new RenderHostControl(DrawBackground);
        ((AvaloniaList<Control>)base.Children).Add(_nen);
    }

    private IEnumerable<SeatTile> Tiles() => ((AvaloniaList<Control>)base.Children).OfType<SeatTile>();

    public void UpdateTiles()
    {
        if (_h == null || _h.PhienBanHop == _veLuc) return;
        _veLuc = _h.PhienBanHop;
        List<LoadoutSlot> h = ReportBuilder.TruncateEntries(_h.Entries, MaxItems);
        // For example, with 3 entries and only the background present, three tiles are added. The
        // click handler reads HopData at press time and ignores Them tiles.
        while (((AvaloniaList<Control>)base.Children).Count - 1 < h.Count)   // trừ nền, thêm hộp khi thiếu
        { var o = new SeatTile(); o.PointerPressed += (_, __) => { if (o.HopData != null && !o.HopData.Them) ItemClicked(o.HopData.Position); }; ((AvaloniaList<Control>)base.Children).Add(o); }
        int i = 0;
        foreach (var kPhieu in Tiles())
        {
            kPhieu.IsVisible = i < h.Count;
            if (i < h.Count) kPhieu.HopData = h[i];
            i++;
        }
        // The background is repainted too because its placeholder text depends on Entries.Count.
        _nen.InvalidateVisual(); InvalidateArrange();
    }

    /// <summary>
    /// For example, w = 800 with RongToiThieu = 172 gives 792 / 180 = 4.4, so 4 columns, capped by
    /// soHop and at least 1.
    /// </summary>
    private int ColumnCount(double w, int soHop) => Math.Max(1, Math.Min(soHop, (int)((w - 8) / (RongToiThieu + 8))));

    private int VisibleCount() => Tiles().Count(d => d.IsVisible);

    protected override Size MeasureOverride(Size s)
    {
        // The desired sizes are not used; each tile's size comes from ArrangeOverride.
        foreach (Control c in (AvaloniaList<Control>)base.Children) c.Measure(new Size(160, 60));
        double w = double.IsInfinity(s.Width) ? 800 : s.Width;
        if (CaoHang > 0)
        {
            // Here soCot holds the visible tile count. For example, 5 tiles in 4 columns give 2
            // rows, with height 2 * CaoHang + 24.
            int soCot = Math.Max(1, VisibleCount()), soDay = Math.Max(1, ColumnCount(w, soCot)), soHang = (int)Math.Ceiling((double)soCot / soDay);
            return new Size(w, soHang * CaoHang + 8 * (soHang + 1));
        }
        return new Size(w, double.IsInfinity(s.Height) ? 74 : s.Height);
    }

    protected override Size ArrangeOverride(Size s)
    {
        const double ge = 8;
        _nen.Arrange(new Rect(s));

        int soHop = VisibleCount();
        if (soHop == 0) return s;
        int soCot = CaoHang > 0 ? ColumnCount(s.Width, soHop) : soHop;
        // For example, width 800 with 4 columns gives (800 - 40) / 4 = 190 per tile.
        double bUA = (s.Width - ge * (soCot + 1)) / soCot;
        double cWLE = CaoHang > 0 ? CaoHang : Math.Max(1, s.Height - ge * 2);

        int k = 0;
        foreach (var kPhieu in Tiles())
            if (kPhieu.IsVisible)
            {
                kPhieu.ChuMin = ChuMin;
                kPhieu.Arrange(new Rect(Math.Round(ge + k % soCot * (bUA + ge)), ge + k / soCot * (cWLE + ge), Math.Floor(bUA), cWLE));
                k++;
            }
        // Starting at 1 keeps the shared scale at or below 1. Hidden tiles also receive the value,
        // and a tile repaints only when its value changes.
        double soMin = 1;
        foreach (var kPhieu in Tiles()) if (kPhieu.IsVisible) soMin = Math.Min(soMin, kPhieu.FitScale());
        foreach (var kb in Tiles()) if (kb.TextScale != soMin) { kb.TextScale = soMin; kb.InvalidateVisual(); }
        return s;
    }

    private void DrawBackground(DrawingContext g, Size s)
    {
        g.DrawRectangle(RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.BcY())), null, new Rect(s));
        // The line at y = 0.5 puts a 1 px stroke on a pixel row.
        g.DrawLine(new Pen(RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.BcZ())), 1), new Point(0, .5), new Point(s.Width, .5));
        // Placeholder text appears only when a state is set and has no entries.
        if (_h != null && _h.Entries.Count == 0)
            RenderHelpers.DrawAlignedText(g, UiText.Bde(), 14, RenderHelpers.ToBrush(RenderHelpers.FindColorResource(this, UiText.BDB())), new Rect(s), RenderHelpers.HorizontalAlign.Center, FontWeight.Normal, null);
    }
}
