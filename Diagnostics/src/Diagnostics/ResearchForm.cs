/*
 * Shows a searchable grid of research entries from a ResearchStore rooted at the user folder, with
 * inputs for editing each entry's annotation and buttons to save it, import or export a trace,
 * open its folder, or reload. LoadAll fills the entries list, UpdateRows filters that list into
 * grid rows whose Tag holds the entry, and a row selection drives UpdateDetail, which copies the
 * annotation into the inputs. Save, export and open-folder act on the row returned by Selected.
 * The busy flag, set during background import and export, blocks button clicks and closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rendering;
using Resources;
using MelviRo.Standalone;
namespace Diagnostics
{
    internal sealed class ResearchForm : DpiAwareForm
    {
        private readonly ResearchStore store;
        /// <summary>
        /// Holds the full result of the last LoadAll; the grid shows only the subset that matches
        /// the filter, so typing never reloads from the store.
        /// </summary>
        private List<ResearchEntry> entries = new List<ResearchEntry>();
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoGenerateColumns = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// The notes box caps input at 16000 characters, and SaveMetadata stores notes untrimmed
        /// while the other three fields are trimmed.
        /// </summary>
        private readonly TextBox filter = new TextBox { Dock = DockStyle.Fill }, family = new TextBox { Dock = DockStyle.Fill }, model = new TextBox { Dock = DockStyle.Fill }, software = new TextBox { Dock = DockStyle.Fill }, notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 16000 };
        private readonly ComboBox outcome = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label detail = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(70, 90, 112) };
        /// <summary>
        /// Set only around the awaited import and export work; the Button click wrapper and the
        /// FormClosing handler both check it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Computed once per process as screen DpiX over 96, so a 144 dpi screen gives 1.5.
        /// </summary>
        private static readonly double dpiHeSo = KhoiTaoDpi();
        private static double KhoiTaoDpi()
        {
            // Any failure while reading the screen DPI falls back to 1, meaning sizes are used
            // unscaled.
            try
            {
                using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
                return graphics.DpiX / 96d;
            }
            catch
            {
                return 1d;
            }
        }
        /// <summary>
        /// Turns a logical size into pixels with the shared factor, e.g. PX(174) at 1.5 is 261.
        /// </summary>
        private static int PX(double logical) => (int)Math.Round(logical * dpiHeSo);
        private static Label Nhan(string text) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, PX(6), PX(10), PX(6)) };
        public ResearchForm(string userRoot)
        {
            store = new ResearchStore(userRoot);
            Text = UiText.LibraryTitle();
            // Sizes below are already multiplied by PX, so the form's own automatic scaling is
            // turned off.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font(UiText.FontFamily(), 9F);
            ClientSize = new Size(PX(1100), PX(720));
            MinimumSize = new Size(PX(880), PX(620));
            StartPosition = FormStartPosition.CenterParent;
            // Rows, top to bottom: note, search, grid, detail label, metadata inputs and action
            // buttons; only the grid row takes the spare height.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1, Padding = new Padding(PX(14)) };
            Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The metadata block has a fixed logical height of 174, scaled by PX.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, PX(174)));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label
            {
                Text = UiText.LibraryNote(),
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 0, PX(8)),
                ForeColor = Color.FromArgb(28, 45, 65)
            }, 0, 0);
            var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, PX(8)) };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.Controls.Add(Nhan(UiText.Search()), 0, 0);
            searchRow.Controls.Add(filter, 1, 0);
            filter.Margin = new Padding(0, PX(4), 0, PX(4));
            layout.Controls.Add(searchRow, 0, 1);
            // Each edit of the search text rebuilds the rows from the in-memory entries.
            filter.TextChanged += (_, _) => UpdateRows();
            foreach (string header in new[] { UiText.LibraryColumnDate(), UiText.LibraryColumnSource(), UiText.LibraryColumnModel(), UiText.LibraryColumnProfile(), UiText.LibraryColumnStatus(), UiText.LibraryColumnSize() })
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header });
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.RowTemplate.Height = PX(22);
            grid.SelectionChanged += (_, _) => UpdateDetail();
            layout.Controls.Add(grid, 0, 2);
            detail.AutoSize = true;
            detail.Dock = DockStyle.None;
            detail.Anchor = AnchorStyles.Left;
            detail.Margin = new Padding(0, PX(8), 0, PX(8));
            layout.Controls.Add(detail, 0, 3);
            var metadata = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 3 };
            metadata.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            metadata.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            metadata.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            metadata.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            metadata.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            metadata.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            metadata.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            AddInput(metadata, UiText.Family(), family, 0, 0);
            AddInput(metadata, UiText.Model(), model, 2, 0);
            AddInput(metadata, UiText.Software(), software, 0, 1);
            AddInput(metadata, UiText.Outcome(), outcome, 2, 1);
            outcome.Items.AddRange((object[])ResearchStore.Outcomes);
            metadata.Controls.Add(Nhan(UiText.Notes()), 0, 2);
            metadata.Controls.Add(notes, 1, 2);
            metadata.SetColumnSpan(notes, 3);
            notes.Margin = new Padding(0, PX(4), 0, PX(4));
            layout.Controls.Add(metadata, 0, 4);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, PX(8), 0, 0) };
            actions.Controls.Add(Button(UiText.SaveMetadata(), () => SaveMetadata()));
            actions.Controls.Add(Button(UiText.ImportTrace(), async () => await ImportTraceAsync()));
            actions.Controls.Add(Button(UiText.ExportTrace(), () => ExportTrace()));
            actions.Controls.Add(Button(UiText.OpenFolder(), () => OpenFolder()));
            actions.Controls.Add(Button(UiText.Refresh(), () => LoadAll()));
            layout.Controls.Add(actions, 0, 5);
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            LoadAll();
            EnableLayout((float)dpiHeSo, null, true);
        }
        /// <summary>
        /// Puts the label in the given column and the control in the next one, so columns 0 and 2
        /// give two label/input pairs per row.
        /// </summary>
        private static void AddInput(TableLayoutPanel panel, string label, Control control, int column, int row)
        {
            panel.Controls.Add(Nhan(label), column, row);
            control.Margin = new Padding(0, PX(4), PX(14), PX(4));
            panel.Controls.Add(control, column + 1, row);
        }
        private Button Button(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(PX(12), PX(6), PX(12), PX(6)), Margin = new Padding(0, 0, PX(8), 0) };
            // Clicks are ignored while an import or export is running.
            button.Click += (_, _) => { if (!busy) action(); };
            return button;
        }
        /// <summary>
        /// Yields an entry only when exactly one row is selected; the entry comes from the row's
        /// Tag set in UpdateRows.
        /// </summary>
        private ResearchEntry? Selected => grid.SelectedRows.Count == 1 ? grid.SelectedRows[0].Tag as ResearchEntry : null;
        private void LoadAll()
        {
            try
            {
                // Replaces the whole list with a fresh load; at most the first two warnings are
                // shown in the detail label.
                entries = store.Load(out var warnings);
                UpdateRows();
                if (warnings.Count > 0) detail.Text = string.Join(UiText.NewLine(), warnings.Take(2));
            }
            catch (Exception ex) { ShowError(ex); }
        }
        private void UpdateRows()
        {
            // The grid is emptied first, and only entries whose joined text contains the trimmed
            // query, ignoring case, are re-added.
            grid.Rows.Clear();
            string query = filter.Text.Trim();
            foreach (ResearchEntry entry in entries)
            {
                var annotation = entry.Annotation;
                string searchable = string.Join(UiText.Separator(), annotation.Family, annotation.Model, annotation.Software, annotation.Notes, entry.Record.Profile, entry.Record.Source);
                // When the query equals UiText.Empty2() nothing is filtered out.
                if (query != UiText.Empty2() && searchable.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // An active entry shows the active label in the status column instead of the
                // operator's result; the size column is TraceBytes divided by 1024, e.g. 2048
                // bytes shown as 2 in SizeFormat.
                int row = grid.Rows.Add(entry.Record.CreatedUtc, entry.Record.Source, annotation.Family + UiText.Space() + annotation.Model, entry.Record.Profile, entry.Active ? UiText.LibraryActive() : annotation.OperatorResult, (entry.TraceBytes / 1024d).ToString(UiText.SizeFormat()) + UiText.LibraryKb());
                grid.Rows[row].Tag = entry;
            }
            // After each rebuild the first visible row is selected and the inputs are refreshed
            // from it; with no rows the inputs keep their previous text.
            if (grid.Rows.Count > 0) { grid.Rows[0].Selected = true; UpdateDetail(); }
        }
        private void UpdateDetail()
        {
            var entry = Selected;
            // With no single selected row, the inputs and detail label are left as they were.
            if (entry == null) return;
            family.Text = entry.Annotation.Family;
            model.Text = entry.Annotation.Model;
            software.Text = entry.Annotation.Software;
            notes.Text = entry.Annotation.Notes;
            // Clearing the index first means an outcome that is not in the list, or is null, does
            // not leave the previous entry's choice showing.
            outcome.SelectedIndex = -1;
            outcome.SelectedItem = entry.Annotation.OperatorResult;
            // The second line picks one note: the explicit-closed note for that source name, else
            // a no-trace note when TraceBytes is 0, else the trace note; it then appends
            // TraceError, or MetadataWarning if there is none.
            detail.Text = UiText.LibraryResult() + entry.Record.EngineResult + UiText.LibraryModelPrefix() + entry.Record.Model + UiText.LibrarySerialPrefix() + entry.Record.Serial + UiText.LibraryVinPrefix() + entry.Record.Vin + UiText.LibrarySoftwarePrefix() + entry.Record.Software + UiText.NewLine() +
                (entry.Record.Source == UiText.ExplicitOnSourceName() ? UiText.LibraryExplicitClosedNote() : entry.TraceBytes == 0 ? UiText.LibraryNoTraceNote() : UiText.LibraryTraceNote()) + UiText.Separator() + (entry.Record.TraceError ?? entry.Record.MetadataWarning ?? UiText.Empty2());
        }
        private void SaveMetadata()
        {
            try
            {
                var entry = Selected;
                if (entry == null) return;
                // Convert.ToString turns a missing outcome selection into an empty string rather
                // than null.
                store.SaveAnnotation(entry, new ResearchAnnotation { Family = family.Text.Trim(), Model = model.Text.Trim(), Software = software.Text.Trim(), OperatorResult = Convert.ToString(outcome.SelectedItem), Notes = notes.Text });
                // Reloading refreshes the grid with the saved annotation, after which selection
                // returns to the first visible row.
                LoadAll();
            }
            catch (Exception ex) { ShowError(ex); }
        }
        private async Task ImportTraceAsync()
        {
            using var dialog = new OpenFileDialog { Filter = UiText.LibraryOpenFilter(), CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The file dialog runs before busy is set, so cancelling it changes nothing.
            busy = true; UseWaitCursor = true;
            try
            {
                // The store import runs on a worker thread; the await resumes on the UI thread, so
                // LoadAll can touch the grid.
                await Task.Run(() => store.Import(dialog.FileName));
                LoadAll();
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; UseWaitCursor = false; }
        }
        private async void ExportTrace()
        {
            var entry = Selected;
            if (entry == null) return;
            // The overwrite prompt is off because an existing target is refused outright below.
            using var dialog = new SaveFileDialog { Filter = UiText.LibrarySaveFilter(), FileName = entry.Id + UiText.TraceExtension(), OverwritePrompt = false };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            busy = true; UseWaitCursor = true;
            try
            {
                // Refusing an existing file sends the message through ShowError and writes
                // nothing.
                if (File.Exists(dialog.FileName)) throw new IOException(UiText.LibraryExportRefuse());
                await Task.Run(() => store.Export(entry, dialog.FileName));
                detail.Text = UiText.LibraryExported() + dialog.FileName;
            }
            catch (Exception ex) { ShowError(ex); }
            finally { busy = false; UseWaitCursor = false; }
        }
        private void OpenFolder()
        {
            var entry = Selected; if (entry == null) return;
            // Quote characters are removed from the folder path so the quoted argument passed to
            // the shell holds the path as one piece.
            System.Diagnostics.Process.Start(UiText.Explorer(), UiText.Quote() + entry.DirectoryPath.Replace(UiText.Quote(), UiText.Empty2()) + UiText.Quote());
        }
        /// <summary>
        /// Every failing operation shows only the exception message in a warning box owned by this
        /// form.
        /// </summary>
        private void ShowError(Exception ex) => MessageBox.Show(this, ex.Message, UiText.LibraryOperationTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
