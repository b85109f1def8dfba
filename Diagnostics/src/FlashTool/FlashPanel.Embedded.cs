using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelviRo.FlashEngine;
using MelviRo.FlashUi;
using MelviRo.Standalone;

namespace FlashTool
{
    /// <summary>
    /// The embedded layout that EnterEmbeddedMode builds over the classic form: a method bar on top,
    /// the form card with the side panel (ECM and plan tables, the mode's tool card) beside or
    /// under it, then the activity card that BuildLogSection adds. ApplyLayout sizes all of it.
    /// </summary>
    internal sealed partial class FlashPanel : UserControl, IFlashHost
    {
        private System.Windows.Forms.Timer rTick;
        private Label rMcmPauseNote;

        /// <summary>
        /// Builds every part ApplyLayout and the refresh methods read, moving the classic controls
        /// into it. The old shell is hidden, not removed, because its rows are still written to.
        /// </summary>
        private void BuildEmbeddedLayout()
        {
            rModern = new Workspace(CreatePalette);
            toolTip = new ToolTip();
            rWorkspace = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = false };
            rPage = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, Padding = Padding.Empty };
            rPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            rPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 560));
            rPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rWorkspace.Controls.Add(rPage);

            // The method bar: family segments, the method list and a note, placed by LayoutMethodBar.
            rTop = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            segments = new Segments(rModern) { Items = SegFamily, Dock = DockStyle.None };
            segments.Changed += index => SelectBrand(SegFamily[index]);
            rMethodCaption = new Label { Text = Resources.UiText.ER(), AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
            rMethodNote = new Label { AutoSize = false, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rMethod = CreateDropDown();
            rMethod.SelectedIndexChanged += OnMethodSelected;
            rMethodFrame = rModern.Input(rMethod);
            rMethodFrame.Dock = DockStyle.None;
            rTop.Controls.AddRange(new Control[] { segments, rMethodCaption, rMethodFrame, rMethodNote });
            rTop.Resize += (_, _) => LayoutMethodBar();
            rPage.Controls.Add(rTop, 0, 0);

            rMain = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            rMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400));
            rMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 500));
            rMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            rPage.Controls.Add(rMain, 0, 1);
            BuildFormCard();
            BuildSidePanel();

            family.SelectedIndexChanged += (_, _) => SyncSegments();
            SyncSegments();
            shell.Visible = false;
            Controls.Add(rWorkspace);
            rWorkspace.BringToFront();
            // The tables, method list, messages and the mini bar read the session on demand; this
            // pass keeps them current while the panel lives.
            rTick = new System.Windows.Forms.Timer { Interval = 250 };
            rTick.Tick += OnModernTick;
            rTick.Start();
            Disposed += (_, _) => { rTick.Dispose(); toolTip.Dispose(); rModern.Dispose(); };
        }

        private void BuildFormCard()
        {
            rFormCard = rModern.Card(Resources.UiText.Empty2(), Resources.UiText.Empty2());
            rForm = rModern.Grid(2);
            rForm.RowCount = 14;
            rForm.RowStyles.Clear();
            for (int row = 0; row < 14; row++) rForm.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            rForm.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            rForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rTitle = new Label { Text = Resources.UiText.Gc(), AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rSub = rModern.Label(Resources.UiText.GD(), false);
            rSub.AutoEllipsis = true;
            AddSpanning(rTitle, 0);
            AddSpanning(rSub, 1);
            // Captions for rows 2 to 8, the same words the classic form shows beside these inputs.
            string[] captions = { null, null, Resources.UiText.EO(), Resources.UiText.dX(), Resources.UiText.Gd(), Resources.UiText.Eu(), Resources.UiText.ax(), Resources.UiText.GE(), Resources.UiText.ER() };
            rFormCaps = new Label[captions.Length];
            for (int row = 2; row < captions.Length; row++)
            {
                rFormCaps[row] = rModern.Label(captions[row], false);
                rFormCaps[row].TextAlign = ContentAlignment.MiddleLeft;
                rFormCaps[row].AutoEllipsis = true;
                rForm.Controls.Add(rFormCaps[row], 0, row);
            }

            rProfileFrame = rModern.Input(profile);
            rForm.Controls.Add(rProfileFrame, 1, 2);
            rAdapterFrame = rModern.Input(adapter);
            rForm.Controls.Add(rAdapterFrame, 1, 3);
            adapter.DropDown += (_, _) => Workspace.FitDropDown(adapter);
            profile.DropDown += (_, _) => Workspace.FitDropDown(profile);

            // Row 4: rate, disconnect, identify and the protocol; ApplyToolbarLayout moves identify
            // to a second line when the panel is narrow.
            rConn = rModern.Grid(4);
            foreach (ColumnStyle style in new[] { new ColumnStyle(SizeType.Absolute, 180), new ColumnStyle(SizeType.Absolute, 110), new ColumnStyle(SizeType.Absolute, 132), new ColumnStyle(SizeType.Percent, 100) })
                rConn.ColumnStyles.Add(style);
            rRateFrame = rModern.Input(rate);
            rProtocolCaption = protocol;
            rProtocolCaption.AutoEllipsis = true;
            rConn.Controls.Add(rRateFrame, 0, 0);
            rConn.Controls.Add(disconnect, 1, 0);
            rConn.Controls.Add(query, 2, 0);
            rConn.Controls.Add(rProtocolCaption, 3, 0);
            rForm.Controls.Add(rConn, 1, 4);

            rFileTile = new FileTile(file, browse, rModern) { Bordered = true, Formats = Resources.UiText.HJ(), Meta = GetFileSizeText };
            rFileRow = rModern.Grid(2);
            rFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            rFileRow.Controls.Add(rFileTile, 0, 0);
            rFileRow.Controls.Add(browse, 1, 0);
            rForm.Controls.Add(rFileRow, 1, 5);

            rZipFrame = rModern.Input(password);
            rForm.Controls.Add(rZipFrame, 1, 6);

            startAddr.Name = endAddr.Name = Resources.UiText.MonoName();
            rWriteCell = AddressRow(startAddr, endAddr, out rFromLabel, out rStartFrame, out rToLabel, out rEndFrame);
            rForm.Controls.Add(rWriteCell, 1, 7);

            rModeRow = rModern.Grid(3);
            rModeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rModeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
            rModeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            rPlanBtn = CreateButton(Resources.UiText.Plan(), () => SetSideTab(1));
            rModeRow.Controls.Add(full, 0, 0);
            rModeRow.Controls.Add(prepare, 1, 0);
            rModeRow.Controls.Add(rPlanBtn, 2, 0);
            rForm.Controls.Add(rModeRow, 1, 8);

            rMcmCap = rModern.Label(Resources.UiText.McmCaption(), false);
            rMcmCap.TextAlign = ContentAlignment.MiddleLeft;
            rMcmPause = new CheckBox { Text = Resources.UiText.McmPauseNote(), Dock = DockStyle.Fill, Margin = Padding.Empty };
            rMcmPause.Paint += PaintCheckBox;
            rForm.Controls.Add(rMcmCap, 0, 9);
            rForm.Controls.Add(rMcmPause, 1, 9);

            rMsgRow = rModern.Grid(2);
            rMsgRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rMsgRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            rMessage = new Label { AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rFixBtn = CreateButton(Resources.UiText.hD(), RunPrimaryAction);
            rFixBtn.Visible = false;
            rMsgRow.Controls.Add(rMessage, 0, 0);
            rMsgRow.Controls.Add(rFixBtn, 1, 0);
            AddSpanning(rMsgRow, 10);
            AddSpanning(confirmRow, 11);

            rAct = rModern.Grid(2);
            rAct.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240));
            rAct.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rAct.Controls.Add(flash, 0, 0);
            rAct.Controls.Add(status, 1, 0);
            status.AutoEllipsis = true;
            status.TextAlign = ContentAlignment.MiddleLeft;
            AddSpanning(rAct, 12);
            rFormCard.Controls.Add(rForm);
            rMain.Controls.Add(rFormCard, 0, 0);

            foreach (Button button in new[] { disconnect, query, browse, rPlanBtn, rFixBtn }) rModern.Button(button, false);
            rModern.Button(prepare, () => prepared == null && !string.IsNullOrEmpty(file.Text));
            rModern.Button(flash, () => flash.Enabled);
            foreach (CheckBox option in new[] { full, confirmed, recovery }) option.Dock = DockStyle.Fill;
        }

        private void BuildSidePanel()
        {
            rSide = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            rSide.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rSide.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rSide.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));

            rEcmCard = rModern.Card(Resources.UiText.Empty2(), Resources.UiText.Empty2());
            rSideBox = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
            rSideBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rSideBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            rSideBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rSideHead = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            rTabEcm = CreateTabButton(Resources.UiText.EcmTab(), 0);
            rTabPlan = CreateTabButton(Resources.UiText.Plan(), 1);
            rSideHead.Controls.Add(rTabEcm);
            rSideHead.Controls.Add(rTabPlan);
            rEcmView = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, AutoScroll = true };
            rEcmTable = new FieldTable(rModern) { Fields = BuildEcmItems, Empty = EcmEmptyText, Tone = ClassifyStatus };
            rPlanTable = new FieldTable(rModern) { Fields = BuildReportItems, Tone = ClassifyStatus, Visible = false };
            rPlanNote = new Label { AutoSize = false, UseMnemonic = false, Visible = false };
            rEcmTable.Changed += LayoutPlanArea;
            rPlanTable.Changed += LayoutPlanArea;
            rEcmView.Controls.Add(rEcmTable);
            rEcmView.Controls.Add(rPlanTable);
            rEcmView.Controls.Add(rPlanNote);
            rEcmView.Resize += (_, _) => LayoutPlanArea();
            BuildPlanButton();
            rSideBox.Controls.Add(rSideHead, 0, 0);
            rSideBox.Controls.Add(rEcmView, 0, 1);
            rEcmCard.Controls.Add(rSideBox);
            rSide.Controls.Add(rEcmCard, 0, 0);

            // The tool card: a heading, a note, the backup range (one family only), a warning and
            // the five tool buttons, whose columns ApplyToolbarLayout weights per mode.
            rToolCard = rModern.Card(Resources.UiText.Empty2(), Resources.UiText.Empty2());
            rTool = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = Padding.Empty, Padding = Padding.Empty };
            rTool.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int row = 0; row < 5; row++) rTool.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            rToolHead = new Label { AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rToolNote = new Label { AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true };
            rToolWarn = new Label { AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true };
            mxBackupStart = new TextBox { Name = Resources.UiText.MonoName() };
            mxBackupEnd = new TextBox { Name = Resources.UiText.MonoName() };
            rBackupRange = AddressRow(mxBackupStart, mxBackupEnd, out rBkFrom, out rBkStartFrame, out rBkTo, out rBkEndFrame);
            mxStopBackup = CreateButton(Resources.UiText.StopButton(), HandleStopClickAsync);
            mxStopBackup.Enabled = false;
            rToolBtns = rModern.Grid(5);
            for (int column = 0; column < 5; column++) rToolBtns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            Button[] tools = { backup, mxStopBackup, permanentReset, library, capture };
            for (int column = 0; column < tools.Length; column++) rToolBtns.Controls.Add(tools[column], column, 0);
            rTool.Controls.Add(rToolHead, 0, 0);
            rTool.Controls.Add(rToolNote, 0, 1);
            rTool.Controls.Add(rBackupRange, 0, 2);
            rTool.Controls.Add(rToolWarn, 0, 3);
            rTool.Controls.Add(rToolBtns, 0, 4);
            rToolCard.Controls.Add(rTool);
            rSide.Controls.Add(rToolCard, 0, 1);
            foreach (Button tool in tools) rModern.Button(tool, false);
            rMain.Controls.Add(rSide, 1, 0);
        }

        private void AddSpanning(Control control, int row)
        {
            rForm.Controls.Add(control, 0, row);
            rForm.SetColumnSpan(control, 2);
        }

        /// <summary>A from/to pair of address boxes with their captions, four columns wide.</summary>
        private TableLayoutPanel AddressRow(TextBox start, TextBox end, out Label from, out InputFrame startFrame, out Label to, out InputFrame endFrame)
        {
            TableLayoutPanel row = rModern.Grid(4);
            foreach (ColumnStyle style in new[] { new ColumnStyle(SizeType.Absolute, 40), new ColumnStyle(SizeType.Percent, 50), new ColumnStyle(SizeType.Absolute, 40), new ColumnStyle(SizeType.Percent, 50) })
                row.ColumnStyles.Add(style);
            from = rModern.Label(Resources.UiText.From(), false);
            from.TextAlign = ContentAlignment.MiddleLeft;
            to = rModern.Label(Resources.UiText.To(), false);
            to.TextAlign = ContentAlignment.MiddleCenter;
            startFrame = rModern.Input(start);
            endFrame = rModern.Input(end);
            row.Controls.Add(from, 0, 0);
            row.Controls.Add(startFrame, 1, 0);
            row.Controls.Add(to, 2, 0);
            row.Controls.Add(endFrame, 3, 0);
            return row;
        }

        private void SyncSegments()
        {
            if (segments == null) return;
            int index = Array.IndexOf(SegFamily, family.Text);
            if (segments.Selected != index) { segments.Selected = index; segments.Invalidate(); }
            if (segments.Enabled != family.Enabled) segments.Enabled = family.Enabled;
        }

        private IList<KeyValuePair<string, string>> BuildEcmItems()
        {
            if (rClassic && classicEngine != null && classicEngine.Ecm != null) return classicEngine.Ecm();
            // Values show only after a successful identification; before that the table shows its
            // empty message.
            bool read = session != null && session.Gate.QuerySucceeded;
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Resources.UiText.EcmModel(), read ? session.Model : null),
                new KeyValuePair<string, string>(Resources.UiText.EcmSerial(), read ? session.Serial : null),
                new KeyValuePair<string, string>(Resources.UiText.EcmVin(), read ? session.Vin : null),
                new KeyValuePair<string, string>(Resources.UiText.cH(), read ? session.LiveCalibration : null)
            };
        }

        private string EcmEmptyText()
        {
            return rClassic && classicEngine != null && classicEngine.EcmEmpty != null ? classicEngine.EcmEmpty() : Resources.UiText.EcuWaiting();
        }

        private void OnModernTick(object sender, EventArgs e)
        {
            if (!embeddedCompact || rModern == null || IsDisposed || session == null) return;
            SyncSegments();
            // The fix button's row grows only while the current file needs a checksum correction.
            bool fix = !rClassic && NeedsCorrection();
            if (fix != rFixShown) { rFixShown = fix; needsRelayout = true; ApplyLayout(); }
            UpdateToolTexts();
            RefreshMethodList();
            RefreshStatusMessage();
            RefreshState();
            RefreshEcmView();
            rFileTile.UpdateText();
            rMini.RefreshIfChanged();
            rEcmTable.RefreshIfChanged();
            rPlanTable.RefreshIfChanged();
        }

        private void UpdateToolTexts()
        {
            string tool = GetActiveModeName();
            string note = tool == Resources.UiText.BY() && Selected != null ? Selected.BackupMethod : null;
            string key = tool + Resources.UiText.ah() + note;
            if (key == rLastTool) return;
            rLastTool = key;
            rToolHead.Text = tool == Resources.UiText.BY() ? Resources.UiText.Backup() : tool == Resources.UiText.Bz() ? Resources.UiText.PermanentReset() : Resources.UiText.Empty2();
            rToolNote.Text = note ?? Resources.UiText.Empty2();
            rToolWarn.Text = tool == Resources.UiText.Bz() ? Resources.UiText.RecoveryConfirm() : Resources.UiText.Empty2();
        }

        private void ClearPendingLayout()
        {
            PendingLayout = false;
            if (!IsDisposed) ApplyLayout();
        }

        /// <summary>
        /// The palette of the current theme colours, rebuilt only when one of them changes. Lines
        /// take the band line colour when the host gave one.
        /// </summary>
        private Palette CreatePalette()
        {
            string key = string.Join(Resources.UiText.ah(), new[] { rBackground, rCard, rInput, rText, rMuted, rAccent, rButton, rBorder, rWarn, rLine }.Select(color => color.ToArgb().ToString()));
            if (rPal != null && rPalKey == key) return rPal;
            Palette palette = Palette.Build(rBackground, rCard, rInput, rText, rMuted, rAccent, rBorder, rWarn);
            palette.Soft = RHover;
            if (!rLine.IsEmpty) palette.Lines = rLine;
            rPal = palette;
            rPalKey = key;
            return palette;
        }

        private void DrawComboItem(object sender, DrawItemEventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            // The edit part of the combo keeps the input colour; only list rows show selection.
            bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
            using (SolidBrush back = new SolidBrush(selected ? RSelected : rInput)) e.Graphics.FillRectangle(back, e.Bounds);
            if (e.Index < 0 || e.Index >= box.Items.Count) return;
            Rectangle text = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(1, e.Bounds.Width - 6), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, box.GetItemText(box.Items[e.Index]), e.Font ?? box.Font, text, box.Enabled ? rText : rMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        /// <summary>The full note of the current method, the first of its selector texts.</summary>
        private string GetPrimaryChoice()
        {
            return GetSelectorItems()[0];
        }

        private int GetProgressValue()
        {
            if (rClassic && classicEngine != null && classicEngine.Progress != null) return classicEngine.Progress();
            return progress.Value;
        }

        /// <summary>
        /// Paints a themed check box: a square box with a tick, or a flat toggle for a check box in
        /// button appearance. Switches paint themselves.
        /// </summary>
        private void PaintCheckBox(object sender, PaintEventArgs e)
        {
            CheckBox check = (CheckBox)sender;
            if (check is ToggleSwitch) return;
            Graphics g = e.Graphics;
            float scale = rScale > 0 ? rScale : 1;
            using (SolidBrush back = new SolidBrush(check.Parent != null && check.Parent.BackColor.A == 255 ? check.Parent.BackColor : rCard)) g.FillRectangle(back, check.ClientRectangle);
            Color ink = !check.Enabled ? rMuted : check.ForeColor;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak;
            if (check.Appearance == Appearance.Button)
            {
                using (SolidBrush fill = new SolidBrush(check.Checked ? RSelected : rButton)) g.FillRectangle(fill, check.ClientRectangle);
                using (Pen border = new Pen(check.Checked ? rAccent : rBorder)) g.DrawRectangle(border, 0, 0, check.Width - 1, check.Height - 1);
                TextRenderer.DrawText(g, check.Text, check.Font, Rectangle.Inflate(check.ClientRectangle, -(int)(8 * scale), 0), ink, flags | TextFormatFlags.HorizontalCenter);
                return;
            }

            int size = (int)(17 * scale);
            Rectangle box = new Rectangle(2, (check.Height - size) / 2, size, size);
            using (SolidBrush fill = new SolidBrush(check.Checked && check.Enabled ? rAccent : rInput)) g.FillRectangle(fill, box);
            using (Pen border = new Pen(check.Checked && check.Enabled ? rAccent : rBorder)) g.DrawRectangle(border, box);
            if (check.Checked)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen tick = new Pen(check.Enabled ? rInput : rMuted, Math.Max(1.5f, 2 * scale)))
                    g.DrawLines(tick, new[] { new PointF(box.X + size * 0.22f, box.Y + size * 0.52f), new PointF(box.X + size * 0.42f, box.Y + size * 0.72f), new PointF(box.X + size * 0.78f, box.Y + size * 0.3f) });
            }

            int left = size + (int)(10 * scale);
            TextRenderer.DrawText(g, check.Text, check.Font, new Rectangle(left, 0, Math.Max(1, check.Width - left), check.Height), ink, flags);
        }

        /// <summary>A bold UI font at a pixel size given for scale 1.</summary>
        private Font ScaledFont(float px)
        {
            return GetFont(Math.Max(1f, px * (rScale > 0 ? rScale : 1f)), true, false);
        }

        /// <summary>
        /// Runs the profile change that OnProfileDropDown held back while the list was open.
        /// </summary>
        private void HandleProfileClosed()
        {
            if (!rProfileCho || IsDisposed) return;
            rProfileCho = false;
            OnProfileChanged(profile, EventArgs.Empty);
        }

        /// <summary>Click and paint handlers of one side tab (ECM or plan).</summary>
        private sealed class SideTabPainter
        {
            public FlashPanel owner;
            public int index;
            public Button tab;

            public void SelectTab()
            {
                owner.SetSideTab(index);
            }

            public void PaintTab(object sender, PaintEventArgs e)
            {
                bool on = owner.rSideTab == index;
                Palette palette = owner.CreatePalette();
                e.Graphics.Clear(tab.Parent != null && tab.Parent.BackColor.A == 255 ? tab.Parent.BackColor : palette.Card);
                TextRenderer.DrawText(e.Graphics, tab.Text, tab.Font, tab.ClientRectangle, on ? palette.Text : palette.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                // The chosen tab is underlined in the accent colour.
                if (on)
                    using (SolidBrush bar = new SolidBrush(palette.Accent))
                        e.Graphics.FillRectangle(bar, 0, tab.Height - Math.Max(2, (int)(3 * owner.rModern.Scale)), tab.Width, Math.Max(2, (int)(3 * owner.rModern.Scale)));
            }
        }

        /// <summary>Click and paint handlers of one page tab of the activity card.</summary>
        private sealed class PageTabPainter
        {
            public FlashPanel owner;
            public int index;
            public Button tab;

            public void SelectPage()
            {
                owner.SelectPage(index);
            }

            public void PaintPageTab(object sender, PaintEventArgs e)
            {
                bool on = owner.rTrang == index;
                Palette palette = owner.CreatePalette();
                using (SolidBrush back = new SolidBrush(tab.BackColor)) e.Graphics.FillRectangle(back, tab.ClientRectangle);
                TextRenderer.DrawText(e.Graphics, tab.Text, tab.Font, tab.ClientRectangle, tab.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                if (on)
                    using (SolidBrush bar = new SolidBrush(palette.Accent))
                        e.Graphics.FillRectangle(bar, 0, tab.Height - 2, tab.Width, 2);
            }
        }

        /// <summary>
        /// Gives every scrollable child of the workspace the dark or light native scroll bars, now
        /// and whenever a child's handle is created again.
        /// </summary>
        private sealed class ScrollAttacher
        {
            public FlashPanel owner;
            public bool toi;
            public Action<Control> AttachChild;

            public void AttachScrollHandlers(Control control)
            {
                ApplyDarkTitleBar(control, toi);
                // Hooked once per control; the handler reads the panel's current choice.
                if (owner.rCuonDaMoc.Add(control))
                {
                    FlashPanel panel = owner;
                    control.HandleCreated += (_, _) => ApplyDarkTitleBar(control, panel.rCuonToi == true);
                    control.Disposed += (_, _) => panel.rCuonDaMoc.Remove(control);
                }

                foreach (Control child in control.Controls) AttachChild(child);
            }
        }

        /// <summary>Binds the classic engine's controls to the panel's tooltips and drawn buttons.</summary>
        private sealed class ToolTipBinder
        {
            public FlashPanel owner;
            public FlashViewModel panel;

            /// <summary>Load is the primary action while no file is chosen.</summary>
            public bool HasNoFile()
            {
                return string.IsNullOrEmpty(panel.File.Text);
            }

            /// <summary>Identify is the primary action once a file is chosen and it can run.</summary>
            public bool IsFileReady()
            {
                return !HasNoFile() && panel.Identify.Enabled && !panel.Flash.Enabled;
            }

            public bool IsFlashAvailable()
            {
                return panel.Flash.Enabled;
            }

            public void UpdateAdapterToolTip(object sender, EventArgs e)
            {
                owner.toolTip.SetToolTip(panel.Adapter, panel.Adapter.Text);
            }

            public void FitAdapterDropDown(object sender, EventArgs e)
            {
                Workspace.FitDropDown(panel.Adapter);
            }

            public void FitEcmDropDown(object sender, EventArgs e)
            {
                Workspace.FitDropDown(panel.EcmType);
            }
        }

        /// <summary>
        /// The "more" menu of the activity card, rebuilt at each opening so every entry shows the
        /// state of that moment.
        /// </summary>
        private sealed class MoreMenuBuilder
        {
            public FlashPanel owner;
            public ContextMenuStrip menu;

            public void BuildMenu(object sender, System.ComponentModel.CancelEventArgs e)
            {
                menu.Items.Clear();
                menu.Font = owner.rModern.Font(13f);
                Add(Resources.UiText.SessionFolder(), !string.IsNullOrEmpty(owner.lastFolder) && Directory.Exists(owner.lastFolder), owner.OpenLastFolder);
                bool free = !owner.working && !owner.session.HasConnection;
                Add(Resources.UiText.Library(), free, owner.OpenSessionHistory);
                Add(Resources.UiText.Capture(), free, owner.OpenSessionArchive);
                FlashViewModel classic = owner.rClassic ? owner.classicEngine : null;
                if (classic != null)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    Add(Resources.UiText.hD(), classic.CanCorrect != null && classic.CanCorrect(), classic.CorrectChecksum);
                    Add(Resources.UiText.ExportLogs(), classic.CanExport != null && classic.CanExport(), classic.ExportLogs);
                    Add(Resources.UiText.ModulesMenu(), classic.ShowModules != null, classic.ShowModules);
                    Add(Resources.UiText.CodeLibraryMenu(), classic.ShowCodeLibrary != null, classic.ShowCodeLibrary);
                }
                // An empty menu would open as a blank strip.
                e.Cancel = menu.Items.Count == 0;
            }

            private void Add(string text, bool enabled, Action run)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(text) { Enabled = enabled && run != null };
                if (run != null) item.Click += (_, _) => run();
                menu.Items.Add(item);
            }

            public void ShowMoreMenu(object sender, EventArgs e)
            {
                menu.Show(owner.rMore, new Point(0, owner.rMore.Height));
            }

            public void DisposeMenu(object sender, EventArgs e)
            {
                menu.Dispose();
            }
        }

        /// <summary>Finds a cached panel font by pixel size (within 0.01), weight and face.</summary>
        private sealed class FontMatcher
        {
            public float size;
            public bool bold;
            public bool mono;

            public bool MatchesFont(Font font)
            {
                // The requested face is compared, since a missing face is replaced by another.
                string face = string.IsNullOrEmpty(font.OriginalFontName) ? font.FontFamily.Name : font.OriginalFontName;
                return Math.Abs(font.Size - size) < 0.01f && font.Bold == bold && face == (mono ? Resources.UiText.at() : Resources.UiText.aT());
            }
        }

        /// <summary>
        /// The panel's fixed predicates and formatters, kept as one shared instance with the
        /// delegates cached on first use.
        /// </summary>
        private sealed class ProfileFilters
        {
            public static readonly ProfileFilters Instance = new ProfileFilters();
            public static Func<char, bool> NotDigitFilter, NotDigitFilterAlt, NonAsciiFilter;
            public static Func<string, bool> FileNameFilter;

            public bool AlwaysTrue()
            {
                return true;
            }

            /// <summary>Anything but an ASCII digit; the session folder name allows no other digits.</summary>
            public bool IsNotDigit(char c)
            {
                return c < '0' || c > '9';
            }

            public bool IsNotDigitAlt(char c)
            {
                return c < '0' || c > '9';
            }

            public bool IsNonAscii(char c)
            {
                return c > '\x7F';
            }

            /// <summary>
            /// True for a file that keeps a session folder: anything other than the marker and the
            /// one extra file the panel writes there itself.
            /// </summary>
            public bool IsAllowedFileName(string path)
            {
                string name = Path.GetFileName(path);
                return !string.Equals(name, Resources.UiText.eh(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, Resources.UiText.eI(), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The write-button profile of the same family: the variant that models using the 161
            /// write button are switched to.
            /// </summary>
            public bool MatchesProfile(ProfileChoice choice)
            {
                return choice.Family == Resources.UiText.BY() && choice.PaccarVariant == Resources.UiText.bN();
            }

            /// <summary>A range as its name, start offset and exclusive end, as the plan table shows them.</summary>
            public string FormatFileRange(MelviRo.Standalone.Preflight.FileRange range)
            {
                return range.Name + Resources.UiText.aL() + Resources.UiText.FA() + range.Offset.ToString(Resources.UiText.DB()) + Resources.UiText.hf() + range.EndExclusive.ToString(Resources.UiText.DB());
            }
        }
    }
}
