/*
 * Builds and maintains the classic flash form inside FlashPanel and dispatches the per-family
 * checksum and flash actions. BuildClassicLayout creates a 14-row, two-column grid from
 * classicEngine's controls, and ApplyScale later resizes rows, columns, fonts and colours from
 * ComputeRowHeights and measured text. RefreshState and UpdateButtons re-read engine or session
 * state and write back only the properties that changed. Hang picks the family that
 * CanCorrectSelection, NeedsCorrection, RunPrimaryAction, RunSecondaryAction and UpdateButtons
 * branch on, and VerifyFileForFlash runs the matching file checks on prepared.EngineFilePath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FlashTool {
    internal sealed partial class FlashPanel : UserControl, MelviRo.FlashEngine.IFlashHost {

        /// <summary>
        /// Builds the classic form once. Rows are 0 title, 1 subtitle, 2–8 captioned inputs, 9
        /// message, 10 recovery, 11 ready, 12 flash and status, and 13 a spare row that ApplyScale
        /// makes the filler. The binder holds owner and panel so its methods can be used as event
        /// handlers and enable predicates.
        /// </summary>
        private void BuildClassicLayout() {
            ToolTipBinder binder = new ToolTipBinder();
            binder.owner = this;
            binder.panel = classicEngine;
            // Themes every engine control before it is placed in the grids below.
            foreach (Control control in new Control[] { binder.panel.EcmType, binder.panel.Adapter, binder.panel.Protocol, binder.panel.Rescan, binder.panel.CheckAdapter, binder.panel.LoadFile, binder.panel.Identify, binder.panel.Flash, binder.panel.ZipPassword, binder.panel.PaccarVariantBox, binder.panel.Str, binder.panel.CalibrationCheck, binder.panel.Parse, binder.panel.Recovery, binder.panel.Ready }) {
                ApplyTheme(control);
            }
            rFormCl = rModern.Grid(2);
            rFormCl.Name = Resources.UiText.HX();
            rFormCl.RowCount = 14;
            rFormCl.RowStyles.Clear();
            // Adds exactly 14 placeholder styles because ApplyScale replaces RowStyles[row] by
            // index for each of the 14 heights, and that needs every index to already exist.
            for (int row = 0; row < 14; row++) {
                rFormCl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            }
            rFormCl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132f));
            rFormCl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rTitleCl = new Label { Name = Resources.UiText.Hx(), Text = Resources.UiText.gi(), AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rSubCl = rModern.Label(Resources.UiText.HY(), false);
            rSubCl.Name = Resources.UiText.Hy();
            rSubCl.AutoEllipsis = true;
            rSubCl.TextAlign = ContentAlignment.TopLeft;
            rFormCl.Controls.Add(rTitleCl, 0, 0);
            rFormCl.SetColumnSpan(rTitleCl, 2);
            rFormCl.Controls.Add(rSubCl, 0, 1);
            rFormCl.SetColumnSpan(rSubCl, 2);
            // Index i gives the caption for form row i. Entries 0 and 1 are skipped by the loop,
            // so rClCaps[0] and rClCaps[1] stay null; rows 0 and 1 hold the title and subtitle,
            // which span both columns.
            string[] captions = new string[] { Resources.UiText.Empty2(), Resources.UiText.Empty2(), Resources.UiText.gK(), Resources.UiText.Gn(), Resources.UiText.Gd(), Resources.UiText.GO(), Resources.UiText.ax(), Resources.UiText.HZ(), Resources.UiText.Hz() };
            rClCaps = new Label[captions.Length];
            for (int row = 2; row < captions.Length; row++) {
                rClCaps[row] = rModern.Label(captions[row], false);
                rClCaps[row].TextAlign = ContentAlignment.MiddleLeft;
                rClCaps[row].AutoEllipsis = true;
                rFormCl.Controls.Add(rClCaps[row], 0, row);
            }
            rClEcmFrame = rModern.Input(binder.panel.EcmType);
            rFormCl.Controls.Add(rClEcmFrame, 1, 2);
            rClAdapterFrame = rModern.Input(binder.panel.Adapter);
            rFormCl.Controls.Add(rClAdapterFrame, 1, 3);
            // Row 4 puts the protocol input in a stretching column, followed by Rescan and
            // CheckAdapter in fixed columns. ApplyScale resets those two widths from measured
            // button text.
            rClConn = rModern.Grid(3);
            rClConn.Name = Resources.UiText.hA();
            foreach (ColumnStyle style in new ColumnStyle[] { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.Absolute, 110f), new ColumnStyle(SizeType.Absolute, 150f) }) {
                rClConn.ColumnStyles.Add(style);
            }
            rClProtoFrame = rModern.Input(binder.panel.Protocol);
            rClConn.Controls.Add(rClProtoFrame, 0, 0);
            rClConn.Controls.Add(binder.panel.Rescan, 1, 0);
            rClConn.Controls.Add(binder.panel.CheckAdapter, 2, 0);
            rFormCl.Controls.Add(rClConn, 1, 4);
            rClFileTile = new MelviRo.FlashUi.FileTile(binder.panel.File, binder.panel.LoadFile, rModern) { Bordered = true, Formats = Resources.UiText.ha(), Meta = binder.panel.FileMeta };
            rClFileRow = rModern.Grid(2);
            rClFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rClFileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            rClFileRow.Controls.Add(rClFileTile, 0, 0);
            rClFileRow.Controls.Add(binder.panel.LoadFile, 1, 0);
            // Run after the tile has its file, format text and meta label, so its first text
            // reflects the current engine file.
            rClFileTile.UpdateText();
            rFormCl.Controls.Add(rClFileRow, 1, 5);
            rClZipFrame = rModern.Input(binder.panel.ZipPassword);
            MelviRo.FlashUi.Workspace.Cue(binder.panel.ZipPassword, Resources.UiText.hB());
            rClPasswordRow = rModern.Grid(2);
            rClPasswordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rClPasswordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            rClPasswordRow.Controls.Add(rClZipFrame, 0, 0);
            rClPasswordRow.Controls.Add(binder.panel.OpenZip, 1, 0);
            rFormCl.Controls.Add(rClPasswordRow, 1, 6);
            rModern.Button(binder.panel.OpenZip, false);
            rClVerify = rModern.Grid(2);
            rClVerify.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            rClVerify.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rClVerify.Controls.Add(binder.panel.Identify, 0, 0);
            rFormCl.Controls.Add(rClVerify, 1, 7);
            // Four equal 25% columns hold the four option checkboxes side by side in row 8.
            rClAreas = rModern.Grid(4);
            for (int column = 0; column < 4; column++) {
                rClAreas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            rClAreas.Controls.Add(binder.panel.PaccarVariantBox, 0, 0);
            rClAreas.Controls.Add(binder.panel.Str, 1, 0);
            rClAreas.Controls.Add(binder.panel.CalibrationCheck, 2, 0);
            rClAreas.Controls.Add(binder.panel.Parse, 3, 0);
            rFormCl.Controls.Add(rClAreas, 1, 8);
            rClMessage = rModern.Label(Resources.UiText.Empty2(), false);
            rClMessage.Name = Resources.UiText.hb();
            rClMessage.AutoEllipsis = true;
            rClMessage.TextAlign = ContentAlignment.MiddleLeft;
            rFormCl.Controls.Add(rClMessage, 0, 9);
            rFormCl.SetColumnSpan(rClMessage, 2);
            rFormCl.Controls.Add(binder.panel.Recovery, 0, 10);
            rFormCl.SetColumnSpan(binder.panel.Recovery, 2);
            rFormCl.Controls.Add(binder.panel.Ready, 0, 11);
            rFormCl.SetColumnSpan(binder.panel.Ready, 2);
            rClAct = rModern.Grid(2);
            rClAct.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
            rClAct.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rClStatus = new Label { Name = Resources.UiText.hC(), AutoSize = false, Dock = DockStyle.Fill, UseMnemonic = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            rClAct.Controls.Add(binder.panel.Flash, 0, 0);
            rClAct.Controls.Add(rClStatus, 1, 0);
            rFormCl.Controls.Add(rClAct, 0, 12);
            rFormCl.SetColumnSpan(rClAct, 2);
            // The form starts hidden and is added to rFormCard. The log table and State label
            // below are also created hidden, in rPages and rOpHolder.
            rFormCl.Visible = false;
            rFormCard.Controls.Add(rFormCl);
            foreach (Button button in new Button[] { binder.panel.Rescan, binder.panel.CheckAdapter }) {
                rModern.Button(button, false);
            }
            // Unlike Rescan and CheckAdapter, which get false, these three buttons get a binder
            // predicate (HasNoFile, IsFileReady, IsFlashAvailable) as rModern.Button's second
            // argument.
            rModern.Button(binder.panel.LoadFile, new Func<bool>(binder.HasNoFile));
            rModern.Button(binder.panel.Identify, new Func<bool>(binder.IsFileReady));
            rModern.Button(binder.panel.Flash, new Func<bool>(binder.IsFlashAvailable));
            foreach (CheckBox check in new CheckBox[] { binder.panel.PaccarVariantBox, binder.panel.Str, binder.panel.CalibrationCheck, binder.panel.Parse, binder.panel.Ready }) {
                rModern.Check(check, null, null);
            }
            // Only the recovery checkbox gets a third argument,
            // ProfileFilters.Instance.AlwaysTrue; the other five pass null for both.
            rModern.Check(binder.panel.Recovery, null, new Func<bool>(ProfileFilters.Instance.AlwaysTrue));
            rClLogTable = new MelviRo.FlashUi.LogTable(binder.panel.Log, rModern, false) { EmptyText = Resources.UiText.hc() };
            rClLogTable.Dock = DockStyle.Fill;
            rClLogTable.Visible = false;
            rPages.Controls.Add(rClLogTable);
            binder.panel.State.Dock = DockStyle.Fill;
            binder.panel.State.AutoEllipsis = true;
            binder.panel.State.TextAlign = ContentAlignment.MiddleLeft;
            binder.panel.State.Visible = false;
            rOpHolder.Controls.Add(binder.panel.State);
            // The adapter tooltip follows the selection, and both drop-downs are fitted by the
            // binder each time they open.
            binder.panel.Adapter.SelectedIndexChanged += new EventHandler(binder.UpdateAdapterToolTip);
            binder.panel.Adapter.DropDown += new EventHandler(binder.FitAdapterDropDown);
            binder.panel.EcmType.DropDown += new EventHandler(binder.FitEcmDropDown);
            rModern.Update();
        }

        /// <summary>
        /// Heights are in unscaled units. ApplyScale multiplies them by the current scale, so a
        /// compact input row of 34 becomes 51 at scale 1.5.
        /// </summary>
        private float[] ComputeRowHeights() {
            bool compact = rCompact;
            float inputRow = compact ? 34f : 42f;
            // Returns exactly 14 heights, one per form row, so it must keep step with RowCount in
            // BuildClassicLayout. A zero hides a row: index 1 (subtitle) in compact mode and index 10
            // (recovery) while rClRec is false. The last entry is never used as a height, because
            // ApplyScale turns that row into the 100% filler.
            return new float[] { compact ? 30f : 36f, compact ? 0f : 24f, inputRow, inputRow, inputRow, GetFileTileHeight(), inputRow, inputRow, inputRow, compact ? 24f : 26f, rClRec ? (compact ? 30f : 34f) : 0f, compact ? 30f : 34f, compact ? 44f : 52f, 0f };
        }

        /// <summary>
        /// Falls back to GetRowHeights whenever the classic layout is off or BuildClassicLayout has
        /// not yet created rFormCl. Otherwise it returns the classic heights.
        /// </summary>
        private float[] GetActiveRowHeights() {
            if (!rClassic || rFormCl == null) {
                return GetRowHeights();
            }
            return ComputeRowHeights();
        }

        private void ApplyScale(float scale, MelviRo.FlashUi.Palette palette) {
            // Does nothing until BuildClassicLayout has created the classic form.
            if (rFormCl == null) {
                return;
            }
            FlashViewModel engine = classicEngine;
            // Shared vertical margin for inputs and buttons. At scale 1.5 it is 6 pixels; the int
            // cast truncates, so 1.3 gives 5.
            int margin = (int)(4f * scale);
            TextFormatFlags measureFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            float[] heights = ComputeRowHeights();
            for (int row = 0; row < heights.Length; row++) {
                // The last row gets a 100% percent style so it takes the leftover space. Every
                // other row gets an absolute, scaled height, and a zero height collapses that row.
                rFormCl.RowStyles[row] = row == heights.Length - 1 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, heights[row] * scale);
            }
            int captionWidth = 0;
            Size measured;
            // Starts at 2 to match the caption loop in BuildClassicLayout, which leaves the first two
            // entries null.
            for (int i = 2; i < rClCaps.Length; i++) {
                measured = MelviRo.FlashUi.TextMeasure.Measure(rClCaps[i].Text, rClCaps[i].Font, Size.Empty, measureFlags);
                captionWidth = Math.Max(captionWidth, measured.Width);
            }
            // rFormCaps is measured too, so column 0 is wide enough for the widest caption in
            // either caption set.
            for (int i = 2; i < rFormCaps.Length; i++) {
                measured = MelviRo.FlashUi.TextMeasure.Measure(rFormCaps[i].Text, rFormCaps[i].Font, Size.Empty, measureFlags);
                captionWidth = Math.Max(captionWidth, measured.Width);
            }
            // Column 0 is at least 132 scaled units wide, and wider if the widest caption plus 12
            // scaled units needs more. At scale 1.25 with a 170-pixel caption, max(165, 185) gives
            // 185.
            rFormCl.ColumnStyles[0].Width = Math.Max(132f * scale, captionWidth + 12f * scale);
            // The subtitle is visible only when its row has height, which ComputeRowHeights gives
            // it only outside compact mode.
            rSubCl.Visible = heights[1] > 0f;
            rTitleCl.Font = ScaledFont(rCompact ? 16 : 18);
            rTitleCl.ForeColor = palette.Text;
            rTitleCl.BackColor = palette.Card;
            foreach (Control frame in new Control[] { rClEcmFrame, rClAdapterFrame, rClProtoFrame, rClZipFrame }) {
                frame.Margin = new Padding(0, margin, 0, margin);
            }
            rClFileTile.Margin = new Padding(0, (int)(3f * scale), 0, (int)(3f * scale));
            engine.LoadFile.Margin = new Padding((int)(8f * scale), (int)(8f * scale), 0, (int)(8f * scale));
            engine.Rescan.Margin = new Padding((int)(10f * scale), margin, 0, margin);
            engine.CheckAdapter.Margin = new Padding((int)(8f * scale), margin, 0, margin);
            engine.Identify.Margin = new Padding(0, margin, 0, margin);
            foreach (Button button in new Button[] { engine.Rescan, engine.CheckAdapter, engine.LoadFile, engine.OpenZip, engine.Identify }) {
                button.Font = rModern.Font(13f, true, false);
            }
            engine.OpenZip.Margin = new Padding((int)(8f * scale), margin, 0, margin);
            rClPasswordRow.ColumnStyles[1].Width = Math.Max(112f * scale, (float)(MeasureButtonWidth(engine.OpenZip, scale) + (int)(10f * scale)));
            foreach (Control option in new Control[] { engine.PaccarVariantBox, engine.Str, engine.CalibrationCheck, engine.Parse, engine.Ready, engine.Recovery }) {
                // The first three options (variant, Str and calibration) get the boolean second
                // argument true in rModern.Font; Parse, Ready and Recovery get false.
                option.Font = rModern.Font(13f, ReferenceEquals(option, engine.PaccarVariantBox) || ReferenceEquals(option, engine.Str) || ReferenceEquals(option, engine.CalibrationCheck), false);
                option.ForeColor = palette.Text;
                option.BackColor = palette.Card;
                option.Margin = new Padding(0, (int)(2f * scale), 0, (int)(2f * scale));
            }
            // Set after the loop so the recovery option keeps the warning colour instead of
            // palette.Text. Its visibility follows rClRec, the same flag that sizes row 10.
            engine.Recovery.ForeColor = palette.Warning;
            engine.Recovery.Visible = rClRec;
            rClAct.ColumnStyles[0].Width = 240f * scale;
            engine.Flash.Margin = new Padding(0, (int)(5f * scale), 0, (int)(5f * scale));
            engine.Flash.Font = rModern.Font(15f, true, false);
            rClStatus.Font = rModern.Font(13f, true, false);
            rClStatus.ForeColor = palette.Text;
            rClStatus.BackColor = palette.Card;
            rClStatus.Margin = new Padding((int)(16f * scale), 0, 0, 0);
            rClMessage.Font = rModern.Font(13f, false, false);
            rClMessage.BackColor = palette.Card;
            foreach (TableLayoutPanel grid in new TableLayoutPanel[] { rFormCl, rClConn, rClFileRow, rClPasswordRow, rClVerify, rClAreas, rClAct }) {
                grid.BackColor = palette.Card;
            }
            int buttonPadding = (int)(10f * scale);
            // The Rescan column is sized only by its measured button width plus padding.
            // CheckAdapter, LoadFile, OpenZip and Identify columns also have a scaled minimum.
            rClConn.ColumnStyles[1].Width = (float)(MeasureButtonWidth(engine.Rescan, scale) + buttonPadding);
            rClConn.ColumnStyles[2].Width = Math.Max(132f * scale, (float)(MeasureButtonWidth(engine.CheckAdapter, scale) + buttonPadding));
            rClFileRow.ColumnStyles[1].Width = Math.Max(112f * scale, (float)(MeasureButtonWidth(engine.LoadFile, scale) + buttonPadding));
            // Identify's column is sized for whichever is wider: the button's own measurement or
            // the UiText.eV() text plus 26 scaled units. That text may differ from the button's
            // current caption.
            measured = MelviRo.FlashUi.TextMeasure.Measure(Resources.UiText.eV(), engine.Identify.Font, Size.Empty, measureFlags);
            int identifyWidth = measured.Width + (int)(26f * scale);
            rClVerify.ColumnStyles[0].Width = Math.Max(160f * scale, (float)(Math.Max(MeasureButtonWidth(engine.Identify, scale), identifyWidth) + buttonPadding));
            engine.State.Font = rModern.Font(13f, false, false);
            engine.State.ForeColor = palette.Text;
            engine.State.BackColor = palette.Card;
            engine.Log.BackColor = palette.Input;
            engine.Log.ForeColor = palette.Text;
            rClLogTable.Apply();
            rClFileTile.PerformLayout();
            rClFileTile.Invalidate();
        }

        /// <summary>
        /// Called repeatedly, so each property is written only when its value differs. The plan-fix
        /// button is handled first, even when the classic layout is inactive. The rest runs only
        /// for the classic layout with an engine.
        /// </summary>
        private void RefreshState() {
            if (rPlanFix != null) {
                bool maxxFamily = family.Text == Resources.UiText.ba();
                bool visible = maxxFamily && rSideTab == 1;
                // In the classic layout the engine decides whether correction is possible.
                // Otherwise the button needs DangBan and hostLeaveFailed both false and
                // CanCorrectSelection true.
                bool enabled = maxxFamily && (rClassic && classicEngine != null ? classicEngine.CanCorrect() : !DangBan && !hostLeaveFailed && CanCorrectSelection());
                if (rPlanFix.Visible != visible) {
                    rPlanFix.Visible = visible;
                    // The plan area is laid out again only when the button's visibility flips, not
                    // on every refresh.
                    LayoutPlanArea();
                }
                if (rPlanFix.Enabled != enabled) {
                    rPlanFix.Enabled = enabled;
                }
            }
            if (!rClassic || classicEngine == null) {
                return;
            }
            MelviRo.FlashUi.Palette palette = CreatePalette();
            string message = classicEngine.Message();
            if (rClMessage.Text != message) {
                rClMessage.Text = message;
                toolTip.SetToolTip(rClMessage, message);
            }
            // A tone of 2 shows the message in the warning colour; any other tone uses the muted
            // colour.
            Color messageColor = classicEngine.MessageTone() == 2 ? palette.Warning : palette.Muted;
            if (rClMessage.ForeColor != messageColor) {
                rClMessage.ForeColor = messageColor;
            }
            string status = classicEngine.FlashStatus();
            if (rClStatus.Text != status) {
                rClStatus.Text = status;
            }
            bool showRecovery = classicEngine.ShowRecovery();
            // ComputeRowHeights and ApplyScale read rClRec, so it is assigned before needsRelayout
            // is set and ApplyLayout is called. ApplyLayout runs only when the recovery state
            // changes.
            if (showRecovery != rClRec) {
                rClRec = showRecovery;
                needsRelayout = true;
                ApplyLayout();
            }
            if (rTitleCl.Text != Resources.UiText.gi()) {
                rTitleCl.Text = Resources.UiText.gi();
            }
            rClFileTile.UpdateText();
            // Invalidated on every refresh so these buttons repaint.
            foreach (Button button in new Button[] { classicEngine.LoadFile, classicEngine.Identify, classicEngine.Flash }) {
                button.Invalidate();
            }
        }

        /// <summary>
        /// Creates the hidden checksum-fix button wired to TryCorrectChecksum and adds it to
        /// rEcmView. Dock is reset to None after rModern.Button, so its bounds must be set
        /// explicitly.
        /// </summary>
        private void BuildPlanButton() {
            rPlanFix = CreateButton(Resources.UiText.hD(), new Action(TryCorrectChecksum));
            rPlanFix.Name = Resources.UiText.hd();
            rPlanFix.Visible = false;
            rEcmView.Controls.Add(rPlanFix);
            rModern.Button(rPlanFix, false);
            rPlanFix.Dock = DockStyle.None;
        }

        /// <summary>
        /// Returns label–value rows for the plan view and updates rPlanNote as a side effect. In
        /// the classic layout both the rows and the note come from the engine; otherwise they are
        /// built from MaxxCurrent, prepared and session.
        /// </summary>
        private IList<KeyValuePair<string, string>> BuildPlanItems() {
            IList<KeyValuePair<string, string>> items;
            string note;
            if (rClassic && classicEngine != null) {
                items = classicEngine.Plan();
                note = classicEngine.PlanNote();
            } else {
                List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
                MelviRo.Maxxforce.Renrimex.MaxxFileInspection inspection = MaxxCurrent;
                // With no inspection the value is null. With an inspection but no module,
                // UiText.he() is shown instead. The calibration row follows the same rule.
                rows.Add(new KeyValuePair<string, string>(Resources.UiText.hE(), inspection != null ? inspection.Module ?? Resources.UiText.he() : null));
                rows.Add(new KeyValuePair<string, string>(Resources.UiText.hF(), inspection == null ? null : inspection.Status));
                rows.Add(new KeyValuePair<string, string>(Resources.UiText.cH(), inspection != null ? inspection.Calibration ?? Resources.UiText.he() : null));
                if (prepared != null) {
                    rows.Add(new KeyValuePair<string, string>(Resources.UiText.ER(), prepared.Profile.Mode.ToString()));
                    // One row per profile range, showing the start offset and the exclusive end,
                    // both formatted with UiText.DB() and joined by UiText.hf().
                    foreach (MelviRo.Standalone.Preflight.FileRange range in prepared.Profile.Ranges) {
                        rows.Add(new KeyValuePair<string, string>(range.Name, Resources.UiText.FA() + range.Offset.ToString(Resources.UiText.DB()) + Resources.UiText.hf() + range.EndExclusive.ToString(Resources.UiText.DB())));
                    }
                }
                // The blocker is checked only when there is both an inspection and a selection.
                // The live calibration is passed only after a successful gate query, and the
                // recovery flag is true only in boot mode with the recovery box checked.
                string blocker = inspection == null || Selected == null ? null : inspection.Blocker(Selected.Module, session.Gate.QuerySucceeded ? session.LiveCalibration : null, session.BootMode && recovery.Checked);
                if (inspection != null) {
                    // Boot mode always shows UiText.hG(). Otherwise a blocker takes priority over
                    // the inspection's reason.
                    note = session.BootMode ? Resources.UiText.hG() : blocker ?? inspection.Reason;
                } else {
                    note = Resources.UiText.hg();
                }
                items = rows;
            }
            if (rPlanNote != null && rPlanNote.Text != note) {
                // A null note is shown and used as the tooltip as UiText.Empty2() instead.
                rPlanNote.Text = note ?? Resources.UiText.Empty2();
                if (toolTip != null) {
                    toolTip.SetToolTip(rPlanNote, note ?? Resources.UiText.Empty2());
                }
            }
            return items;
        }

        /// <summary>
        /// One ContextMenuStrip is created per call. Its items are built by the binder on each
        /// Opening event, and it is disposed together with rMore.
        /// </summary>
        private void BuildMoreMenu() {
            MoreMenuBuilder builder = new MoreMenuBuilder();
            builder.owner = this;
            builder.menu = new ContextMenuStrip();
            rMore.Disposed += new EventHandler(builder.DisposeMenu);
            builder.menu.Opening += new System.ComponentModel.CancelEventHandler(builder.BuildMenu);
            rMore.Click += new EventHandler(builder.ShowMoreMenu);
        }

        /// <summary>
        /// The family that all the dispatch methods below branch on. The selected profile's family
        /// wins; otherwise the family control's text is used. It is null only when both are
        /// missing.
        /// </summary>
        private string Hang {
            get {
                if (Selected != null) {
                    return Selected.Family;
                }
                if (family != null) {
                    return family.Text;
                }
                return null;
            }
        }

        /// <summary>
        /// While the list is open, the change is only recorded in rProfileCho and applied when the
        /// drop-down closes. Otherwise OnProfileChanged runs at once.
        /// </summary>
        private void OnProfileDropDown(object sender, EventArgs e) {
            if (profile.DroppedDown) {
                rProfileCho = true;
                return;
            }
            rProfileCho = false;
            OnProfileChanged(sender, e);
        }

        private void OnProfileDropDownClosed(object sender, EventArgs e) {
            if (!rProfileCho) {
                return;
            }
            // BeginInvoke posts HandleProfileClosed to the message queue, so it runs after this
            // close event has finished. The flag is not cleared here.
            BeginInvoke(new Action(HandleProfileClosed));
        }

        private bool McmPauseEligible {
            get {
                MelviRo.Standalone.ProfileChoice choice = Selected;
                // True only for a selected profile of the UiText.Bz() family that is an ACM with
                // module UiText.hH().
                return choice != null && choice.Family == Resources.UiText.Bz() && choice.IsAcm && choice.Module == Resources.UiText.hH();
            }
        }

        /// <summary>
        /// Does nothing until both session and flash exist. For the UiText.Bz() family this method
        /// only ever sets flash.Enabled to false; any re-enabling of flash happens elsewhere.
        /// </summary>
        private void UpdateButtons() {
            if (session == null || flash == null) {
                return;
            }
            string hang = Hang;
            if (hang == Resources.UiText.Bz()) {
                // Flashing is blocked while the session reports the identity as unsettled, unless
                // recovery was requested.
                if (session.DetroitIdentityUnsettled && !RecoveryRequested) {
                    flash.Enabled = false;
                }
                RefreshIdentity();
                // After RefreshIdentity, a non-null TypeBlocker for the selected ACM or non-ACM
                // type also disables flash, but only once a file is prepared.
                if (prepared != null && checkedIdentity != null && Selected != null && checkedIdentity.TypeBlocker(Selected.IsAcm) != null) {
                    flash.Enabled = false;
                }
            }
            if (hang == Resources.UiText.BY()) {
                RefreshMxFlashState();
            }
            if (hang == Resources.UiText.ba()) {
                RefreshMaxxFlashState();
            }
            if (rMcmPause != null) {
                bool pauseEnabled = McmPauseEligible && !DangBan;
                if (rMcmPause.Enabled != pauseEnabled) {
                    rMcmPause.Enabled = pauseEnabled;
                }
            }
            if (mxStopBackup != null) {
                // Stopping a backup is allowed only while work is running, the current operation
                // is UiText.hh(), and the session says it can stop.
                bool stopEnabled = working && currentUiOperation == Resources.UiText.hh() && session.CanStopBackup;
                if (mxStopBackup.Enabled != stopEnabled) {
                    mxStopBackup.Enabled = stopEnabled;
                }
            }
            if (mxBackupStart != null) {
                bool backupEnabled = !DangBan;
                // The end control copies the start control's state, and both are updated only when
                // the start control's state differs.
                if (mxBackupStart.Enabled != backupEnabled) {
                    mxBackupStart.Enabled = backupEnabled;
                    mxBackupEnd.Enabled = backupEnabled;
                }
            }
            if (rFixBtn != null) {
                bool fixEnabled = !DangBan && !hostLeaveFailed && CanCorrectSelection();
                if (rFixBtn.Enabled != fixEnabled) {
                    rFixBtn.Enabled = fixEnabled;
                }
            }
        }

        /// <summary>
        /// True only when the current family's inspection allows correction. The UiText.Bz() family
        /// also needs a prepared file and refreshes the identity first. Any family not matched
        /// returns false.
        /// </summary>
        private bool CanCorrectSelection() {
            string hang = Hang;
            if (hang == Resources.UiText.Bz()) {
                RefreshIdentity();
                return prepared != null && checkedIdentity != null && checkedIdentity.Checksum.CanCorrect;
            }
            if (hang == Resources.UiText.BY()) {
                return mxFileInspection != null && mxFileInspection.CanCorrect;
            }
            return hang == Resources.UiText.ba() && MaxxCurrent != null && MaxxCurrent.CanCorrect;
        }

        /// <summary>
        /// For the UiText.BY() and UiText.ba() families, a correction is needed when the inspection
        /// status equals UiText.Dl(). The UiText.Bz() family reads its checksum flag after
        /// RefreshIdentity.
        /// </summary>
        private bool NeedsCorrection() {
            string hang = Hang;
            if (hang == Resources.UiText.Bz()) {
                RefreshIdentity();
                return checkedIdentity != null && checkedIdentity.Checksum.NeedsCorrection;
            }
            if (hang == Resources.UiText.BY()) {
                return mxFileInspection != null && mxFileInspection.Status == Resources.UiText.Dl();
            }
            return hang == Resources.UiText.ba() && MaxxCurrent != null && MaxxCurrent.Status == Resources.UiText.Dl();
        }

        /// <summary>
        /// The primary action passes true and RunSecondaryAction passes false to the same save
        /// prompts. Nothing happens for a family not matched.
        /// </summary>
        private void RunPrimaryAction() {
            string hang = Hang;
            if (hang == Resources.UiText.Bz()) {
                ShowChecksumOfferAsync();
                return;
            }
            if (hang == Resources.UiText.BY()) {
                PromptMxCorrectedSave(true);
                return;
            }
            if (hang == Resources.UiText.ba()) {
                PromptMaxxCorrectedSave(true);
            }
        }

        private void RunSecondaryAction() {
            string hang = Hang;
            if (hang == Resources.UiText.Bz()) {
                // The UiText.Bz() secondary action does nothing until a file is prepared.
                if (prepared != null) {
                    OfferChecksumCorrection();
                }
                return;
            }
            if (hang == Resources.UiText.BY()) {
                PromptMxCorrectedSave(false);
                return;
            }
            if (hang == Resources.UiText.ba()) {
                PromptMaxxCorrectedSave(false);
            }
        }

        /// <summary>
        /// Requires prepared to be non-null, since every branch reads prepared.EngineFilePath
        /// without a check. The method returns nothing, so any rejection has to come from the
        /// called checks.
        /// </summary>
        private void VerifyFileForFlash(MelviRo.Standalone.RunSelection selection) {
            if (selection.Profile.Family == Resources.UiText.Bz()) {
                MelviRo.Standalone.Preflight.DetroitFileIdentity.Read(prepared.EngineFilePath).RequireFileType(selection.Profile.IsAcm);
            }
            if (selection.Profile.Family == Resources.UiText.BY()) {
                // The session model is passed only after a successful gate query; otherwise
                // UiText.Empty2() is passed. The selection's start and end bound the check.
                MelviRo.Standalone.MxInspection.Read(prepared.EngineFilePath).RequireForFlash(session.Gate.QuerySucceeded ? session.Model : Resources.UiText.Empty2(), selection.Profile.PaccarVariant, selection.Start, selection.End, RecoveryRequested, false);
            }
            if (selection.Profile.Family == Resources.UiText.ba()) {
                // In EDC17 recovery the whole image is verified against selection.Full, and the
                // return skips the blocked-file check below.
                if (Edc17RecoveryRequested) {
                    ImageValidator.VerifyImageFile(prepared.EngineFilePath, selection.Full);
                    return;
                }
                ImageValidator.EnsureNotBlocked(prepared.EngineFilePath, selection.Profile.Module, session.Gate.QuerySucceeded ? session.LiveCalibration : null, RecoveryRequested);
            }
        }
    }
}
