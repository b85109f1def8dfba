/*
 * Sizes, styles and arranges the panel's controls for a UI scale factor. ApplyLayout is the entry
 * point: it clamps the scale, decides compact mode, and returns early when size, scale and
 * background are unchanged. When only the size changed it reruns ApplyScaledLayout and
 * ApplyToolbarLayout; otherwise it restyles fonts, colors, margins and table rows and columns
 * first. ApplyScaledLayout decides whether the side panel stacks under the main content and
 * whether the workspace scrolls, and ApplyToolbarLayout sizes toolbar columns from measured text.
 * The flags rLayoutBusy and needsRelayout are shared state, and callers such as RequestRelayout
 * and RefreshModeVisibility set needsRelayout before calling ApplyLayout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Rendering;
using MelviRo.FlashUi;
namespace FlashTool {
    internal sealed partial class FlashPanel : UserControl, global::MelviRo.FlashEngine.IFlashHost {
        /// <summary>
        /// Size-dependent pass. It adds up the height the page needs and compares it with the
        /// client height to decide on scrolling. The side panel moves under the main content when
        /// the width in unscaled units is below 1060. For example, at scale 1.5 and width 1500,
        /// 1500 / 1.5 = 1000, so the layout stacks.
        /// </summary>
        void ApplyScaledLayout(float scale) {
            int gap = (int)(12 * scale), pad = (int)(8 * scale), bth = GetSectionHeight(scale), banh = GetContentHeight(scale);
            int actions = (int)((rCompact ? 124 : 150) * scale), c = ClientSize.Width, h = ClientSize.Height;
            // Math.Max(0.1f, scale) keeps a zero scale from dividing by zero.
            bool stacked = c / Math.Max(0.1f, scale) < 1060;
            // When stacked, the side panel needs 260 scaled units plus the tool area height, and
            // that height is added below the banner. Total is the section header, the content
            // below it, the action row and the gaps, each separated by padding.
            int sideH = stacked ? (int)(260 * scale) + GetTotalHeight(scale) : 0, below = banh + (stacked ? pad + sideH : 0), total = bth + pad + below + pad + actions + gap;
            bool scroll = total > h;
            rMain.RowCount = 2;
            // Makes sure two row styles exist before the indexed writes below, since RowCount
            // alone does not create them.
            if (rMain.RowStyles.Count < 2) { rMain.RowStyles.Clear(); rMain.RowStyles.Add(new RowStyle(SizeType.Absolute, banh)); rMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); }
            rMain.RowStyles[0].Height = banh;
            rMain.RowStyles[1].Height = stacked ? pad + sideH : 0;
            // Stacked puts rSide in column 0 of row 1; otherwise it sits beside the content in
            // column 1 of row 0.
            rMain.SetCellPosition(rSide, new TableLayoutPanelCellPosition(stacked ? 0 : 1, stacked ? 1 : 0));
            rWorkspace.AutoScrollMinSize = new Size(0, scroll ? total : 0);
            rWorkspace.AutoScroll = scroll;
            // Resets the scroll offset when scrolling is turned off, so the page is not left
            // shifted.
            if (!scroll) rWorkspace.AutoScrollPosition = Point.Empty;
            rPage.RowStyles[0].Height = bth; rPage.RowStyles[1].Height = pad + below;
            // Page width is at least 600 and leaves room for the vertical scrollbar when
            // scrolling. Its height is never less than the client height, so the page fills the
            // view.
            rPage.SetBounds(0, 0, Math.Max(600, c - (scroll ? GetScrollBarWidth() : 0)), Math.Max(h, total));
            // Once the scrollbar shows, the workspace client area can be narrower than estimated,
            // so the page is clamped to it (still at least 600).
            if (scroll && rWorkspace.ClientSize.Width > 0 && rPage.Width > rWorkspace.ClientSize.Width) rPage.Width = Math.Max(600, rWorkspace.ClientSize.Width);
            HideHorizontalScrollBar();
            UpdateColumnWidths(scale);
        }
        /// <summary>
        /// The side column collapses to zero under the same 1060-unit test as ApplyScaledLayout.
        /// Otherwise it takes 34% or 38% of the page's inner width, but never less than 340 scaled
        /// units. Example at scale 1 with page width 1300: inner 1276, and 1300 ≥ 1200 picks 0.38,
        /// giving about 485.
        /// </summary>
        void UpdateColumnWidths(float scale) {
            int pageInner = Math.Max(1, rPage.Width - 2 * (int)(12 * scale));
            float sh = rPage.Width / Math.Max(0.1f, scale);
            rMain.ColumnStyles[1].Width = ClientSize.Width / Math.Max(0.1f, scale) < 1060 ? 0 : Math.Max(340 * scale, pageInner * (sh < 1200 ? 0.34f : 0.38f));
            LayoutMethodBar();
        }
        int GetScrollBarWidth() { return ReadScrollBarWidth(rWorkspace); }
        /// <summary>
        /// Prefers the per-DPI vertical scrollbar width for the window's own DPI.
        /// EntryPointNotFoundException covers a Windows that lacks GetDpiForWindow or
        /// GetSystemMetricsForDpi.
        /// </summary>
        static int ReadScrollBarWidth(Control control) {
            // 2 = SM_CXVSCROLL
            try { if (control.IsHandleCreated) { int dpi = GetDpiForWindow(control.Handle); if (dpi > 0) { int width = GetSystemMetricsForDpi(2, dpi); if (width > 0) return width; } } } catch (EntryPointNotFoundException) { }
            // Also reached when the handle does not exist yet or either call returns zero.
            return SystemInformation.VerticalScrollBarWidth;
        }
        // -16 = GWL_STYLE, 0x100000 = WS_HSCROLL, 0 = SB_HORZ
        void HideHorizontalScrollBar() { if (!rWorkspace.IsHandleCreated || rWorkspace.HorizontalScroll.Visible) return; if ((GetWindowLong(rWorkspace.Handle, -16) & 0x100000) != 0) ShowScrollBar(rWorkspace.Handle, 0, false); }
        /// <summary>
        /// Single-line text width without prefix or padding, plus 26 scaled units for the button
        /// frame. Null text is measured as Resources.UiText.Empty2().
        /// </summary>
        static int MeasureButtonWidth(Button button, float scale) { return TextMeasure.Measure(button.Text ?? Resources.UiText.Empty2(), button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + (int)(26 * scale); }
        /// <summary>
        /// Sizes the connection, mode, file and tool-button rows from measured text. It does
        /// nothing until all the rows it checks exist.
        /// </summary>
        void ApplyToolbarLayout(float scale) {
            if (rConn == null || rModeRow == null || rToolBtns == null || rFileRow == null || rTabEcm == null) return;
            int gap = (int)(10 * scale);
            // In classic mode the identify button belongs to classicEngine rather than query.
            Button identify = rClassic && classicEngine != null ? classicEngine.Identify : query;
            // Column 2 is sized to the wider of the identify button's text and this text, so
            // either one fits.
            int include = TextMeasure.Measure(Resources.UiText.eV(), identify.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + (int)(26 * scale);
            bool narrow = IsNarrowLayout(scale);
            // A narrow layout doubles row 4's height to hold the second connection row.
            rForm.RowStyles[4].Height = (rCompact ? 34 : 42) * scale * (narrow ? 2 : 1);
            rConn.SuspendLayout();
            try {
                // In the narrow case, row 1 exists before query is placed there. RowCount is set
                // again afterwards for both cases.
                if (narrow) rConn.RowCount = 2;
                rConn.SetColumnSpan(query, 1);
                // Narrow layouts move query under the other controls (row 1, spanning 4 columns).
                // Otherwise it sits in column 2 of row 0.
                rConn.SetCellPosition(query, new TableLayoutPanelCellPosition(narrow ? 0 : 2, narrow ? 1 : 0));
                rConn.SetColumnSpan(query, narrow ? 4 : 1);
                rConn.RowCount = narrow ? 2 : 1;
                // Row styles are rebuilt as one 100% row or two 50% rows to match RowCount.
                rConn.RowStyles.Clear(); rConn.RowStyles.Add(new RowStyle(SizeType.Percent, narrow ? 50 : 100));
                if (narrow) rConn.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                // Column 2 collapses to zero when narrow because query has moved to row 1.
                rConn.ColumnStyles[0].Width = 180 * scale; rConn.ColumnStyles[1].Width = MeasureButtonWidth(disconnect, scale) + gap; rConn.ColumnStyles[2].Width = narrow ? 0 : Math.Max(132 * scale, Math.Max(MeasureButtonWidth(identify, scale), include) + gap);
            } finally { rConn.ResumeLayout(true); }
            rModeRow.ColumnStyles[1].Width = Math.Max(116 * scale, MeasureButtonWidth(prepare, scale) + gap);
            // The plan button and its column are hidden when family's text equals
            // Resources.UiText.ba().
            bool pro = ((Control)family).Text == Resources.UiText.ba();
            if (rPlanBtn.Visible == pro) rPlanBtn.Visible = !pro;
            rModeRow.ColumnStyles[2].Width = pro ? 0 : MeasureButtonWidth(rPlanBtn, scale) + gap;
            int pathWidth = 0;
            // Takes the widest of the three path label texts in browse's font, so any of them fits
            // column 1.
            foreach (string pathLabel in new[] { Resources.UiText.GQ(), Resources.UiText.HV(), Resources.UiText.Hv() }) pathWidth = Math.Max(pathWidth, TextMeasure.Measure(pathLabel, browse.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);
            rFileRow.ColumnStyles[1].Width = Math.Max(112 * scale, pathWidth + (int)(26 * scale) + gap);
            // Five percentage weights choose which tool buttons show for the active mode. For
            // example, the BY() mode shows the first two at 58/42, and an unmatched mode leaves
            // all five at zero.
            string tool = GetActiveModeName(); float[] weights = tool == Resources.UiText.BY() ? new float[] { 58, 42, 0, 0, 0 } : tool == Resources.UiText.Bz() ? new float[] { 0, 0, 100, 0, 0 } : tool == Resources.UiText.ba() ? new float[] { 0, 0, 0, 50, 50 } : new float[5];
            if (mxStopBackup.Visible != (tool == Resources.UiText.BY())) mxStopBackup.Visible = tool == Resources.UiText.BY();
            // Zero weights become zero-width absolute columns, so those buttons are collapsed
            // rather than shared out.
            for (int i = 0; i < 5; i++) rToolBtns.ColumnStyles[i] = weights[i] > 0 ? new ColumnStyle(SizeType.Percent, weights[i]) : new ColumnStyle(SizeType.Absolute, 0);
            bool mcm = tool == Resources.UiText.ba(); if (library.Visible != mcm) library.Visible = mcm; if (capture.Visible != mcm) capture.Visible = mcm;
            foreach (Button button in new[] { rTabEcm, rTabPlan }) button.Size = new Size(MeasureButtonWidth(button, scale) + (int)(18 * scale), (int)(38 * scale));
            // Tab buttons are at least 118 scaled units wide and grow with their text.
            foreach (Button button in rTabButtons) button.Size = new Size(Math.Max((int)(118 * scale), MeasureButtonWidth(button, scale) + (int)(12 * scale)), (int)((rCompact ? 27 : 32) * scale));
        }

        /// <summary>
        /// Full layout pass. It returns without work while the panel is not embeddedCompact, is
        /// already laying out, lacks its key containers, or has layout suspended.
        /// </summary>
        void ApplyLayout() {
            if (!embeddedCompact || rLayoutBusy || rLog == null || rModern == null || rPage == null || rForm == null || IsLayoutSuspended()) return;
            // With a drop-down open, relayout is deferred: rChoXepSauDanhSach and needsRelayout
            // are set and nothing moves.
            if (AnyDropDownOpen()) { rChoXepSauDanhSach = true; needsRelayout = true; return; }
            // Guards against reentry from resize events raised during this pass; the outer finally
            // clears it.
            rLayoutBusy = true;
            bool redrawSuspended = false;
            try {
                // A provided scale is clamped to 0.85–3. Without one, scale comes from width /
                // 1440, clamped to 1–2; for example, width 2160 gives 1.5.
                float scale = scaleProvider != null ? Math.Max(0.85f, Math.Min(3f, scaleProvider())) : Math.Max(1f, Math.Min(2f, ClientSize.Width / 1440f));
                // Compact mode applies below 700 unscaled units of height. For example, height
                // 1000 at scale 1.5 gives about 667, so it is compact. A change of mode forces a
                // full restyle.
                bool compact = ClientSize.Height > 0 && ClientSize.Height / scale < 700;
                if (compact != rCompact) { rCompact = compact; needsRelayout = true; }
                bool sameLook = rLastScale == scale && rLastColor == rBackground && !needsRelayout;
                // Nothing changed at all, so there is nothing to do.
                if (rLastSize == ClientSize && sameLook) return;
                rLastSize = ClientSize;
                // Redraw is suspended only for a created, visible page. The outer finally turns it
                // back on, including on the early return below.
                if (rPage.IsHandleCreated && rPage.Visible) { ControlRedraw.SuspendRedraw(rPage); redrawSuspended = true; }
                // Same scale, color and mode with only a new size: only the size-dependent parts
                // are recomputed.
                if (sameLook) { ApplyScaledLayout(scale); ApplyToolbarLayout(scale); LayoutPlanArea(); return; }
                needsRelayout = false;
                rLastScale = scale;
                rLastColor = rBackground;
                rScale = scale;
                rModern.Scale = scale;
                rModern.TextScale = 1f;
                Palette palette = CreatePalette();
                rBodyFont = rModern.Font(14f, false, false);
                rSmallFont = rModern.Font(12f, false, false);
                rMonoFont = rModern.Font(12f, false, true);
                // Layout of the page's controls is batched; the inner finally resumes exactly the
                // controls returned here.
                List<Control> suspended = LayoutBatch.Suspend(rPage);
                try {
                    Font = rBodyFont;
                    rModern.Update();
                    // Runs after the fonts are set, so heights that depend on fonts use the new
                    // ones.
                    ApplyScaledLayout(scale);
                    int gap = (int)(12 * scale), pad = (int)(8 * scale), half = (int)(4 * scale);
                    rPage.Padding = Padding.Empty;
                    rTop.Margin = Padding.Empty;
                    rMain.Margin = new Padding(gap, pad, gap, 0);
                    rLogCard.Margin = new Padding(gap, pad, gap, gap);
                    BackColor = rWorkspace.BackColor = rPage.BackColor = palette.Background;
                    rTop.BackColor = RBand;
                    rMain.BackColor = rSide.BackColor = palette.Background;
                    foreach (Label caption in new[] { rMethodCaption, rMethodNote }) { caption.BackColor = RBand; caption.ForeColor = palette.Muted; }
                    rMethodCaption.Font = rMethodNote.Font = rModern.Font(12.5f, false, false);
                    rFormCard.Padding = new Padding((int)(16 * scale), (int)((rCompact ? 10 : 12) * scale), (int)(16 * scale), (int)(14 * scale));
                    float[] rows = GetRowHeights();
                    // The last row takes the remaining space as 100%; every other row gets a fixed
                    // height scaled from GetRowHeights.
                    for (int i = 0; i < rows.Length; i++) rForm.RowStyles[i] = i == rows.Length - 1 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, rows[i] * scale);
                    int captionWidth = 0;
                    // Captions from index 2 on set the width of the caption column; the first two
                    // are left out.
                    for (int i = 2; i < rFormCaps.Length; i++) captionWidth = Math.Max(captionWidth, TextMeasure.Measure(rFormCaps[i].Text, rFormCaps[i].Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);
                    rForm.ColumnStyles[0].Width = Math.Max(132 * scale, captionWidth + 12 * scale);
                    rWriteCell.ColumnStyles[0].Width = TextMeasure.Measure(rFromLabel.Text, rFromLabel.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 12 * scale;
                    rWriteCell.ColumnStyles[2].Width = TextMeasure.Measure(rToLabel.Text, rToLabel.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 20 * scale;
                    // A row height of zero hides that row's controls: row 9 the rMcm controls, and
                    // row 7 the write caption and cell.
                    bool mcmRow = rows[9] > 0;
                    if (rMcmCap.Visible != mcmRow) rMcmCap.Visible = mcmRow;
                    if (rMcmPause.Visible != mcmRow) rMcmPause.Visible = mcmRow;
                    bool writeRow = rows[7] > 0;
                    if (rFormCaps[7].Visible != writeRow) rFormCaps[7].Visible = writeRow;
                    if (rWriteCell.Visible != writeRow) rWriteCell.Visible = writeRow;
                    rSub.Visible = rows[1] > 0;
                    rTitle.Font = ScaledFont(rCompact ? 16 : 18);
                    rTitle.ForeColor = palette.Text;
                    rTitle.BackColor = palette.Card;
                    foreach (Control frame in new Control[] { rProfileFrame, rAdapterFrame, rZipFrame, rRateFrame, rStartFrame, rEndFrame }) frame.Margin = new Padding(0, half, 0, half);
                    rFileTile.Margin = new Padding(0, (int)(3 * scale), 0, (int)(3 * scale));
                    browse.Margin = new Padding((int)(8 * scale), (int)(8 * scale), 0, (int)(8 * scale));
                    disconnect.Margin = new Padding((int)(10 * scale), half, 0, half);
                    query.Margin = new Padding((int)(8 * scale), half, 0, half);
                    rProtocolCaption.Font = rModern.Font(12f, false, false);
                    rProtocolCaption.ForeColor = palette.Muted;
                    rProtocolCaption.Margin = new Padding((int)(8 * scale), 0, 0, 0);
                    prepare.Margin = rPlanBtn.Margin = new Padding((int)(8 * scale), half, 0, half);
                    rFromLabel.ForeColor = rToLabel.ForeColor = palette.Muted;
                    rAct.ColumnStyles[0].Width = 240 * scale;
                    flash.Margin = new Padding(0, (int)(5 * scale), 0, (int)(5 * scale));
                    foreach (Control option in new Control[] { full, confirmed, recovery, summary, identity, rMcmPause }) { option.Font = rModern.Font(13f, false, false); option.ForeColor = palette.Text; option.BackColor = palette.Card; }
                    full.Font = rModern.Font(13f, true, false);
                    recovery.ForeColor = palette.Warning;
                    flash.Font = rModern.Font(15f, true, false);
                    confirmRow.BackColor = palette.Card;
                    status.Font = rModern.Font(13f, true, false);
                    status.ForeColor = palette.Text;
                    status.BackColor = palette.Card;
                    status.Margin = new Padding((int)(16 * scale), 0, 0, 0);
                    rMessage.Font = rModern.Font(13f, false, false);
                    rMessage.BackColor = palette.Card;
                    rMsgRow.BackColor = palette.Card;
                    if (rFixBtn.Visible != rFixShown) rFixBtn.Visible = rFixShown;
                    rFixBtn.Font = rModern.Font(13f, true, false);
                    rFixBtn.Margin = new Padding((int)(8 * scale), (int)(2 * scale), 0, (int)(2 * scale));
                    // Column 1 collapses to zero whenever the fix button is hidden.
                    rMsgRow.ColumnStyles[1].Width = rFixShown ? MeasureButtonWidth(rFixBtn, scale) + (int)(16 * scale) : 0;
                    ApplyScale(scale, palette);
                    int toolHeight = GetTotalHeight(scale);
                    rSide.Margin = new Padding(pad, 0, 0, 0);
                    rSide.RowStyles[1].Height = toolHeight;
                    // A tool area height of zero hides the tool card and removes the gap under the
                    // ECM card.
                    rToolCard.Visible = toolHeight > 0;
                    rEcmCard.Margin = new Padding(0, 0, 0, toolHeight > 0 ? pad : 0);
                    rEcmCard.Padding = new Padding((int)(12 * scale), (int)(4 * scale), (int)(12 * scale), (int)(12 * scale));
                    rSideBox.RowStyles[0].Height = 40 * scale;
                    rSideHead.BackColor = rEcmView.BackColor = palette.Card;
                    foreach (Button tab in new[] { rTabEcm, rTabPlan }) { tab.Font = rModern.Font(13f, true, false); tab.Margin = new Padding(0, 0, (int)(6 * scale), 0); }
                    rPlanNote.Font = rModern.Font(12f, false, false);
                    rPlanNote.ForeColor = palette.Muted;
                    rFixBtn.Font = rModern.Font(13f, true, false);
                    rToolCard.Padding = new Padding((int)(14 * scale), (int)(10 * scale), (int)(14 * scale), (int)(12 * scale));
                    float[] toolRows = GetColumnWidths();
                    // Each value from GetColumnWidths, times scale, becomes the height of the
                    // rTool row with the same index.
                    for (int i = 0; i < toolRows.Length; i++) rTool.RowStyles[i].Height = toolRows[i] * scale;
                    rToolHead.Font = ScaledFont(rCompact ? 15 : 16);
                    rToolHead.ForeColor = palette.Text;
                    rToolHead.BackColor = palette.Card;
                    rToolNote.Font = rToolWarn.Font = rModern.Font(12f, false, false);
                    rToolNote.ForeColor = palette.Muted;
                    rToolWarn.ForeColor = palette.Warning;
                    backup.Margin = permanentReset.Margin = new Padding(0, (int)(3 * scale), 0, (int)(3 * scale));
                    mxStopBackup.Margin = new Padding((int)(8 * scale), (int)(3 * scale), 0, (int)(3 * scale));
                    // The backup range controls show only in the BY() mode, matching mxStopBackup
                    // in ApplyToolbarLayout.
                    bool backupMode = GetActiveModeName() == Resources.UiText.BY();
                    if (rBackupRange.Visible != backupMode) rBackupRange.Visible = backupMode;
                    rBkFrom.ForeColor = rBkTo.ForeColor = palette.Muted;
                    rBackupRange.ColumnStyles[0].Width = TextMeasure.Measure(rBkFrom.Text, rBkFrom.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 12 * scale;
                    rBackupRange.ColumnStyles[2].Width = TextMeasure.Measure(rBkTo.Text, rBkTo.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 20 * scale;
                    rBkStartFrame.Margin = rBkEndFrame.Margin = new Padding(0, half, 0, half);
                    library.Margin = new Padding(0, (int)(3 * scale), (int)(4 * scale), (int)(3 * scale));
                    capture.Margin = new Padding((int)(4 * scale), (int)(3 * scale), 0, (int)(3 * scale));
                    rLogCard.Padding = new Padding((int)(14 * scale), (int)(4 * scale), (int)(14 * scale), (int)(10 * scale));
                    rLog.RowStyles[0].Height = (rCompact ? 30 : 38) * scale;
                    rLog.RowStyles[1].Height = (rCompact ? 30 : 36) * scale;
                    rLogHead.ColumnStyles[0].Width = 92 * scale;
                    rLogHead.ColumnStyles[2].Width = 220 * scale;
                    rLogHead.ColumnStyles[3].Width = 96 * scale;
                    rActivityCaption.Font = rModern.Font(12f, true, false);
                    rActivityCaption.ForeColor = palette.Muted;
                    operation.Font = rModern.Font(13f, false, false);
                    operation.ForeColor = palette.Text;
                    operation.BackColor = palette.Card;
                    rMini.Margin = new Padding((int)(12 * scale), 0, (int)(12 * scale), 0);
                    rMore.Margin = new Padding((int)(8 * scale), (int)(3 * scale), 0, (int)(3 * scale));
                    foreach (Button tab in rTabButtons) { tab.Font = rSmallFont; tab.Margin = new Padding(0, (int)(2 * scale), (int)(6 * scale), 0); }
                    rLog.BackColor = rTabs.BackColor = rLogHead.BackColor = rOpHolder.BackColor = palette.Card;
                    rPages.BackColor = palette.Input;
                    foreach (Control page in rPageList) {
                        page.BackColor = palette.Input;
                        page.ForeColor = palette.Text;
                        // The log and planView pages get the monospaced font; other pages get the
                        // body font. Matching is by reference.
                        page.Font = (object)page == (object)log || (object)page == (object)planView ? rMonoFont : rBodyFont;
                    }
                    // Runs after all fonts above are assigned, because it measures button text in
                    // each button's current font.
                    ApplyToolbarLayout(scale);
                    rLogTable.Apply();
                    rFileTile.PerformLayout();
                    rFileTile.Invalidate();
                    rMini.Invalidate();
                    segments.Invalidate();
                    rEcmTable.Invalidate();
                    rPlanTable.Invalidate();
                    rSideHead.Invalidate();
                } finally { LayoutBatch.Resume(suspended); }
                // Runs after the batch is resumed, so these layouts see the final sizes.
                LayoutPlanArea();
                LayoutMethodBar();
            } finally {
                if (redrawSuspended) ControlRedraw.SetRedraw(rPage, true);
                rLayoutBusy = false;
            }
        }

        void RequestLayout() { RequestRelayout(false); }

        /// <summary>
        /// Setting needsRelayout makes ApplyLayout skip its unchanged-size shortcut and redo the
        /// full restyle.
        /// </summary>
        void RequestRelayout(bool force) {
            if (!embeddedCompact || rLog == null) return;
            needsRelayout = true; ApplyLayout();
        }

        public void ConfigureAutoScale() {
            // Scaling is by DPI against a 96-DPI design baseline.
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi; }
        /// <summary>
        /// If the session is still busy, a log entry is recorded (errors ignored) and the session
        /// is not disposed. prepared is disposed unless DangBan is set, progress only when
        /// embeddedCompact, and then every font in rFonts.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (session != null && session.Gate.Busy) { try { if (session.Log != null) session.Log.Record(Resources.UiText.HW(), new LogValue<string>(Resources.UiText.Hw())); } catch { } }
                if (refresh != null) refresh.Dispose();
                if (prepared != null && !DangBan) DisposePrepared();
                if (session != null && !session.Gate.Busy) session.Dispose();
                if (embeddedCompact && progress != null) progress.Dispose();
                foreach (Font font in rFonts) font.Dispose();
            }
            base.Dispose(disposing);
        }
        public bool CheDoClassic { get { return rClassic; } }
        /// <summary>
        /// Only the first call stores the view model and builds the classic layout; later calls
        /// keep that engine and just switch the mode on.
        /// </summary>
        public void SetClassicMode(FlashViewModel viewModel) { if (!embeddedCompact || viewModel == null) return; if (classicEngine == null) { classicEngine = viewModel; BuildClassicLayout(); } rClassic = true; RefreshModeVisibility(); }
        public void DisableClassicMode() { if (!rClassic) return; rClassic = false; RefreshModeVisibility(); }
        /// <summary>
        /// Asks the host through HostStandardMaxxforce to leave classic mode. It returns true only
        /// if rClassic is false afterwards.
        /// </summary>
        bool TryLeaveClassicMode() {
            if (!rClassic) return true;
            if (HostStandardMaxxforce != null) HostStandardMaxxforce();
            return !rClassic;
        }
        /// <summary>
        /// Classic mode hides the standard form, all but the first log tab, and the operation view,
        /// and shows the classic counterparts. Outside classic mode only the page at rTrang is
        /// visible. The method ends with a forced layout and the TrangThaiDoi callback.
        /// </summary>
        void RefreshModeVisibility() {
            ((Control)rForm).Visible = !rClassic;
            if (rFormCl != null) ((Control)rFormCl).Visible = rClassic;
            if (rClLogTable != null) ((Control)rClLogTable).Visible = rClassic;
            for (int i = 0; i < rPageList.Count; i++) rPageList[i].Visible = !rClassic && i == rTrang;
            foreach (Button tabButton in rTabButtons) tabButton.Visible = !rClassic || tabButton == rTabButtons[0];
            operation.Visible = !rClassic;
            if (classicEngine != null) classicEngine.State.Visible = rClassic;
            SetSideTab(1);
            RefreshMethodList();
            needsRelayout = true; ApplyLayout();
            if (TrangThaiDoi != null) TrangThaiDoi();
        }
    }
}
