using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelviRo.Standalone.Capture;
using Resources;

namespace Diagnostics
{
    /// <summary>
    /// The capture archive: lists the native capture sessions under the sessions folder and exports
    /// a finished one as a package beside it (PackageExporter).
    /// </summary>
    internal sealed class RecorderForm : Form
    {
        private readonly string root;
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label detail = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 40 };

        public RecorderForm(string root)
        {
            this.root = root;
            Text = UiText.Capture();
            ClientSize = new Size(820, 480);
            StartPosition = FormStartPosition.CenterParent;
            foreach (string header in new[] { UiText.LibraryColumnDate(), UiText.LibraryColumnSource(), UiText.LibraryColumnStatus(), UiText.LibraryColumnSize() })
                list.Columns.Add(header, 190);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            var export = new Button { Text = UiText.ExportTrace(), AutoSize = true };
            export.Click += (_, _) => ExportSelected();
            var refresh = new Button { Text = UiText.Refresh(), AutoSize = true };
            refresh.Click += (_, _) => LoadSessions();
            actions.Controls.AddRange(new Control[] { export, refresh });
            Controls.Add(list);
            Controls.Add(detail);
            Controls.Add(actions);
            LoadSessions();
        }

        /// <summary>
        /// The sessions listed, newest first: every direct child of the folder that holds a journal.
        /// A folder whose journal cannot be read is named in the detail line and skipped.
        /// </summary>
        internal List<SessionInfo> Sessions { get; private set; } = new List<SessionInfo>();

        internal void LoadSessions()
        {
            var sessions = new List<SessionInfo>();
            var errors = new List<string>();
            if (Directory.Exists(root))
                foreach (var directory in Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, UiText.DQ()))))
                {
                    try { sessions.Add(RecorderCore.ReadSession(directory)); }
                    catch (Exception ex) { errors.Add(Path.GetFileName(directory) + UiText.bY() + ex.Message); }
                }
            Sessions = sessions.OrderByDescending(s => s.StartedUtc).ToList();
            list.Items.Clear();
            foreach (var session in Sessions)
            {
                var status = RecorderCore.GetLogStatus(session);
                list.Items.Add(new ListViewItem(new[] { session.StartedUtc.ToString(UiText.CL()), Path.GetFileName(session.DirectoryPath), session.State, (status.Bytes / 1024d).ToString(UiText.SizeFormat()) + UiText.LibraryKb() }) { Tag = session });
            }
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            detail.Text = string.Join(UiText.NewLine(), errors.Take(2));
        }

        /// <summary>
        /// Returns the package path, or null when nothing is selected or the export failed (the
        /// error is then shown).
        /// </summary>
        internal string ExportSelected()
        {
            var item = list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Selected);
            if (item == null) return null;
            try
            {
                string path = PackageExporter.Export((SessionInfo)item.Tag);
                detail.Text = UiText.LibraryExported() + path;
                return path;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, UiText.LibraryOperationTitle(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
        }
    }
}
