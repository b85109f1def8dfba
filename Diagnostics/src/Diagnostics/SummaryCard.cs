/*
 * Builds a summary card control tree once, then refills it from an ItemSummary and a width on each
 * Update call. Update derives a column count from the width and a change key from the summary key,
 * column count, expanded flag, rounded width and theme, and returns at once when that key is
 * unchanged. The body rows use a second structural key: when it differs, Dung rebuilds the grid
 * using the column split from ReportBuilder.LayoutBest; otherwise VaDong patches text in place
 * through the _dong map. Clicking the footer link or changing theme clears both keys and reruns
 * Update with the last summary and width. The expanded flag resets whenever the source position
 * changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using App.Session;
using FlashTool;
using Rendering;
using UiText = Resources.UiText;

namespace Diagnostics
{
    /// <summary>
    /// Thẻ tóm tắt một hộp: dòng tiêu đề có chấm trạng thái, dòng định danh, các nhóm dòng chia cột theo bề rộng
    /// và dòng chân.
    /// <para>Bấm vào dòng chân để bung hoặc thu các ghi chú.</para>
    /// <para>Chỉ cập nhật khi dữ liệu, bề rộng hoặc giao diện đổi.</para>
    /// </summary>
    internal sealed class SummaryCard : Border
    {
        /// <summary>
        /// Layout metrics in device-independent pixels, shared by the column math in SoCotTheoRong,
        /// Dung and DongMoi.
        /// </summary>
        private const double LE = 20, KHE_COT = 36, KHE_NHOM = 12, CAO_HANG = 24, CAO_DAU_NHOM = 24;
        private const double COT_MIN = 290;          // cột cần rộng ngang này mới tách thêm
        private const double CO_TEN = 18, CO_THAN = 14, CO_NHO = 13, CO_TINY = 11;
        private static readonly FontFamily MONO = new FontFamily(UiText.Bfz());

        private readonly Ellipse _cham;
        private readonly TextBlock _ten, _phu, _phai, _dinhDanh;
        private readonly Grid _than;                 // các nhóm dòng, chia cột
        private readonly TextBlock _thanTrong;
        private readonly TextBlock _ma, _an, _bam, _hoi, _pgn;
        private readonly Control _hoiChan;
        private readonly StackPanel _hoiNhom;
        private ItemSummary? _d;
        private bool _xemHet;                        // người dùng đã bung ghi chú, cho tới khi đổi máy
        /// <summary>
        /// -1 means no Update has run yet, so the first call always records a position and
        /// SoCotHien reports -1 until then.
        /// </summary>
        private int _sa = -1, _soCot = -1;
        /// <summary>
        /// Cache keys compared in Update; setting either to the empty value forces the matching
        /// work to run again.
        /// </summary>
        private string _khoa = UiText.Empty2(), _cauTruc = UiText.Empty2();
        /// <summary>
        /// Filled only by DongMoi and cleared on every rebuild or empty body, so it holds exactly
        /// the rows of the latest build.
        /// </summary>
        private readonly Dictionary<string, TextBlock[]> _dong = new();  // dòng id -> [tên, giá trị]
        /// <summary>
        /// Last width passed to Update, reused when the click or theme handlers rerun it.
        /// </summary>
        private double _rong;

        /// <summary>Số dòng đang hiện trên thẻ.</summary>
        public int SoDongHien => _dong.Count;
        /// <summary>Số cột đang dùng.</summary>
        public int SoCotHien => _soCot;

        public SummaryCard()
        {
            _cham = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
            _ten = new TextBlock { FontSize = CO_TEN, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            _phu = new TextBlock { FontSize = CO_THAN, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            _phai = new TextBlock { FontSize = KHE_NHOM, VerticalAlignment = VerticalAlignment.Center, FontFeatures = KieuSo() };
            _dinhDanh = new TextBlock { FontSize = CO_TINY, FontFamily = MONO, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(22, 0, 0, 0) };
            _than = new Grid { Margin = new Thickness(0, KHE_NHOM, 0, 0) };
            _thanTrong = new TextBlock { FontSize = CO_THAN, Margin = new Thickness(0, KHE_NHOM, 0, 4), TextWrapping = TextWrapping.Wrap };
            _ma = new TextBlock { FontSize = CO_NHO, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            _an = new TextBlock { FontSize = CO_NHO, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            _bam = new TextBlock { FontSize = CO_NHO, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            _hoiChan = HuyHieu();
            _hoi = new TextBlock { FontSize = CO_NHO, VerticalAlignment = VerticalAlignment.Center };
            _hoiNhom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 24, 0) };
            _pgn = new TextBlock { FontSize = CO_TINY, VerticalAlignment = VerticalAlignment.Center, FontFeatures = KieuSo() };

            Classes.Add(UiText.BDp());
            CornerRadius = new CornerRadius(8);
            Padding = new Thickness(LE, 0, LE, 0);

            // Header row: dot in column 0, name in 1, subtitle in 2, right-hand text in 3.
            var anhLai = new Grid { ColumnDefinitions = new ColumnDefinitions(UiText.BGA()), Height = 40 };
            _cham.Margin = new Thickness(0, 0, KHE_NHOM, 0);
            anhLai.Children.Add(_cham);
            Grid.SetColumn(_ten, 1); anhLai.Children.Add(_ten);
            Grid.SetColumn(_phu, 2); anhLai.Children.Add(_phu);
            Grid.SetColumn(_phai, 3); anhLai.Children.Add(_phai);
            _bam.PointerReleased += Chuyen;

            _hoiNhom.Children.Add(_hoiChan);
            _hoiNhom.Children.Add(_hoi);

            // Footer left side: headline, subtitle and the clickable toggle text.
            var hangDuoi = new RemainderPanel { Gian = 1 };
            hangDuoi.Children.Add(_ma);
            hangDuoi.Children.Add(_an);
            hangDuoi.Children.Add(_bam);

            var d3 = new StackPanel { Orientation = Orientation.Horizontal };
            d3.Children.Add(_hoiNhom); d3.Children.Add(_pgn);

            var chan = new ResponsivePairPanel { Margin = new Thickness(0, 8, 0, 8) };
            chan.Children.Add(hangDuoi);
            chan.Children.Add(d3);

            // Root order: header, component line, rule, empty-body text, row grid, rule, footer.
            var goc = new StackPanel();
            goc.Children.Add(anhLai);
            goc.Children.Add(_dinhDanh);
            goc.Children.Add(Vach(new Thickness(0, 3, 0, 0)));
            goc.Children.Add(_thanTrong);
            goc.Children.Add(_than);
            goc.Children.Add(Vach(new Thickness(0, 10, 0, 0)));
            goc.Children.Add(chan);
            Child = goc;
            // Brushes set through Mau are looked up once and do not follow theme changes, so the
            // keys are cleared to force Update to rebuild rows and reassign every brush.
            ActualThemeVariantChanged += (_, _) => { _khoa = UiText.Empty2(); _cauTruc = UiText.Empty2(); if (_d != null) Update(_d, _rong); };
        }

        /// <summary>
        /// Returns a new collection on each call, so every text block gets its own instance.
        /// </summary>
        private static FontFeatureCollection KieuSo()
        { var c = new FontFeatureCollection(); c.Add(FontFeature.Parse(UiText.BDN())); c.Add(FontFeature.Parse(UiText.BGa())); return c; }

        /// <summary>
        /// The background is bound to a resource observable, so separators follow theme changes
        /// without a rebuild.
        /// </summary>
        private Border Vach(Thickness m)
        {
            var v = new Border { Height = 1, Margin = m };
            v.Bind(Border.BackgroundProperty, this.GetResourceObservable(UiText.Bcz()));
            return v;
        }

        /// <summary>
        /// A 14×14 badge with a ring and a glyph, both bound to the same resource key; used in the
        /// footer and on rows whose r[4] matches.
        /// </summary>
        private static Control HuyHieu()
        {
            var o = new Grid { Width = CO_THAN, Height = CO_THAN, VerticalAlignment = VerticalAlignment.Center };
            var tron = new Ellipse { StrokeThickness = 1, Opacity = 0.6 }; tron.Bind(Shape.StrokeProperty, o.GetResourceObservable(UiText.BDd()));
            var chu = new TextBlock { Text = UiText.V(), FontSize = 10, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; chu.Bind(TextBlock.ForegroundProperty, o.GetResourceObservable(UiText.BDd()));
            o.Children.Add(tron); o.Children.Add(chu);
            return o;
        }

        /// <summary>
        /// One-time resource lookup; unlike the bindings in Vach and HuyHieu it is not refreshed on
        /// theme change.
        /// </summary>
        private IBrush Mau(string id) => RenderHelpers.FindBrushResource(this, id);

        /// <summary>Số cột nhóm theo bề rộng thẻ.</summary>
        private static int SoCotTheoRong(double rg)
        {
            // Width 700 gives conLai 658 and (658+36)/(290+36) = 2.13, so 2 columns; 1000 gives 3;
            // 300 gives 0.9, raised to 1. The result is capped at 4.
            var conLai = rg - LE - LE - 2;
            return Math.Max(1, Math.Min(4,
                (int)((conLai + KHE_COT) / (COT_MIN + KHE_COT))));
        }

        /// <summary>Cập nhật thẻ cho một máy. <paramref name="width"/> là bề rộng thẻ cho tách cột.</summary>
        public void Update(ItemSummary ba, double width)
        {
            _rong = width;
            int cot = SoCotTheoRong(width);
            // Moving to a different source position collapses the notes again.
            if (ba.Source.Position != _sa) { _xemHet = false; _sa = ba.Source.Position; }
            string khoa = ba.Key + UiText.ah() + cot + UiText.ah() + _xemHet
                + UiText.ah() + Math.Round(width) + UiText.ah() + ActualThemeVariant;
            // Nothing visible changed, so no control is touched.
            if (khoa == _khoa) return;
            _khoa = khoa; _d = ba; _soCot = cot;

            var hop = ba.Source; var tom = ba.Item;
            // The empty-slot result picks the background, border and name colors below.
            bool chon = ReportBuilder.IsEmptySlot(hop, ba.Dong.Count);
            Background = Mau(chon ? UiText.BcY() : UiText.Bcx());
            BorderBrush = Mau(chon ? UiText.Bcz() : UiText.BcZ());

            _cham.Fill = Mau(Stt(ReportBuilder.GetCellColor(hop)));
            GanChu(_ten, hop.Name);
            _ten.Foreground = Mau(chon ? UiText.BDa() : UiText.BDA());
            // The name takes at most 45% of the inner width, but never less than 80: width 700
            // gives (700-40)*0.45 = 297.
            _ten.MaxWidth = Math.Max(80, (width - LE - LE) * 0.45);
            GanChu(_phu, ReportBuilder.BuildTitle(hop, tom));
            _phu.Foreground = Mau(UiText.BDa());
            GanChu(_phai, ReportBuilder.BuildDetail(hop, tom));
            _phai.Foreground = Mau(UiText.BDb());

            _dinhDanh.IsVisible = ReportBuilder.HasComponents(tom);
            GanChu(_dinhDanh, ReportBuilder.BuildComponentText(tom));
            _dinhDanh.Foreground = Mau(UiText.BDb());

            // Besides the groups, BuildGroups reports flags that feed BuildActionCell and the
            // visibility of the footer badge group.
            var cum = ReportBuilder.BuildGroups(ba.Dong, _xemHet, out var daDoi, out var an, out var conChua);
            var tongDong = cum.Sum(c => c.Dong.Count);

            // The body counts as empty with no rows at all or with groups that hold no rows.
            bool trong = (ba.Dong.Count == 0 || tongDong == 0);
            _thanTrong.IsVisible = trong;
            _than.IsVisible = !trong;
            if (trong)
            {
                GanChu(_thanTrong, ReportBuilder.GetTypeLabel(ba.Dong.Count));
                _thanTrong.Foreground = Mau(UiText.BDb());
                _dong.Clear();
                // Clearing the structural key makes the next non-empty body rebuild rather than
                // patch rows that were cleared.
                _cauTruc = UiText.Empty2();
            }
            else
            {
                // The key covers what DongMoi fixes at build time: row id, r[6] style choice,
                // whether r[3] is empty (its visibility) and r[4] badge choice. The texts r[2] and
                // r[3] are left out because VaDong patches them.
                var cau = cot + UiText.ah() + Math.Round(width) + UiText.ah()
                    + string.Join(UiText.BGB(), cum.Select(c => c.GroupId + UiText.LT() + string.Join(UiText.uJ(), c.Dong.Select(r => r[0] + UiText.bG() + r[6] + UiText.bG() + r[3].Length + UiText.bG() + r[4]))));
                if (cau != _cauTruc)
                {
                    _cauTruc = cau;
                    Dung(cum, cot, width);
                }
                else
                {
                    // Khớp khung là giá trị đổi tại chỗ: vá text.
                    foreach (var c in cum) foreach (var r in c.Dong) VaDong(r);
                }
            }

            // The action cell depends on the expanded flag, so toggling changes the footer text as
            // well as the rows.
            var hang = ReportBuilder.BuildActionCell(hop, daDoi, an, _xemHet, ba.PgnChua, ba.PageCount);
            GanChu(_ma, hang.Headline); _ma.Foreground = Mau(hop.SoDang > 0 ? UiText.BDd() : UiText.BDa());

            GanChu(_an, hang.Subtitle); _an.Foreground = Mau(UiText.BDb());
            // The subtitle shows only when both it and the footer text are non-empty.
            _an.IsVisible = hang.Footer.Length > 0 && hang.Subtitle.Length > 0;
            // The toggle text hides when there is no footer text, leaving nothing to click.
            GanChu(_bam, hang.Footer); _bam.Foreground = Mau(UiText.BDC()); _bam.IsVisible = hang.Footer.Length > 0;

            // The badge and hover text show only when BuildGroups reported conChua.
            _hoiNhom.IsVisible = conChua;
            GanChu(_hoi, hang.Hover); _hoi.Foreground = Mau(UiText.BDb());
            GanChu(_pgn, hang.Pages); _pgn.Foreground = Mau(UiText.BDb());
        }

        /// <summary>Khóa tài nguyên màu cho trạng thái.</summary>
        private static string Stt(CellColor s) => s switch
        { CellColor.Do => UiText.BDe(), 
           CellColor.Vang => UiText.BDd(), 
             CellColor.Xanh => UiText.BDD(),
            _ => UiText.BcZ() };

        /// <summary>
        /// Null becomes the empty value, and the assignment is skipped when the text already
        /// matches.
        /// </summary>
        private static void GanChu(TextBlock o, string t)
        { t ??= UiText.Empty2(); if (o.Text != t) o.Text = t; }

        /// <summary>Dựng các nhóm dòng theo bề rộng thẻ; đổi bề rộng là dựng lại.</summary>
        private void Dung(List<ResultGroup> cum, int cot, double width)
        {
            // Clearing _dong with the controls stops VaDong from patching rows no longer in the
            // tree.
            _than.Children.Clear();
            _than.ColumnDefinitions.Clear();
            _dong.Clear();

            // Width 700 with 2 columns gives (700-40-2-36)/2 = 311 per column, never below 60;
            // used only to cap row value widths.
            var rgCot = Math.Max(60, (width - LE - LE - 2 - (cot - 1) * KHE_COT) / cot);
            for (int i = 0; i < cot; i++) _than.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var oCot = new StackPanel[cot];
            for (int i = 0; i < cot; i++)
            {
                oCot[i] = new StackPanel { Margin = new Thickness(i > 0 ? KHE_COT : 0, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(oCot[i], i);
                _than.Children.Add(oCot[i]);
            }

            // LayoutBest receives only the row count of each group and fills chia with segments
            // giving group index, column, row range and a continuation flag.
            var cumRaChu = cum.Select(c => c.Dong.Count).ToArray();
            var chia = new List<Rendering.LineSegment>();
            ReportBuilder.LayoutBest(cumRaChu, cot, 24f, 24f, 12f, chia);

            foreach (var d in chia)
            {
                var cum0 = cum[d.Nhom];
                // The column index is clamped so a segment can never address a panel past the last
                // one.
                var o = oCot[Math.Min(cot - 1, d.Column)];
                // A group split across columns gets the ReportBuilder.ChuTiep suffix on its later
                // headers.
                var dau = Dau(cum0.GroupName + (d.Tiep ? ReportBuilder.ChuTiep : UiText.Empty2()));
                // Only a header below existing content in the same column gets the group gap.
                if (o.Children.Count > 0) dau.Margin = new Thickness(0, KHE_NHOM, 0, 0);
                o.Children.Add(dau);
                for (int k = d.StartIndex; k < d.EndIndex; k++)
                    o.Children.Add(DongMoi(cum0.Dong[k], rgCot));
            }
        }

        private Control Dau(string ten)
        {
            // Headers are upper-cased with the invariant culture and colored once from the current
            // theme.
            var chu = new TextBlock
            {
                Text = ten.ToUpperInvariant(), FontSize = CO_TINY, FontWeight = FontWeight.Bold,
                LetterSpacing = 1, Foreground = Mau(UiText.BDC()), TextTrimming = TextTrimming.CharacterEllipsis
            };
            var s = new StackPanel { Height = CAO_HANG };
            s.Children.Add(chu);
            s.Children.Add(Vach(new Thickness(0, 5, 0, 0)));
            return s;
        }

        /// <summary>Một dòng; giữ lại phần chữ đã dựng để vá text tại chỗ.</summary>
        private Control DongMoi(string[] r, double colW)
        {
            // r[6] picks the style. The empty value gets a bold numeric value followed by the r[3]
            // suffix; the other branch leaves the suffix block out of the tree.
            var txt = r[6];
            var ten = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var hu = new TextBlock { FontSize = CO_TINY, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), Foreground = Mau(UiText.BDa()) };
            var val = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            if (txt == UiText.Empty2())
            {
                ten.FontSize = CO_THAN; ten.FontWeight = FontWeight.Bold;
                ten.FontFeatures = KieuSo(); ten.Foreground = Mau(UiText.BDA());
                val.Children.Add(ten); val.Children.Add(hu);
            }
            else
            {
                // Three r[6] values give bold text, and the Bk value also gets its own color.
                bool dam = txt == UiText.SJ() || txt == UiText.aRW() || txt == UiText.Bk();
                ten.FontSize = CO_NHO; ten.FontWeight = dam ? FontWeight.Bold : FontWeight.Normal;
                ten.Foreground = Mau(txt == UiText.Bk() ? UiText.BDd() : dam ? UiText.BDA() : txt == UiText.Si() ? UiText.BDa() : UiText.BDb());
                // Giá trị chiếm tối đa khoảng 62% bề rộng cột.
                ten.MaxWidth = Math.Max(LE, colW * 0.62 - 10 - (txt == UiText.SJ() ? 14 : 0));
                if (txt == UiText.SJ()) val.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Mau(UiText.BDC()), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                val.Children.Add(ten);
            }
            // The suffix hides when r[3] is empty; this is set only here, which is why its length
            // is part of the structural key.
            ten.Text = r[2]; hu.Text = r[3]; hu.IsVisible = r[3].Length > 0;
            var ten0 = new TextBlock { Text = r[1], FontSize = CO_NHO, Foreground = Mau(UiText.BDa()), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

            var ben = new RemainderPanel { Margin = new Thickness(0, 0, 10, 0) };
            ben.Children.Add(ten0);
            // A badge goes after the label only when r[4] equals the Kc value.
            if (r[4] == UiText.Kc()) { var w = HuyHieu(); w.Margin = new Thickness(6, 0, 0, 0); ben.Children.Add(w); }

            // Label side in column 0 and value side in column 1 of a row fixed at CAO_HANG.
            var grid = new Grid { Height = CAO_HANG, ColumnDefinitions = new ColumnDefinitions(UiText.BGb()) };
            grid.Children.Add(ben);
            Grid.SetColumn(val, 1); grid.Children.Add(val);
            // A later row with the same id overwrites the entry, so only that row is patched
            // afterwards.
            _dong[r[0]] = new TextBlock[] { ten, hu };
            return grid;
        }

        /// <summary>Vá text một dòng vẫn còn trên cùng cấu trúc.</summary>
        private void VaDong(string[] r)
        {
            // Rows with no entry in the map are skipped without error.
            if (!_dong.TryGetValue(r[0], out var a)) return;
            GanChu(a[0], r[2]); GanChu(a[1], r[3]);
        }

        private void Chuyen(object? sender, PointerReleasedEventArgs e)
        {
            // Only a left-button release toggles.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            _xemHet = !_xemHet;
            // Both keys are cleared so Update does not return early and rebuilds the rows that
            // BuildGroups now returns for the new flag.
            _cauTruc = UiText.Empty2();
            _khoa = UiText.Empty2();
            if (_d != null) Update(_d, _rong);
        }
    }
}
