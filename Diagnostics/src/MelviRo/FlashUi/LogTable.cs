/*
 * Shows the text of a hidden text box as a read-only grid with time, type and message columns, and
 * rebuilds the grid from that text when it changes. A text change starts a 100 ms one-shot timer,
 * and a 400 ms poll refills whenever the text length differs from the last length seen. Both paths
 * call Fill, which reparses only the last 501 lines. The constructor does not call Apply, so
 * colours, fonts and sizes come only from a later call to it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MelviRo.FlashUi {

    /// Displays the logger text as a time-stamped table. The wrapped text box keeps writing plain
    /// lines exactly as before; a paced copy is parsed into columns, so accumulated lines never
    /// freeze the UI.
    public sealed class LogTable : Panel {
        private readonly TextBoxBase source;
        private readonly DataGridView grid = new DataGridView();
        private readonly Timer debounce = new Timer { Interval = 100 };
        private readonly Timer poll = new Timer { Interval = 400 };
        private readonly Workspace ui;
        private readonly bool tags;
        /// <summary>
        /// Starts at -1, which no TextLength equals, so the first poll tick sees a change unless
        /// Fill has already run.
        /// </summary>
        private int lastLength = -1;
        /// <summary>
        /// The last text that was parsed; it is null until the first Fill, so that call always
        /// parses.
        /// </summary>
        private string previous;

        /// <summary>
        /// Drawn centred in the grid while it has no rows; null or empty draws nothing.
        /// </summary>
        public string EmptyText;

        public LogTable(TextBoxBase original, Workspace workspace, bool hasTags) {
            source = original;
            ui = workspace;
            tags = hasTags;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            // The source stays a child control but is hidden, so it can still receive writes while
            // only the grid shows.
            Controls.Add(source);
            source.Visible = false;

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("time", "Time");
            grid.Columns.Add("tag", "Type");
            grid.Columns.Add("message", "Message");
            // The time and type columns get fixed widths in Apply, and the message column fills
            // the remaining width.
            grid.Columns[0].AutoSizeMode = grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            Controls.Add(grid);

            grid.Paint += delegate(object s, PaintEventArgs e) {
                if (grid.Rows.Count > 0 || string.IsNullOrEmpty(EmptyText)) return;
                // The text is placed below the column headers, and Math.Max keeps the rectangle's
                // height at least 1.
                int top = grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0;
                TextRenderer.DrawText(e.Graphics, EmptyText, ui.Font(12, false, false),
                    new Rectangle(0, top, grid.Width, Math.Max(1, grid.Height - top)),
                    ui.Colors().Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            };

            source.TextChanged += OnSourceTextChanged;
            // The timer stops itself, so each burst of changes leads to a single Fill.
            debounce.Tick += delegate { debounce.Stop(); Fill(); };
            poll.Tick += delegate { if (source.TextLength != lastLength) Fill(); };
            poll.Start();
            Fill();
        }

        private void OnSourceTextChanged(object sender, EventArgs e) {
            // Later changes do not restart a running timer, so Fill runs 100 ms after the first
            // change in a burst.
            if (!debounce.Enabled) debounce.Start();
        }

        private void Fill() {
            // The length is stored before the text is compared, so the poll does not fire again
            // until the length changes once more.
            lastLength = source.TextLength;
            string text = source.Text;
            if (text == previous) return;
            previous = text;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            grid.Rows.Clear();
            // Only the last 501 split entries are read; with 1000 entries, i starts at 499. Empty
            // entries, such as the one after a trailing newline, are skipped.
            for (int i = Math.Max(0, lines.Length - 501); i < lines.Length; i++) {
                string raw = lines[i];
                if (raw.Length == 0) continue;
                string time = Resources.UiText.Empty2(), tag = Resources.UiText.aS(), message = raw;
                // A line such as "12:34:56  Started" passes this check and splits into time
                // "12:34:56" and message "Started". Other lines keep the whole line as the
                // message.
                if (raw.Length >= 10 && raw[2] == ':' && raw[5] == ':') {
                    time = raw.Substring(0, 8);
                    message = raw.Substring(8).TrimStart();
                    if (tags) {
                        int gap = message.IndexOf(Resources.UiText.@as(), StringComparison.Ordinal);
                        // A separator at index 0 does not count. The message keeps the text from
                        // the separator onward, minus leading whitespace.
                        if (gap > 0) { tag = message.Substring(0, gap); message = message.Substring(gap).TrimStart(); }
                    }
                }
                grid.Rows.Add(time, tag, message);
            }
            // After each rebuild the grid scrolls to the newest row.
            if (grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = grid.Rows.Count - 1;
        }

        public void Apply() {
            Palette p = ui.Colors();
            grid.BackgroundColor = BackColor = p.Card;
            grid.GridColor = p.Lines;
            grid.DefaultCellStyle.BackColor = p.Card;
            grid.DefaultCellStyle.ForeColor = p.Text;
            grid.DefaultCellStyle.SelectionBackColor = p.Soft;
            grid.DefaultCellStyle.SelectionForeColor = p.Text;
            grid.DefaultCellStyle.Font = ui.Font(12, false, true);
            grid.DefaultCellStyle.Padding = new Padding((int)(10 * ui.Scale), 0, 2, 0);
            grid.ColumnHeadersDefaultCellStyle.BackColor = p.Input;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Muted;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = p.Input;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = p.Muted;
            grid.ColumnHeadersDefaultCellStyle.Font = ui.Font(11, true, false);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding((int)(10 * ui.Scale), 0, 0, 0);
            grid.ColumnHeadersHeight = (int)(28 * ui.Scale);
            grid.RowTemplate.Height = (int)(27 * ui.Scale);
            // Rows that already exist do not follow the template, so each one is resized here.
            foreach (DataGridViewRow row in grid.Rows) row.Height = grid.RowTemplate.Height;
            grid.Columns[0].Width = (int)(90 * ui.Scale);
            grid.Columns[1].Width = (int)(80 * ui.Scale);
            grid.Columns[0].DefaultCellStyle.ForeColor = p.Muted;
            grid.Columns[1].DefaultCellStyle.ForeColor = p.Accent;
        }

        /// <summary>
        /// The text-changed handler is removed and both timers are disposed, so neither path can
        /// call Fill after the control is gone.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                source.TextChanged -= OnSourceTextChanged;
                debounce.Dispose();
                poll.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
