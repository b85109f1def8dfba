/*
 * Self-drawn WinForms pieces that take their scale, fonts and colours from a shared Workspace on
 * every layout and paint. AreaTile takes over an existing CheckBox and lays it out inside a
 * rounded tile. StatusBlock, Segments and FieldTable draw content they pull from delegate fields
 * at paint time. StatusBlock and FieldTable offer RefreshIfChanged, which can be called again and
 * again because it repaints only when a key string built from the delegates' current output
 * differs from the last one. ReadOnlyScrollPanel installs an application-wide message filter while
 * its handle exists so wheel messages over its visible area scroll it. CompareRow only holds a
 * caption and delegates.
 */
namespace MelviRo.FlashUi
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    /// <summary>
    /// Ô bọc một hộp chọn, có thể kèm một dòng chú thích nhỏ bên dưới.
    /// </summary>
    public sealed class AreaTile : Panel
    {
        /// <summary>
        /// Supplies Scale, Font and Colors to every layout and paint, and is used without a null
        /// check, so the tile needs a non-null workspace.
        /// </summary>
        readonly Workspace ui;
        /// <summary>
        /// The caller's CheckBox is added to this panel's Controls, and its Dock and AutoSize are
        /// overwritten below.
        /// </summary>
        readonly CheckBox check;
        readonly Label hint = new Label();

        /// <param name="original">Hộp chọn được đặt vào ô.</param>
        /// <param name="caption">Chú thích hiển thị dưới hộp chọn; null hoặc rỗng sẽ ẩn đi.</param>
        public AreaTile(Workspace workspace, CheckBox original, string caption)
        {
            // ResizeRedraw makes the rounded border repaint at the new size instead of only the
            // newly exposed strip.
            DoubleBuffered = true;
            ResizeRedraw = true;
            ui = workspace;
            check = original;
            Dock = DockStyle.Fill;
            Margin = new Padding(0, 0, 8, 0);
            Controls.Add(check);
            Controls.Add(hint);
            // Mapping null to "" lets the Length test below hide the hint for both null and empty
            // captions.
            hint.Text = caption ?? "";
            // With mnemonics off, an '&' in the caption is shown literally.
            hint.UseMnemonic = false;
            hint.AutoEllipsis = true;
            hint.Visible = hint.Text.Length > 0;
            // Dock None and AutoSize false let the SetBounds calls in OnLayout alone decide the
            // checkbox's size.
            check.Dock = DockStyle.None;
            check.AutoSize = false;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // With a hint, the checkbox sits at the top and the hint is indented under it. Without
            // one, the checkbox is centred vertically. Example at s = 1.5 with a hint: checkbox at
            // (18, 12), 40 high, Width - 36 wide; hint at x 49, y 57. Without a hint and Height 60
            // at s = 1, the checkbox top is (60 - 24) / 2 = 18.
            float s = ui.Scale;
            if (hint.Visible)
            {
                // Math.Max(1, …) keeps widths positive when the tile is narrower than its margins.
                check.SetBounds((int)(12 * s), (int)(8 * s), Math.Max(1, Width - (int)(24 * s)), (int)(27 * s));
                hint.SetBounds((int)(33 * s), (int)(38 * s), Math.Max(1, Width - (int)(38 * s)), (int)(19 * s));
            }
            else
            {
                check.SetBounds((int)(10 * s), Math.Max(0, (Height - (int)(24 * s)) / 2),
                    Math.Max(1, Width - (int)(14 * s)), (int)(24 * s));
            }
            // Font and colours are reassigned on every layout, so a palette or scale change shows
            // once layout runs again. Input matches the fill painted in OnPaint.
            hint.Font = ui.Font(11f, false, false);
            hint.ForeColor = ui.Colors().Muted;
            hint.BackColor = check.BackColor = ui.Colors().Input;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette c = ui.Colors();
            e.Graphics.Clear(c.Card);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset lands the 1-pixel pen on whole pixels. The Card clear above
            // fills the corners outside the rounded path.
            using (GraphicsPath path = Drawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 4 * ui.Scale))
            {
                using (SolidBrush input = new SolidBrush(c.Input))
                    e.Graphics.FillPath(input, path);
                using (Pen border = new Pen(c.Border))
                    e.Graphics.DrawPath(border, path);
            }
        }
    }

    /// <summary>
    /// Khối trạng thái: chip có chấm màu ở trên, dòng việc tiếp theo ở dưới.
    /// </summary>
    public sealed class StatusBlock : Control
    {
        readonly Workspace ui;
        /// <summary>Văn bản chip.</summary>
        public Func<string> Chip;
        /// <summary>
        /// Text for the lower line. A null delegate here, in Chip or in Tone counts as "" or 0.
        /// </summary>
        public Func<string> Next;
        /// <summary>Màu cho chấm và dòng dưới: 0 trung lập, 1 màu nhấn, từ 2 trở lên cảnh báo.</summary>
        public Func<int> Tone;
        /// <summary>
        /// Starts null, and the built key is never null, so the first RefreshIfChanged always
        /// invalidates.
        /// </summary>
        string last;

        public StatusBlock(Workspace workspace)
        {
            ui = workspace;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
        }

        /// <summary>Vẽ lại khi trạng thái hiển thị đổi.</summary>
        public void RefreshIfChanged()
        {
            string key = (Chip != null ? Chip() : "") + "\u0001" + (Next != null ? Next() : "") + "\u0001" + (Tone != null ? Tone() : 0);
            if (key != last)
            {
                last = key;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette c = ui.Colors();
            float s = ui.Scale;
            Graphics g = e.Graphics;
            // The parent's colour is used only when fully opaque; otherwise the fill is Card.
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int tone = Tone != null ? Tone() : 0;
            string chip = Chip != null ? Chip() : "";
            string next = Next != null ? Next() : "";

            Font chipFont = ui.Font(12f, true);
            Size chipSize = TextRenderer.MeasureText(g, chip, chipFont, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // The chip is a right-aligned pill 26*s high and as wide as its text plus 36*s, capped
            // at Width - 2, with its right edge 1 px inside. At Height 80 and s = 1, cy = 40 - 26
            // - 1 = 13, so the chip spans 13 to 39 and the lower line starts at 43.
            int ch = (int)(26 * s);
            int cw = Math.Min(Width - 2, chipSize.Width + (int)(36 * s));
            int cx = Width - cw - 1;
            int cy = Math.Max(0, Height / 2 - ch - (int)(1 * s));
            // A radius of half the height makes both ends fully round.
            using (GraphicsPath path = Drawing.Round(new RectangleF(cx + 0.5f, cy + 0.5f, cw - 1, ch - 1), ch / 2f))
                using (Pen pen = new Pen(c.Border))
                    g.DrawPath(pen, path);
            // Tone 1 gives Accent, 2 and above give Warning, anything else (0 or negative) gives
            // Muted.
            Color dot = tone == 1 ? c.Accent : (tone >= 2 ? c.Warning : c.Muted);
            int dotSize = (int)(8 * s);
            using (SolidBrush dotBrush = new SolidBrush(dot))
                g.FillEllipse(dotBrush, cx + (int)(12 * s), cy + (ch - dotSize) / 2, dotSize, dotSize);
            // Chip text starts 26*s in, past the 8*s dot drawn at 12*s, leaving a 6*s gap.
            TextRenderer.DrawText(g, chip, chipFont,
                new Rectangle(cx + (int)(26 * s), cy, Math.Max(1, cw - (int)(30 * s)), ch), c.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // The lower line is right-aligned across the full width and uses Accent for every tone
            // below 2, so tone 0 dims only the dot.
            TextRenderer.DrawText(g, next, ui.Font(12f, true),
                new Rectangle(0, Height / 2 + (int)(3 * s), Width, (int)(20 * s)),
                tone >= 2 ? c.Warning : c.Accent,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
        }
    }

    /// <summary>
    /// Dải chọn tự vẽ: các mục chia đều chiều rộng, mục đang chọn tô bằng màu
    /// nhấn.  Nhận tiêu điểm, mũi tên trái phải chuyển mục, và vẽ khung tiêu
    /// điểm quanh mục đang chọn.
    /// </summary>
    public sealed class Segments : Control
    {
        readonly Workspace ui;
        /// <summary>
        /// Null entries are drawn and measured as empty text.
        /// </summary>
        public string[] Items = new string[0];

        /// <summary>Chỉ số mục đang chọn, -1 khi chẳng chọn gì.</summary>
        public int Selected = -1;

        /// <summary>
        /// Index of the cell under the mouse, -1 when outside; drives the Soft hover fill.
        /// </summary>
        int hover = -1;

        /// <summary>Bắn khi người dùng chọn một mục khác.  Đổi chọn trong code thì không bắn.</summary>
        public event Action<int> Changed;

        public Segments(Workspace workspace)
        {
            ui = workspace;
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            Margin = Padding.Empty;
            Dock = DockStyle.Fill;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Integer proportional edges tile Width - 1 with no gaps and spread the remainder. Width
        /// 101 with 3 items gives edges 0, 33, 66, 100 and widths 33, 33, 34. n is at least 1, so
        /// an empty Items cannot divide by zero.
        /// </summary>
        Rectangle Cell(int i)
        {
            int n = Math.Max(1, Items.Length);
            int usable = Math.Max(1, Width - 1);
            int left = i * usable / n;
            int right = (i + 1) * usable / n;
            return new Rectangle(left, 0, right - left, Math.Max(1, Height - 1));
        }

        /// <summary>
        /// Returns -1 for points in no cell, including the last row and column, which Cell and
        /// Rectangle.Contains leave out.
        /// </summary>
        int Index(Point p)
        {
            for (int i = 0; i < Items.Length; i++)
                if (Cell(i).Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Only raises Changed and never writes Selected, so the handler must set Selected and
        /// repaint. Left at index 0, Right at the last item, a disabled control and a repeat of the
        /// current choice do nothing. With Selected -1, Right picks 0 and Left is ignored.
        /// </summary>
        void Pick(int i)
        {
            if (!Enabled || i < 0 || i >= Items.Length || i == Selected) return;
            if (Changed != null) Changed(i);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = Index(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != -1) { hover = -1; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Focusing first lets the focus rectangle show around the new choice.
            if (CanFocus) Focus();
            Pick(Index(e.Location));
        }

        /// <summary>
        /// Without this, WinForms uses Left and Right to move focus between controls, and OnKeyDown
        /// would not see them.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Left) Pick(Selected - 1);
            else if (e.KeyCode == Keys.Right) Pick(Selected + 1);
        }

        /// <summary>
        /// Enabled and focus both change how the control is painted: fill colours and the focus
        /// rectangle.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        /// <summary>Bề rộng cần để mọi mục vừa, tính theo mục dài nhất.</summary>
        public int Need
        {
            // Longest label plus 24*s padding, times the item count, so every equal cell fits the
            // longest label. A widest label of 60 at s = 1 with 3 items gives 84 * 3 = 252.
            get
            {
                int widest = 0;
                Font f = ui.Font(13, true, false);
                foreach (string it in Items)
                    widest = Math.Max(widest, TextMeasure.Measure(it ?? "", f, Size.Empty,
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width);
                return (widest + (int)(24 * ui.Scale)) * Math.Max(1, Items.Length);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette c = ui.Colors();
            Graphics g = e.Graphics;
            float s = ui.Scale;
            Font f = ui.Font(13, true, false);
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            RectangleF whole = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (GraphicsPath path = Drawing.Round(whole, ui.SegmentRadius * s))
            {
                using (SolidBrush back = new SolidBrush(c.Card)) g.FillPath(back, path);
                // Clipping to the rounded path keeps square cell fills inside the corners.
                // Antialiasing is off for crisp rectangles. Restoring the state before drawing the
                // border leaves the border unclipped and antialiased.
                GraphicsState hold = g.Save();
                g.SetClip(path);
                g.SmoothingMode = SmoothingMode.None;
                for (int i = 0; i < Items.Length; i++)
                {
                    Rectangle cell = Cell(i);
                    bool on = (i == Selected);
                    if (on)
                        using (SolidBrush pick = new SolidBrush(Enabled ? c.Accent : c.Disabled))
                            g.FillRectangle(pick, cell.X, 0, cell.Width + 1, Height);
                    else if (i == hover && Enabled)
                        using (SolidBrush hov = new SolidBrush(c.Soft))
                            g.FillRectangle(hov, cell.X, 0, cell.Width + 1, Height);
                    // A separator sits at the left edge of cell i and is skipped on either side of
                    // the selected cell, so the accent block carries no line.
                    if (i > 0 && !on && (i - 1) != Selected)
                        using (Pen sep = new Pen(c.Border))
                            g.DrawLine(sep, cell.X, 0, cell.X, Height);
                    // Selected text is white on light themes and the Background colour otherwise.
                    // Disabled text is Muted.
                    Color ink = on ? (Enabled ? (c.Background.GetBrightness() > 0.5f ? Color.White : c.Background) : c.Muted)
                        : (Enabled ? c.Text : c.Muted);
                    TextRenderer.DrawText(g, Items[i] ?? "", f, cell, ink,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                }
                g.Restore(hold);
                using (Pen border = new Pen(c.Border)) g.DrawPath(border, path);
            }

            // Drawn only when focused, with keyboard cues shown and a selection, 3 px inside the
            // selected cell.
            if (Focused && ShowFocusCues && Selected >= 0)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(Cell(Selected), -3, -3), c.Text, c.Accent);
        }
    }

    /// <summary>
    /// Panel cuộn bằng bánh xe chuột ngay cả khi con trỏ nằm trên điều khiển
    /// con không nhận thông điệp.  Panel lọc WM_MOUSEWHEEL ở mức ứng dụng khi
    /// con trỏ nằm trong vùng nhìn thấy của nó và form của nó đang hoạt động,
    /// cộng dồn các vòng lẻ rồi tự cuộn.
    /// </summary>
    public sealed class ReadOnlyScrollPanel : Panel, IMessageFilter
    {
        /// <summary>
        /// Carries wheel delta short of one 120-unit notch between messages, so small
        /// high-resolution steps add up.
        /// </summary>
        int wheelRemainder;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The filter is registered only while the handle exists and is removed in
            // OnHandleDestroyed, so each created handle registers it again.
            Application.AddMessageFilter(this);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Application.RemoveMessageFilter(this);
            base.OnHandleDestroyed(e);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // 0x20A is WM_MOUSEWHEEL. Returning false lets any other message, or a wheel message
            // the panel cannot use, go on as usual.
            if (m.Msg != 0x20A || !Visible || !Enabled || !IsHandleCreated || !VerticalScroll.Visible)
                return false;
            long packed = m.LParam.ToInt64();
            // LParam packs screen coordinates as signed 16-bit words. The short casts keep
            // negative positions on monitors left of or above the primary one.
            Point at = new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));
            Form form = FindForm();
            // Wheel input is left alone while another form is active or any other visible form is
            // modal.
            if (Form.ActiveForm != null && !ReferenceEquals(Form.ActiveForm, form))
                return false;
            foreach (Form other in Application.OpenForms)
                if (!ReferenceEquals(other, form) && other.Visible && other.Modal)
                    return false;
            // Intersecting with each ancestor's client area limits capture to the part of the
            // panel actually shown.
            Rectangle visibleOnScreen = RectangleToScreen(ClientRectangle);
            for (Control parent = Parent; parent != null; parent = parent.Parent)
                visibleOnScreen = Rectangle.Intersect(visibleOnScreen,
                    parent.RectangleToScreen(parent.ClientRectangle));
            if (!visibleOnScreen.Contains(at))
                return false;
            packed = m.WParam.ToInt64();
            // The high word of WParam is the signed wheel delta. Returning true consumes the
            // message, so the control under the cursor does not also scroll.
            ApplyWheel((short)((packed >> 16) & 0xFFFF));
            return true;
        }

        /// <summary>
        /// Deltas add up: two deltas of 60 give 0 notches, then 1 notch with remainder 0. Integer
        /// division truncates toward zero, so -150 gives -1 notch and keeps -30.
        /// </summary>
        void ApplyWheel(int delta)
        {
            wheelRemainder += delta;
            int notches = wheelRemainder / 120;
            wheelRemainder %= 120;
            int lines = SystemInformation.MouseWheelScrollLines;
            if (notches == 0 || lines == 0) return;
            // A negative lines setting scrolls a whole client height per notch. Otherwise one
            // notch scrolls lines times the font height.
            int step = lines < 0 ? ClientSize.Height : lines * Math.Max(1, Font.Height);
            // span is the largest scroll offset. AutoScrollPosition.Y is negative, so -Y is the
            // current offset.
            int span = Math.Max(0, VerticalScroll.Maximum - VerticalScroll.LargeChange + 1);
            // A positive delta moves up. At offset 100 with 3 lines and a font 15 high, one notch
            // up gives step 45 and next 55, clamped to [0, span].
            int next = Math.Max(0, Math.Min(span, -AutoScrollPosition.Y - notches * step));
            AutoScrollPosition = new Point(0, next);
        }

        /// <summary>
        /// With no vertical bar, the wheel gets the base handling. Otherwise setting Handled stops
        /// the message from bubbling further.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!VerticalScroll.Visible)
            {
                base.OnMouseWheel(e);
                return;
            }
            ApplyWheel(e.Delta);
            if (e is HandledMouseEventArgs h) h.Handled = true;
        }
    }

    /// <summary>
    /// Bảng hai cột tự vẽ: nhãn bên trái, trị bên phải.  Khi mọi trị đều
    /// trống thì hiện một thông điệp trong khung viền nét đứt.
    /// </summary>
    public sealed class FieldTable : Control
    {
        readonly Workspace ui;

        /// <summary>Các cặp (nhãn, trị) hiện ra.</summary>
        public Func<System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>>> Fields;

        /// <summary>Thông điệp hiện khi mọi trị đều trống; null thì không hiện thông điệp.</summary>
        public Func<string> Empty;

        /// <summary>Tô trị theo nhãn và trị: 0 bình thường, 1 màu nhấn, 2 cảnh báo.</summary>
        public Func<string, string, int> Tone;

        /// <summary>
        /// Key from the previous RefreshIfChanged, null until the first call.
        /// </summary>
        string last;

        /// <summary>Bắn khi dữ liệu hiển thị đổi.</summary>
        public event Action Changed;

        public FieldTable(Workspace workspace)
        {
            ui = workspace;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Margin = Padding.Empty;
        }

        /// <summary>Chiều cao một dòng.</summary>
        public int RowHeight { get { return (int)(29 * ui.Scale); } }

        /// <summary>
        /// A null delegate or a null result becomes an empty array, so callers can always iterate
        /// and count.
        /// </summary>
        System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> Fetch()
        {
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> raw
                = Fields != null ? Fields() : null;
            return raw ?? new System.Collections.Generic.KeyValuePair<string, string>[0];
        }

        /// <summary>
        /// Null, whitespace and "--" (after trimming) all count as no value.
        /// </summary>
        static bool Unset(string v)
        {
            return string.IsNullOrWhiteSpace(v) || v.Trim() == "--";
        }

        /// <summary>
        /// Đang hiện thông điệp &quot;chưa có gì&quot;: mọi trị rỗng hoặc là &quot;--&quot;.
        /// </summary>
        public bool ShowsEmpty
        {
            // Also true when there are no fields at all, as long as Empty is set.
            get
            {
                if (Empty == null) return false;
                foreach (System.Collections.Generic.KeyValuePair<string, string> kv in Fetch())
                    if (!Unset(kv.Value)) return false;
                return true;
            }
        }

        /// <summary>Chiều cao cần thiết để hiện hết nội dung đang có.</summary>
        public int PreferredHeight
        {
            // Rows times RowHeight, plus 1 for the bottom border line, and at least one row. Four
            // fields at s = 1 give 117.
            get { return ShowsEmpty ? (int)(92 * ui.Scale) : Math.Max(1, Fetch().Count) * RowHeight + 1; }
        }

        /// <summary>Vẽ lại chỉ khi dữ liệu hiển thị thực sự đổi.</summary>
        public void RefreshIfChanged()
        {
            // The key covers every key=value pair and the empty message. Tone's results are not
            // part of it.
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in Fetch())
                key.Append(kv.Key).Append('=').Append(kv.Value).Append('|');
            key.Append(Empty != null ? Empty() : "");
            string now = key.ToString();
            // Changed is raised only after a real difference and after Invalidate.
            if (now == last) return;
            last = now;
            Invalidate();
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Filled during OnPaint and cleared at its start, so it describes only the latest paint.
        /// </summary>
        readonly System.Collections.Generic.List<string> clipped = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Vẽ lại ngay rồi trả về mô tả những nhãn và trị không vừa ô của chúng.
        /// </summary>
        public System.Collections.Generic.IList<string> TuKiemCatChu()
        {
            // Refresh paints synchronously, so the list matches the current size. In empty-message
            // mode, paint returns before any check, so the list is empty.
            Refresh();
            return clipped.ToArray();
        }

        /// <summary>
        /// Adds a description when the single-line width exceeds the cell by more than 1 px. Empty
        /// text and non-positive widths are skipped.
        /// </summary>
        void AuKiemCatChu(Graphics g, string t, Font f, int w)
        {
            if (string.IsNullOrEmpty(t) || w <= 0) return;
            int need = TextRenderer.MeasureText(g, t, f, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            if (need > w + 1) clipped.Add("«" + t + "» cần " + need + " điểm, ô chỉ còn " + w + " điểm");
        }

        /// <summary>
        /// True for at least 5 characters with no space, only letters, digits, '-', '_' or '.', and
        /// at least one digit. "AB-12345" passes; "ABCDE" and "12 34" do not.
        /// </summary>
        static bool LikeShareInfo(string v)
        {
            if (v.Length < 5 || v.IndexOf(' ') >= 0) return false;
            bool digit = false;
            foreach (char ch in v)
            {
                if (char.IsDigit(ch)) digit = true;
                else if (!char.IsLetter(ch) && ch != '-' && ch != '_' && ch != '.') return false;
            }
            return digit;
        }

        /// <summary>
        /// Linear blend per channel: t 0 gives a, t 1 gives b. The result is opaque because alpha
        /// is not carried over.
        /// </summary>
        static Color Mix(Color a, Color b, double t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Palette c = ui.Colors();
            Graphics g = e.Graphics;
            float s = ui.Scale;
            // Cleared first so clip descriptions from an earlier paint or size do not linger.
            clipped.Clear();
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Card);
            const TextFormatFlags fmt = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

            // ShowsEmpty has already checked that Empty is non-null, so calling Empty() below is
            // guarded.
            if (ShowsEmpty)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Drawing.Round(new RectangleF(0.5f, 0.5f,
                    Width - 1, Height - 1), 5 * s))
                {
                    using (SolidBrush back = new SolidBrush(c.Input)) g.FillPath(back, path);
                    using (Pen line = new Pen(c.Lines) { DashStyle = DashStyle.Dash }) g.DrawPath(line, path);
                }
                TextRenderer.DrawText(g, Empty() ?? "", ui.Font(13), Rectangle.Inflate(ClientRectangle,
                    -(int)(14 * s), -(int)(6 * s)), c.Muted,
                    TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                return;
            }

            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> fields = Fetch();
            int rowH = RowHeight;
            int inset = (int)(9 * s);
            // Row height total without the +1, so DrawRectangle with height total reaches the last
            // pixel.
            int total = fields.Count * rowH;
            Font nf = ui.Font(12);
            Font vf = ui.Font(13, true, false);
            Font vs = ui.Font(13, true, true);

            int widest = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in fields)
                widest = Math.Max(widest, TextRenderer.MeasureText(g, kv.Key ?? "", nf,
                    Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width);
            // The label column fits the widest label plus padding, capped at half the width, but
            // is at least 30%. Width 400 with widest 80 at s = 1: 80 + 18 + 2 = 100, min(200, 100)
            // = 100, max(120, 100) = 120.
            int col = Math.Max((int)(Width * 0.30f), Math.Min((int)(Width * 0.50f), widest + 2 * inset + (int)(2f * s)));
            g.SmoothingMode = SmoothingMode.None;
            // On light themes the label column is Card blended 55% toward Background; otherwise it
            // is Input.
            using (SolidBrush back = new SolidBrush(c.Background.GetBrightness() > 0.5f
                ? Mix(c.Card, c.Background, 0.55) : c.Input)) g.FillRectangle(back, 0, 0, col, total);
            using (SolidBrush backR = new SolidBrush(c.Card)) g.FillRectangle(backR, col, 0, Width - col, total);
            using (Pen pen = new Pen(c.Lines))
            {
                g.DrawRectangle(pen, 0, 0, Width - 1, total);
                g.DrawLine(pen, col, 0, col, total);
                // Lines go only between rows; the outer rectangle draws the top and bottom.
                for (int i = 1; i < fields.Count; i++) g.DrawLine(pen, 0, i * rowH, Width - 1, i * rowH);
            }
            for (int i = 0; i < fields.Count; i++)
            {
                int top = i * rowH;
                string cap = fields[i].Key ?? "";
                TextRenderer.DrawText(g, cap, nf, new Rectangle(inset, top, Math.Max(1, col - 2 * inset), rowH), c.Muted, fmt);
                AuKiemCatChu(g, cap, nf, col - 2 * inset);
                string val = fields[i].Value;
                bool unset = Unset(val);
                // Unset values show "--" in Muted. Line breaks become spaces because the format is
                // single-line.
                val = unset ? "--" : val.Replace('\r', ' ').Replace('\n', ' ').Trim();
                // Values that match LikeShareInfo use the vs font; every other value uses vf.
                Font f = unset || !LikeShareInfo(val) ? vf : vs;
                int w = Math.Max(1, Width - col - 2 * inset);
                // Tone is consulted only for set values and receives the flattened, trimmed text.
                int tone = unset || Tone == null ? 0 : Tone(cap, val);
                TextRenderer.DrawText(g, val, f, new Rectangle(col + inset, top, w, rowH), unset ? c.Muted
                    : (tone == 2 ? c.Warning : (tone == 1 ? c.Accent : c.Text)), fmt);
                // "--" placeholders are not checked for clipping.
                if (!unset) AuKiemCatChu(g, val, f, w);
            }
        }
    }

    /// <summary>
    /// Một dòng đối chiếu: trị lấy từ file và trị lấy từ ECM, kèm mức khớp.
    /// </summary>
    public sealed class CompareRow
    {
        public string Caption;
        /// <summary>
        /// Delegates giving the file-side and ECM-side values of the row.
        /// </summary>
        public Func<string> File, Ecm;

        /// <summary>1: khác hẳn, 2: gần, 3: khớp.</summary>
        public Func<int> Mark;

        public Control FileControl;

        /// <summary>
        /// Stores the arguments as given; FileControl stays null.
        /// </summary>
        public CompareRow(string caption, Func<string> file, Func<string> ecm, Func<int> mark)
        {
            Caption = caption;
            File = file;
            Ecm = ecm;
            Mark = mark;
        }
    }
}
