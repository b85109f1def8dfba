/*
 * Draws a comparison card with a caption column on the left, then a file column and an ECM column,
 * each under a title strip that also hosts a header panel. Row values are read through delegates.
 * RefreshIfChanged polls them into a snapshot string and relayouts and repaints only when that
 * string changes. OnLayout and OnPaint both call ComputeLayout, so the placed controls and the
 * painted text use the same column split. Each paint records the texts that overflow their space,
 * and TuKiemCatChu returns that list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public sealed class CompareCard : Panel
{
    private readonly Workspace ui;
    /// <summary>
    /// Header panels are placed inside the file and ECM title strips. FileHeadNeed and EcmHeadNeed
    /// give the width their content asks for.
    /// </summary>
    public readonly Panel FileHead = new Panel();
    public readonly Panel EcmHead = new Panel();
    /// <summary>
    /// Each row takes one RowHeight band below the header, in list order. OnLayout adds a row's
    /// FileControl as a child the first time it finds one that is not yet parented here.
    /// </summary>
    public readonly List<CompareRow> Rows = new List<CompareRow>();
    public string FileTitle = "TỆP THAM CHIẾU";
    public string EcmTitle = "ECM ĐANG ĐỌC";
    /// <summary>
    /// The message line is drawn under the rows. When MessageWarning returns true, the line uses
    /// the warning color instead of the muted one. Both delegates are read on each paint and on
    /// each RefreshIfChanged.
    /// </summary>
    public Func<string> Message;
    public Func<bool> MessageWarning;
    /// <summary>
    /// Holds the snapshot string from the last RefreshIfChanged. Apply resets it to null so the
    /// next poll always relayouts.
    /// </summary>
    private string last;
    /// <summary>
    /// When this delegate returns a non-null list, the pairs are drawn in the ECM column instead of
    /// each row's Ecm value, at most two per row.
    /// </summary>
    public Func<IList<KeyValuePair<string, string>>> EcmFields;
    /// <summary>
    /// Widths are in pixels, added to a scaled gap. A value of zero means the panel asks for no
    /// room, and titles are then never hidden for that side.
    /// </summary>
    public int FileHeadNeed;
    public int EcmHeadNeed;
    /// <summary>
    /// This is an unscaled threshold compared against Width. At S = 1.25, compact captions start
    /// below 1750 pixels.
    /// </summary>
    public float CompactBelow = 1400F;
    private float capScale;
    private bool capCompact;
    /// <summary>
    /// A value of -1 means not measured yet. The cached width is recomputed when the scale, the
    /// compact mode or the row captions change.
    /// </summary>
    private int capCache = -1;
    /// <summary>
    /// Holds the newline-joined captions the cache was measured for. Any change in caption text
    /// forces a new measurement.
    /// </summary>
    private string capKey;
    /// <summary>
    /// Cleared at the start of each paint and refilled with one entry per text wider than its
    /// space.
    /// </summary>
    private readonly List<string> clipped = new List<string>();

    /// <summary>
    /// The card docks to fill its parent and adds both header panels up front. Row controls are
    /// added later by OnLayout.
    /// </summary>
    public CompareCard(Workspace workspace)
    {
        ui = workspace;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        FileHead.Margin = EcmHead.Margin = Padding.Empty;
        Controls.Add(FileHead);
        Controls.Add(EcmHead);
    }

    /// <summary>
    /// Every dimension below is a base size times this scale, truncated to int. For example, Head
    /// at S = 1.5 is 87.
    /// </summary>
    private float S { get { return ui.Scale; } }
    private int Head { get { return (int)(58 * S); } }
    private int RowHeight { get { return (int)(34 * S); } }
    private int MessageHeight { get { return (int)(30 * S); } }
    /// <summary>
    /// The total is the header band, one band per row, the message line and 2 extra pixels. At S =
    /// 1 with 5 rows that is 58 + 170 + 30 + 2 = 260.
    /// </summary>
    public int PreferredHeight { get { return Head + Rows.Count * RowHeight + MessageHeight + 2; } }

    /// <summary>
    /// The title width is the measured title text in the 11-point title font plus 26 scaled pixels.
    /// OnLayout uses it as the header panel inset, and OnPaint uses it as the title's draw width.
    /// </summary>
    private int TitleWidth(string title)
    {
        return TextMeasure.Measure(title, ui.Font(11f, true, false), Size.Empty, TextFormatFlags.NoPadding).Width + (int)(26 * S);
    }

    private bool Compact { get { return Width < CompactBelow * S; } }

    /// <summary>
    /// Outside compact mode the width is a fixed 150 scaled pixels. In compact mode it is the
    /// widest caption plus 32, clamped between 90 and 150 scaled. At S = 1 with a widest caption of
    /// 80, that is max(90, min(150, 112)) = 112. The result is cached against scale, mode and
    /// caption text, because layout and paint both read this property.
    /// </summary>
    private int CaptionWidth
    {
        get
        {
            bool compact = Compact;
            string key = string.Join("\n", Rows.ConvertAll(r => r.Caption));
            if (capCache >= 0 && capScale == S && capCompact == compact && key == capKey)
            {
                return capCache;
            }

            int width = (int)(150 * S);
            if (compact)
            {
                int widest = 0;
                Font font = ui.Font(13f);
                foreach (CompareRow row in Rows)
                {
                    if (!string.IsNullOrEmpty(row.Caption))
                    {
                        widest = Math.Max(widest, TextMeasure.Measure(row.Caption, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
                    }
                }

                width = Math.Max((int)(90 * S), Math.Min(width, widest + (int)(32 * S)));
            }

            capCache = width;
            capScale = S;
            capCompact = compact;
            capKey = key;
            return width;
        }
    }

    /// <summary>
    /// Splits the width right of the caption column into a file column (ColF) and an ECM column
    /// (ColE). Each side needs its title width plus its header panel need, and the ECM side also
    /// needs the EcmFields width.
    /// </summary>
    private CompareLayout ComputeLayout()
    {
        CompareLayout layout;
        layout = default(CompareLayout);
        layout.Cap = CaptionWidth;
        // Clamped to at least 2 so the split below never starts from a zero or negative width.
        int available = Math.Max(2, Width - layout.Cap);
        int gap = (int)(12 * S);
        layout.TitleF = (layout.TitleE = true);
        int fileNeed = ((FileHeadNeed > 0) ? (FileHeadNeed + gap) : 0);
        int ecmNeed = ((EcmHeadNeed > 0) ? (EcmHeadNeed + gap) : 0);
        int fieldsWidth = 0;
        // Fields are measured only when a header panel needs room. Otherwise fieldsWidth stays 0
        // and the split ignores them.
        if ((fileNeed > 0 || ecmNeed > 0) && EcmFields != null)
        {
            IList<KeyValuePair<string, string>> list = EcmFields();
            if (list != null && list.Count > 0)
            {
                int columns;
                int[] keyWidths;
                int[] valueWidths;
                fieldsWidth = MeasureEcmFields(list, out columns, out keyWidths, out valueWidths);
            }
        }

        int fileWidth = fileNeed + TitleWidth(FileTitle);
        // The ECM side needs the larger of its title plus panel need and the fields width.
        int ecmWidth = Math.Max(ecmNeed + TitleWidth(EcmTitle), fieldsWidth);
        // Titles are hidden only when a header panel needs room and the two sides overflow. The
        // ECM title goes first, then the file title, and each is replaced by just a gap.
        if (fileNeed > 0 || ecmNeed > 0)
        {
            if (fileWidth + ecmWidth > available)
            {
                layout.TitleE = false;
                ecmWidth = Math.Max(ecmNeed + gap, fieldsWidth);
            }

            if (fileWidth + ecmWidth > available)
            {
                layout.TitleF = false;
                fileWidth = fileNeed + gap;
            }
        }

        // The file column gets its need, or half the space if the ECM side still fits in the rest.
        // For example, available 1000, file 200 and ECM 300 give max(200, min(500, 700)) = 500.
        layout.ColF = Math.Max(fileWidth, Math.Min(available / 2, available - ecmWidth));
        // If the ECM side still does not fit, the space is split in proportion to the two needs.
        // Available 600 with needs of 400 each gives 300 apiece. The file column is then capped so
        // the ECM header panel keeps its need plus a gap.
        if (available - layout.ColF < ecmWidth)
        {
            layout.ColF = (int)((long)available * (long)fileWidth / Math.Max(1, fileWidth + ecmWidth));
            if (ecmNeed > 0)
            {
                layout.ColF = Math.Max(0, Math.Min(layout.ColF, available - (ecmNeed + gap)));
            }
        }

        layout.ColE = available - layout.ColF;
        layout.EcmColumnX = layout.Cap + layout.ColF;
        return layout;
    }

    /// <summary>
    /// Refresh repaints at once, and OnPaint clears and refills clipped. The returned array is a
    /// copy of what that paint recorded.
    /// </summary>
    public IList<string> TuKiemCatChu()
    {
        Refresh();
        return clipped.ToArray();
    }

    /// <summary>
    /// Records the text when its single-line width exceeds the given width by more than one pixel.
    /// Empty text and non-positive widths are ignored.
    /// </summary>
    private void CheckClip(Graphics g, string text, Font font, int width)
    {
        if (string.IsNullOrEmpty(text) || width <= 0)
        {
            return;
        }

        int needed = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        if (needed > width + 1)
        {
            clipped.Add("[" + text + "] rộng " + needed + ", cột " + width);
        }
    }

    /// <summary>
    /// Reapplies palette colors to the header panels and row controls. It then clears the snapshot
    /// and relayouts and repaints right away, so the next poll also sees a change.
    /// </summary>
    public void Apply()
    {
        Palette colors = ui.Colors();
        FileHead.BackColor = (EcmHead.BackColor = colors.Input);
        foreach (CompareRow row in Rows)
        {
            if (row.FileControl != null)
            {
                row.FileControl.BackColor = colors.Card;
            }
        }

        last = null;
        PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// Builds one string from each row's File, Ecm and Mark values, every ECM field, and the
    /// message with its warning flag. Layout and repaint run only when this string differs from the
    /// last one, so frequent calls stay cheap.
    /// </summary>
    public void RefreshIfChanged()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (CompareRow row in Rows)
        {
            sb.Append(row.File != null ? row.File() : string.Empty).Append('|').Append(row.Ecm != null ? row.Ecm() : string.Empty).Append('|').Append(row.Mark != null ? row.Mark() : 0)
                .Append('\n');
        }

        if (EcmFields != null)
        {
            IList<KeyValuePair<string, string>> list = EcmFields();
            if (list != null)
            {
                foreach (KeyValuePair<string, string> item in list)
                {
                    sb.Append(item.Key).Append('=').Append(item.Value).Append('\n');
                }
            }
        }

        sb.Append(Message != null ? Message() : string.Empty).Append(MessageWarning != null && MessageWarning());
        string text = sb.ToString();
        if (text != last)
        {
            last = text;
            PerformLayout();
            Invalidate();
        }
    }

    /// <summary>
    /// Places each header panel after its title, or after just a gap when the title is hidden. Each
    /// row's FileControl goes into its file cell, inset 14 scaled pixels from the left and 3 from
    /// the top. Bounds are reassigned only when they differ, because each assignment raises layout
    /// and resize events.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        CompareLayout layout = ComputeLayout();
        int gap = (int)(12 * S);
        int fileInset = (layout.TitleF ? TitleWidth(FileTitle) : gap);
        int ecmInset = (layout.TitleE ? TitleWidth(EcmTitle) : gap);
        // Panels span the header band minus 8 scaled pixels at the top and bottom. Sizes are
        // clamped to 1 so a narrow column never yields a zero or negative size.
        Rectangle fileBounds = new Rectangle(layout.Cap + fileInset, (int)(8 * S), Math.Max(1, layout.ColF - fileInset - gap), Math.Max(1, Head - (int)(16 * S)));
        if (FileHead.Bounds != fileBounds)
        {
            FileHead.Bounds = fileBounds;
        }

        Rectangle ecmBounds = new Rectangle(layout.EcmColumnX + ecmInset, (int)(8 * S), Math.Max(1, layout.ColE - ecmInset - gap), Math.Max(1, Head - (int)(16 * S)));
        if (EcmHead.Bounds != ecmBounds)
        {
            EcmHead.Bounds = ecmBounds;
        }

        for (int i = 0; i < Rows.Count; i++)
        {
            Control fileControl = Rows[i].FileControl;
            if (fileControl != null)
            {
                if (fileControl.Parent != this)
                {
                    Controls.Add(fileControl);
                }

                Rectangle rowBounds = new Rectangle(layout.Cap + (int)(14 * S), Head + i * RowHeight + (int)(3 * S), Math.Max(1, layout.ColF - (int)(26 * S)), Math.Max(1, RowHeight - (int)(6 * S)));
                if (fileControl.Bounds != rowBounds)
                {
                    fileControl.Bounds = rowBounds;
                }
            }
        }
    }

    /// <summary>
    /// Returns true for text of at least five characters with no space, containing only letters,
    /// digits, '-', '_' or '.', and at least one digit. "AB-123" qualifies, "ABCDE" does not (no
    /// digit), and "A1 B2C" does not (space). Values that qualify are drawn in the third font.
    /// </summary>
    private static bool LooksLikeCode(string s)
    {
        if (s.Length < 5 || s.IndexOf(' ') >= 0)
        {
            return false;
        }

        bool hasDigit = false;
        string text = s;
        foreach (char c in text)
        {
            if (char.IsDigit(c))
            {
                hasDigit = true;
            }
            else if (!char.IsLetter(c) && c != '-' && c != '_' && c != '.')
            {
                return false;
            }
        }

        return hasDigit;
    }

    /// <summary>
    /// Paints, in order: the rounded card, header band, grid lines, titles, captions, file values,
    /// ECM values or fields, and the message. The layout is recomputed here so painting uses the
    /// same split as OnLayout.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Palette colors = ui.Colors();
        Graphics graphics = e.Graphics;
        graphics.Clear((Parent != null) ? Parent.BackColor : colors.Background);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        clipped.Clear();
        CompareLayout layout = ComputeLayout();
        int cap = layout.Cap;
        int fileColumn = layout.ColF;
        int ecmX = layout.EcmColumnX;
        int pad = (int)(14 * S);
        using (GraphicsPath graphicsPath = Drawing.Round(new RectangleF(0.5F, 0.5F, Width - 1, Height - 1), 7 * S))
        {
            using (SolidBrush brush = new SolidBrush(colors.Card))
            {
                graphics.FillPath(brush, graphicsPath);
            }

            // The header band is clipped to the rounded outline so its top corners stay rounded.
            // The graphics state is restored before the grid is drawn.
            GraphicsState state = graphics.Save();
            graphics.SetClip(graphicsPath);
            using (SolidBrush brush2 = new SolidBrush(colors.Input))
            {
                graphics.FillRectangle(brush2, 0, 0, Width, Head);
            }

            graphics.Restore(state);
            // Grid lines are drawn without antialiasing so one-pixel lines stay sharp.
            // Antialiasing is switched back on for the curved outline.
            graphics.SmoothingMode = SmoothingMode.None;
            using (Pen pen = new Pen(colors.Border))
            {
                graphics.DrawLine(pen, 1, Head, Width - 2, Head);
                graphics.DrawLine(pen, cap, 1, cap, Head);
                // The ECM divider runs through all rows, while the caption divider stops at the
                // header.
                graphics.DrawLine(pen, ecmX, 1, ecmX, Head + Rows.Count * RowHeight);
                for (int i = 1; i <= Rows.Count; i++)
                {
                    graphics.DrawLine(pen, 1, Head + i * RowHeight, Width - 2, Head + i * RowHeight);
                }
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen2 = new Pen(colors.Border))
            {
                graphics.DrawPath(pen2, graphicsPath);
            }
        }

        Font titleFont = ui.Font(11f, true);
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        if (layout.TitleF)
        {
            TextRenderer.DrawText(graphics, FileTitle, titleFont, new Rectangle(cap + pad, 0, TitleWidth(FileTitle), Head), colors.Muted, flags);
        }

        if (layout.TitleE)
        {
            TextRenderer.DrawText(graphics, EcmTitle, titleFont, new Rectangle(ecmX + pad, 0, TitleWidth(EcmTitle), Head), colors.Muted, flags);
        }

        Font captionFont = ui.Font(13f);
        Font valueFont = ui.Font(13f, true);
        Font codeFont = ui.Font(13f, true, true);
        Font badgeFont = ui.Font(11f, true);
        IList<KeyValuePair<string, string>> fields = ((EcmFields != null) ? EcmFields() : null);
        for (int j = 0; j < Rows.Count; j++)
        {
            CompareRow row = Rows[j];
            int top = Head + j * RowHeight;
            // A row with no caption, no File delegate and no FileControl is a spacer and gets no
            // file value.
            bool spacer = string.IsNullOrEmpty(row.Caption) && row.File == null && row.FileControl == null;
            TextRenderer.DrawText(graphics, row.Caption, captionFont, new Rectangle(pad, top, cap - pad, RowHeight), colors.Muted, flags);
            CheckClip(graphics, row.Caption, captionFont, cap - pad);
            if (row.FileControl == null && !spacer)
            {
                string text = ((row.File != null) ? row.File() : null);
                DrawValue(graphics, text, new Rectangle(cap + pad, top, fileColumn - 2 * pad, RowHeight), valueFont, codeFont, colors, 0, badgeFont);
            }

            // Per-row ECM values are drawn only when there are no EcmFields; otherwise the fields
            // fill the ECM column after the loop.
            if (fields == null)
            {
                string text2 = ((row.Ecm != null) ? row.Ecm() : null);
                DrawValue(graphics, text2, new Rectangle(ecmX + pad, top, Width - ecmX - 2 * pad, RowHeight), valueFont, codeFont, colors, (row.Mark != null) ? row.Mark() : 0, badgeFont);
            }
        }

        if (fields != null)
        {
            DrawEcmFields(graphics, fields, ecmX, colors, valueFont, codeFont, badgeFont);
        }

        // The message occupies the band below the last row and is skipped when empty.
        string text3 = ((Message != null) ? Message() : null);
        if (!string.IsNullOrEmpty(text3))
        {
            TextRenderer.DrawText(graphics, text3, ui.Font(12f), new Rectangle(pad, Head + Rows.Count * RowHeight, Width - 2 * pad, MessageHeight), (MessageWarning != null && MessageWarning()) ? colors.Warning : colors.Muted, flags);
        }
    }

    /// <summary>
    /// Fills the first sub-column down the rows, then the second, showing at most two fields per
    /// row. For example, 4 rows and 6 fields put fields 0–3 on the left and 4–5 on the right.
    /// Fields beyond twice the row count are not drawn.
    /// </summary>
    private void DrawEcmFields(Graphics g, IList<KeyValuePair<string, string>> fields, int ox, Palette c, Font key, Font val, Font mark)
    {
        int rowCount = Math.Max(1, Rows.Count);
        int shown = Math.Min(fields.Count, rowCount * 2);
        int pad = (int)(14 * S);
        int gap = (int)(12 * S);
        int total = Math.Max(1, Width - ox);
        Font font = ui.Font(12f);
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        int columns;
        int[] keyWidths;
        int[] valueWidths;
        MeasureEcmFields(fields, out columns, out keyWidths, out valueWidths);
        int[] widths = new int[columns];
        widths[0] = total / columns;
        if (columns > 1)
        {
            widths[1] = total - widths[0];
        }

        if (columns > 1)
        {
            int need0 = keyWidths[0] + gap + valueWidths[0] + 2 * pad;
            int need1 = keyWidths[1] + gap + valueWidths[1] + 2 * pad;
            // When either half is too small, the first sub-column gets a share proportional to its
            // need, clamped to 35–65% of the total. If both needs fit, it is then pushed to give
            // each side its need. For total 600, need0 400 and need1 150: the proportional share
            // is 436, clamped to 390, then max(400, min(390, 450)) = 400, leaving 200.
            if (need0 > widths[0] || need1 > widths[1])
            {
                widths[0] = Math.Max(total * 35 / 100, Math.Min(total * 65 / 100, (int)((long)total * (long)need0 / Math.Max(1, need0 + need1))));
                if (need0 + need1 <= total)
                {
                    widths[0] = Math.Max(need0, Math.Min(widths[0], total - need1));
                }

                widths[1] = total - widths[0];
            }

            g.SmoothingMode = SmoothingMode.None;
            using (Pen pen = new Pen(c.Border))
            {
                // The divider between sub-columns spans every row, even when the second sub-column
                // has fewer fields.
                g.DrawLine(pen, ox + widths[0], Head, ox + widths[0], Head + rowCount * RowHeight);
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
        }

        int column = 0;
        int x = ox;
        while (column < columns)
        {
            int first = column * rowCount;
            int end = Math.Min(shown, first + rowCount);
            int left = x + pad;
            int inner = Math.Max(1, widths[column] - 2 * pad);
            // The key gets its measured width, but no more than what the value and gap leave. That
            // cap is never below 40% of the inner width.
            int keyWidth = Math.Max(1, Math.Min(keyWidths[column], Math.Max((int)((float)inner * 0.4f), inner - valueWidths[column] - gap)));
            for (int i = first; i < end; i++)
            {
                int top = Head + (i - first) * RowHeight;
                TextRenderer.DrawText(g, fields[i].Key ?? string.Empty, font, new Rectangle(left, top, keyWidth, RowHeight), c.Muted, flags);
                CheckClip(g, fields[i].Key, font, keyWidth);
                DrawValue(g, fields[i].Value, new Rectangle(left + keyWidth + gap, top, Math.Max(1, inner - keyWidth - gap), RowHeight), key, val, c, 0, mark);
            }

            x += widths[column];
            column++;
        }
    }

    /// <summary>
    /// Returns the total width the shown fields need. For each sub-column that is the widest key,
    /// plus a gap, plus the widest value, plus padding on both sides. Values are measured after the
    /// same substitutions and trimming that DrawValue applies, and blank values are measured as the
    /// missing-value text.
    /// </summary>
    private int MeasureEcmFields(IList<KeyValuePair<string, string>> fields, out int columns, out int[] keyWidths, out int[] valueWidths)
    {
        int rowCount = Math.Max(1, Rows.Count);
        int shown = Math.Min(fields.Count, rowCount * 2);
        int pad = (int)(14 * S);
        int gap = (int)(12 * S);
        // A second sub-column is used only when more fields are shown than there are rows.
        columns = ((shown > rowCount) ? 2 : 1);
        Font font = ui.Font(12f);
        Font font2 = ui.Font(13f, true);
        Font font3 = ui.Font(13f, true, true);
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        keyWidths = new int[columns];
        valueWidths = new int[columns];
        int total = 0;
        for (int i = 0; i < columns; i++)
        {
            for (int j = i * rowCount; j < Math.Min(shown, i * rowCount + rowCount); j++)
            {
                keyWidths[i] = Math.Max(keyWidths[i], TextMeasure.Measure(fields[j].Key ?? string.Empty, font, Size.Empty, flags).Width + (int)(2 * S));
                string text = (string.IsNullOrWhiteSpace(fields[j].Value) ? Resources.UiText.MissingValue() : fields[j].Value.Replace(Resources.UiText.StripFirst(), Resources.UiText.StripReplacement()).Replace(Resources.UiText.StripSecond(), Resources.UiText.StripReplacement())
                    .Trim());
                valueWidths[i] = Math.Max(valueWidths[i], TextMeasure.Measure(text, LooksLikeCode(text) ? font3 : font2, Size.Empty, flags).Width + (int)(14 * S));
            }

            total += keyWidths[i] + gap + valueWidths[i] + 2 * pad;
        }

        return total;
    }

    /// <summary>
    /// Draws a single-line value, using the code font when LooksLikeCode holds, followed by an
    /// optional rounded badge chosen by mark: 1 accent, 2 muted, 3 warning, any other value none.
    /// Blank text or the missing-value text draws the missing-value marker in the normal font,
    /// without a badge.
    /// </summary>
    private void DrawValue(Graphics g, string text, Rectangle area, Font keyFont, Font valueFont, Palette c, int mark, Font markFont)
    {
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        if (string.IsNullOrWhiteSpace(text) || text == Resources.UiText.MissingValue())
        {
            TextRenderer.DrawText(g, Resources.UiText.MissingValue(), keyFont, area, c.Muted, flags);
            return;
        }

        text = text.Replace(Resources.UiText.StripFirst(), Resources.UiText.StripReplacement()).Replace(Resources.UiText.StripSecond(), Resources.UiText.StripReplacement()).Trim();
        Font font = (LooksLikeCode(text) ? valueFont : keyFont);
        string badge;
        switch (mark)
        {
            case 3:
                badge = Resources.UiText.MarkWarningText();
                break;
            case 2:
                badge = Resources.UiText.MarkMutedText();
                break;
            case 1:
                badge = Resources.UiText.MarkAccentText();
                break;
            default:
                badge = null;
                break;
        }

        string badgeText = badge;
        int badgeWidth = ((badgeText == null) ? 0 : (TextRenderer.MeasureText(g, badgeText, markFont, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(18 * S)));
        int needed = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width + (int)(4 * S);
        // The text is limited to the room left after the badge and a 10-pixel gap, so the badge
        // sits right after the text. Any clipping is recorded for TuKiemCatChu.
        int width = Math.Min(needed, Math.Max(1, area.Width - badgeWidth - (int)(10 * S)));
        if (needed > width + 1)
        {
            clipped.Add(Resources.UiText.ClipOpen() + text + Resources.UiText.ClipWidth() + needed + Resources.UiText.ClipColumn() + width);
        }

        TextRenderer.DrawText(g, text, font, new Rectangle(area.X, area.Y, width, area.Height), c.Text, flags);
        if (badgeText == null)
        {
            return;
        }

        Color color;
        switch (mark)
        {
            case 3:
                color = c.Warning;
                break;
            case 1:
                color = c.Accent;
                break;
            default:
                color = c.Muted;
                break;
        }
        Color badgeColor = color;
        int badgeHeight = (int)(20 * S);
        // The badge is vertically centered and starts 8 scaled pixels after the text. The 0.5
        // offsets put the one-pixel outline on pixel centers.
        RectangleF rectangleF = new RectangleF((float)(area.X + width + (int)(8 * S)) + 0.5F, area.Y + (area.Height - badgeHeight) / 2 + 0.5F, badgeWidth - 1, badgeHeight - 1);
        using (GraphicsPath path = Drawing.Round(rectangleF, (float)badgeHeight / 2F))
        {
            using (Pen pen = new Pen(badgeColor))
            {
                g.DrawPath(pen, path);
            }
        }

        TextRenderer.DrawText(g, badgeText, markFont, Rectangle.Round(rectangleF), badgeColor, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Cap is the caption column width. ColF and ColE are the file and ECM widths, which sum to the
    /// space right of Cap. EcmColumnX is the ECM column's left edge, and TitleF and TitleE say
    /// whether each title is drawn.
    /// </summary>
    private struct CompareLayout
    {
        public int Cap;
        public int ColF;
        public int ColE;
        public int EcmColumnX;
        public bool TitleF;
        public bool TitleE;
    }
}
