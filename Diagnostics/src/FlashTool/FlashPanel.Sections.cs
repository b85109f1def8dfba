/*
 * Builds and refreshes parts of the flash panel's interface: the method selector, the report rows
 * and plan note, the status line, side and page tabs, theming, the log area and the layout
 * measurements. Most choices branch on family.Text compared with UiText values, and on flags such
 * as mxLegacy, rClassic and the legacyMode checkbox. RefreshMethodList and OnMethodSelected share
 * the rMethodSync flag so that filling the selector in code is not treated as a user choice. The
 * height and width helpers return unscaled values, and callers multiply them by the current scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FlashTool;
internal sealed partial class FlashPanel : UserControl, MelviRo.FlashEngine.IFlashHost
{
    /// <summary>
    /// Returns three labels, each set picked by family: mxLegacy decides for the BY() family, the
    /// legacy checkbox for Bz(), and rClassic for every other family.
    /// </summary>
    string[] GetSelectorItems()
    {
        string familyText = family.Text;
        // A legacyMode checkbox that has not been created counts as unchecked.
        bool legacy = legacyMode != null && legacyMode.Checked;
        if (familyText == Resources.UiText.BY())
        {
            return mxLegacy ? [Resources.UiText.gr(), Resources.UiText.gS(), Resources.UiText.gs()] : [Resources.UiText.gQ(), Resources.UiText.gq(), Resources.UiText.gR()];
        }

        if (familyText == Resources.UiText.Bz())
        {
            return legacy ? [Resources.UiText.gu(), Resources.UiText.gV(), Resources.UiText.gv()] : [Resources.UiText.gT(), Resources.UiText.gt(), Resources.UiText.gU()];
        }

        return rClassic ? [Resources.UiText.gx(), Resources.UiText.gY(), Resources.UiText.gy()] : [Resources.UiText.gW(), Resources.UiText.gw(), Resources.UiText.gX()];
    }

    /// <summary>
    /// Rebuilds rMethod's entries and selection from the current family, profile and mode flags. It
    /// does nothing until both rMethod and session exist.
    /// </summary>
    void RefreshMethodList()
    {
        if (rMethod == null || session == null) return;
        string selectedFamily = family.Text;
        MelviRo.Standalone.ProfileChoice choice = profile.SelectedItem as MelviRo.Standalone.ProfileChoice;
        bool mx = selectedFamily == Resources.UiText.BY();
        // standardRule applies only outside the BY() and ba() families, and only when a profile is
        // selected whose CanUseLegacy is true. standardRule and classicRule can never both be
        // true, because classicRule needs the ba() family.
        bool standardRule = !mx && selectedFamily != Resources.UiText.ba() && choice != null && choice.CanUseLegacy;
        bool classicRule = selectedFamily == Resources.UiText.ba() && HostClassicMaxxforce != null;
        // The list has two entries for BY(). Other families get one base entry, plus one extra
        // when either rule holds. So want (0 or 1) is 1 only when a second entry exists.
        List<string> needed = mx
            ? [Resources.UiText.gz(), Resources.UiText.HA()]
            : [selectedFamily == Resources.UiText.Bz() ? Resources.UiText.gZ() : Resources.UiText.eG()];
        if (standardRule) needed.Add(Resources.UiText.Ha());
        if (classicRule) needed.Add(Resources.UiText.HB());
        // The joined entries act as a signature stored in rMethod.Tag. The items are cleared and
        // refilled only when it changes, so an unchanged list keeps its selection and does not
        // redraw.
        string sig = string.Join(Resources.UiText.ah(), needed.ToArray());
        int want = mx
            ? (mxLegacy ? 1 : 0)
            : selectedFamily == Resources.UiText.ba()
            ? (rClassic && classicRule ? 1 : 0)
            : standardRule && legacyMode.Checked ? 1 : 0;
        // While rMethodSync is set, OnMethodSelected ignores the selection changes caused by
        // clearing items or setting SelectedIndex. The finally block resets the flag even if
        // filling the list throws.
        rMethodSync = true;
        try
        {
            if (rMethod.Tag is not string currentSignature || currentSignature != sig)
            {
                rMethod.BeginUpdate();
                rMethod.Items.Clear();
                foreach (string method in needed) rMethod.Items.Add(method);
                rMethod.EndUpdate();
                rMethod.Tag = sig;
            }
            if (rMethod.SelectedIndex != want) rMethod.SelectedIndex = want;
        }
        finally { rMethodSync = false; }
        // For BY() the enabled state follows MxMethodFree. Otherwise the selector is enabled for
        // the standard rule when the legacy checkbox is enabled. For the classic rule it is
        // enabled only with no DangBan, no connection, and no busy classic engine while rClassic
        // is on.
        bool enable = mx
            ? MxMethodFree
            : standardRule && legacyMode.Enabled || classicRule && !DangBan && !session.HasConnection && (!rClassic || classicEngine == null || !classicEngine.Busy());
        if (rMethod.Enabled != enable) rMethod.Enabled = enable;
        if (GetPrimaryChoice() != rNoteFull) LayoutMethodBar();
    }

    void OnMethodSelected(object sender, EventArgs e)
    {
        // Skips selection changes made by RefreshMethodList and events with no item selected. A
        // null SelectedItem becomes UiText.Empty2().
        if (rMethodSync || rMethod.SelectedIndex < 0) return;
        string method = rMethod.SelectedItem as string ?? Resources.UiText.Empty2();
        bool classic = method == Resources.UiText.HB();
        if (family.Text == Resources.UiText.ba())
        {
            // For ba(), picking the other entry runs HostClassicMaxxforce or
            // HostStandardMaxxforce. The handler is captured first, and a missing one is skipped
            // by ?.Invoke. The list is refreshed again afterwards so it reflects the rClassic
            // value the handler left.
            if (classic != rClassic)
            {
                System.Action action = classic ? HostClassicMaxxforce : HostStandardMaxxforce;
                RefreshMethodList();
                action?.Invoke();
                RefreshMethodList();
            }
            return;
        }
        // Outside ba(), an entry counts as legacy when it starts with UiText.Er() (ordinal
        // comparison). BY() routes this through SetLegacyMode; other families sync the checkbox,
        // only if it differs, and then refresh the list.
        bool legacy = method.StartsWith(Resources.UiText.Er(), StringComparison.Ordinal);
        if (family.Text == Resources.UiText.BY()) SetLegacyMode(legacy);
        else { if (legacyMode.Checked != legacy) legacyMode.Checked = legacy; RefreshMethodList(); }
    }

    /// <summary>
    /// Returns label/value pairs for the report, where a null value marks an unknown entry. The
    /// ba() family is handed entirely to BuildPlanItems, so rPlanNote is not touched for it here.
    /// </summary>
    IList<KeyValuePair<string, string>> BuildReportItems()
    {
        if (family.Text == Resources.UiText.ba()) return BuildPlanItems();
        List<KeyValuePair<string, string>> items = [];
        string selectedFamily = family.Text;
        items.Add(new(Resources.UiText.EO(), Selected == null ? null : profile.Text));
        items.Add(new(Resources.UiText.GI(), selectedFamily == Resources.UiText.BY() ? mxLegacy ? Resources.UiText.HA() : Resources.UiText.gz() : selectedFamily == Resources.UiText.ba() ? Resources.UiText.Hb() : legacyMode.Checked ? Resources.UiText.Ha() : Resources.UiText.eG()));
        if (selectedFamily == Resources.UiText.BY())
        {
            string start = (startAddr.Text ?? Resources.UiText.Empty2()).Trim(), end = (endAddr.Text ?? Resources.UiText.Empty2()).Trim();
            // If either the start or end text is blank, the value is UiText.Hd(). Otherwise it is
            // start + HD() + end, prefixed with Hc() when full is checked. For example, start "A",
            // end "B", full unchecked gives "A" + HD() + "B".
            items.Add(new(Resources.UiText.HC(), start.Length == 0 || end.Length == 0 ? Resources.UiText.Hd() : (full.Checked ? Resources.UiText.Hc() : Resources.UiText.Empty2()) + start + Resources.UiText.HD() + end));
        }
        else items.Add(new(Resources.UiText.gL(), full.Checked ? Resources.UiText.He() : Resources.UiText.HE()));
        string fileName = null;
        // Path.GetFileName can throw ArgumentException for a malformed path; the file name then
        // stays null.
        try { if (!string.IsNullOrEmpty(@file.Text)) fileName = Path.GetFileName(@file.Text.Trim()); } catch (ArgumentException) { }
        items.Add(new(Resources.UiText.cg(), fileName));
        // Without prepared data the value is null when no file is set, Hh() for BY() with an
        // mxFileInspection result, and HH() otherwise. With prepared data it is Hf() + byte count
        // formatted by HG() + Hg().
        items.Add(new(Resources.UiText.HF(), prepared == null ? string.IsNullOrEmpty(@file.Text) ? null : selectedFamily == Resources.UiText.BY() && mxFileInspection != null ? Resources.UiText.Hh() : Resources.UiText.HH() : Resources.UiText.Hf() + prepared.Length.ToString(Resources.UiText.HG()) + Resources.UiText.Hg()));
        // A null report from FillReport falls back to UiText.gB(). The note and its tooltip are
        // written only when the text changes.
        FillReport(items, out string report);
        string note = report ?? Resources.UiText.gB();
        if (rPlanNote != null && rPlanNote.Text != note)
        {
            rPlanNote.Text = note;
            toolTip?.SetToolTip(rPlanNote, note);
        }
        return items;
    }

    /// <summary>
    /// Picks one status message by priority, and the first true condition wins. The order is: busy
    /// work or gate, boot mode, a preflight blocker, no file, file not prepared, query not yet
    /// succeeded, and ready. Tone 2 paints the warning colour, 1 the accent, and 0 muted.
    /// </summary>
    void RefreshStatusMessage()
    {
        if (rMessage == null || session == null) return;
        string message;
        int tone;
        if (working || session.Gate.Busy)
        {
            message = Resources.UiText.HI();
            tone = 2;
        }
        else if (session.BootMode)
        {
            message = Resources.UiText.Hi();
            tone = 2;
        }
        else if (PreflightBlocker(out int blockerTone) is string blocker)
        {
            message = blocker;
            tone = blockerTone;
        }
        else if (string.IsNullOrEmpty(file.Text))
        {
            message = Resources.UiText.HJ();
            tone = 0;
        }
        else if (prepared == null)
        {
            message = Resources.UiText.Hj();
            tone = 0;
        }
        else if (!session.Gate.QuerySucceeded)
        {
            // Shows the first non-blank line of identity.Text, or HK() when there is none. It is a
            // warning only when status.Text equals fN().
            message = (identity.Text ?? Resources.UiText.Empty2()).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Resources.UiText.HK();
            tone = status.Text == Resources.UiText.fN() ? 2 : 0;
        }
        else
        {
            message = Resources.UiText.Hk();
            tone = 1;
        }
        if (rMessage.Text != message)
        {
            rMessage.Text = message;
            toolTip?.SetToolTip(rMessage, message);
        }
        MelviRo.FlashUi.Palette palette = CreatePalette();
        Color color = tone == 2 ? palette.Warning : tone == 1 ? palette.Accent : palette.Muted;
        if (rMessage.ForeColor != color) rMessage.ForeColor = color;
    }

    /// <summary>
    /// Each tab button gets its own SideTabPainter, so SelectTab and PaintTab use that button's
    /// index. Index 0 gets the Hl() name and every other index gets HL().
    /// </summary>
    Button CreateTabButton(string text, int index)
    {
        SideTabPainter painter = new SideTabPainter();
        painter.owner = this;
        painter.index = index;
        painter.tab = CreateButton(text, painter.SelectTab);
        painter.tab.Name = painter.index == 0 ? Resources.UiText.Hl() : Resources.UiText.HL();
        painter.tab.Dock = DockStyle.None;
        painter.tab.AutoSize = false;
        painter.tab.FlatAppearance.BorderSize = 0;
        painter.tab.Margin = Padding.Empty;
        painter.tab.Paint += painter.PaintTab;
        return painter.tab;
    }

    /// <summary>
    /// rSideTab is stored even before the tab buttons exist. Once they do, both buttons repaint and
    /// the plan area is laid out again.
    /// </summary>
    void SetSideTab(int tab)
    {
        rSideTab = tab;
        if (rTabEcm == null) return;
        rTabEcm.Invalidate();
        rTabPlan.Invalidate();
        LayoutPlanArea();
    }

    /// <summary>
    /// Works only on a control whose handle exists. If the native SetWindowTheme entry point or its
    /// DLL is missing, the exception is swallowed and the control keeps its current look.
    /// </summary>
    static void ApplyDarkTitleBar(Control control, bool dark)
    {
        if (!control.IsHandleCreated) return;
        try
        {
            SetWindowTheme(control.Handle, dark ? Resources.UiText.Hm() : Resources.UiText.HM(), null);
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Acts only when the view handle exists and !RSang differs from the stored rCuonToi. It then
    /// records the new value and runs AttachScrollHandlers through the attacher, starting from
    /// rWorkspace.
    /// </summary>
    void RefreshEcmView()
    {
        ScrollAttacher attacher = new ScrollAttacher();
        attacher.owner = this;
        if (rEcmView == null || rPages == null || !rEcmView.IsHandleCreated) return;
        attacher.toi = !RSang;
        if (rCuonToi == attacher.toi) return;
        rCuonToi = attacher.toi;
        attacher.AttachChild = null;
        attacher.AttachChild = attacher.AttachScrollHandlers;
        attacher.AttachChild(rWorkspace);
    }

    /// <summary>
    /// Shows the ECM table when rSideTab is 0. Otherwise it shows the plan table, the note and
    /// possibly the fix button, stacked and offset by AutoScrollPosition so they move with
    /// scrolling. A non-positive rScale is treated as 1.
    /// </summary>
    void LayoutPlanArea()
    {
        if (rEcmView == null || rEcmTable == null || rPlanTable == null) return;
        float scale = rScale > 0 ? rScale : 1;
        bool ecm = rSideTab == 0;
        if (rEcmTable.Visible != ecm) rEcmTable.Visible = ecm;
        if (rPlanTable.Visible == ecm) rPlanTable.Visible = !ecm;
        if (rPlanNote.Visible == ecm) rPlanNote.Visible = !ecm;
        MelviRo.FlashUi.FieldTable table = ecm ? rEcmTable : rPlanTable;
        int head = (int)(10 * scale), tableHeight = table.PreferredHeight, gap = (int)(8 * scale);
        int textWidth = Math.Max(40, rEcmView.Width - ReadScrollBarWidth(rEcmView));
        // Note height is the measured wrapped text plus 4, clamped between 40 and 110 (all
        // scaled). At scale 1.5, a 200 px measurement gives 206, which is clamped to 165.
        int noteHeight = ecm ? 0 : Math.Max((int)(40 * scale), Math.Min((int)(110 * scale), MelviRo.FlashUi.TextMeasure.Measure(rPlanNote.Text ?? Resources.UiText.Empty2(), rPlanNote.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + (int)(4 * scale)));
        int height = head + tableHeight + (ecm ? 0 : gap + noteHeight);
        int bodyWidth = Math.Max(1, rEcmView.Width - ReadScrollBarWidth(rEcmView)), x = rEcmView.AutoScrollPosition.X, y = rEcmView.AutoScrollPosition.Y;
        Rectangle tableBounds = new Rectangle(x, y + head, bodyWidth, tableHeight);
        if (table.Bounds != tableBounds) table.Bounds = tableBounds;
        if (!ecm)
        {
            Rectangle planNoteBounds = new Rectangle(x, y + head + tableHeight + gap, bodyWidth, noteHeight);
            if (rPlanNote.Bounds != planNoteBounds) rPlanNote.Bounds = planNoteBounds;
        }
        // On the ECM tab the fix button is hidden. On the plan tab it is placed only if already
        // visible, at least 180 scaled wide but never wider than the body.
        if (rPlanFix != null && ecm && rPlanFix.Visible)
            rPlanFix.Visible = false;
        if (rPlanFix != null && rPlanFix.Visible && !ecm)
        {
            int fixHeight = (int)(36 * scale);
            int fixWidth = Math.Min(bodyWidth, Math.Max((int)(180 * scale), MeasureButtonWidth(rPlanFix, scale)));
            rPlanFix.Font = rModern.Font(13, true, false);
            Rectangle fixBounds = new Rectangle(x, y + head + tableHeight + gap + noteHeight + gap, fixWidth, fixHeight);
            if (rPlanFix.Bounds != fixBounds) rPlanFix.Bounds = fixBounds;
            height += gap + fixHeight;
        }
        else if (rPlanNote.Width > bodyWidth)
        {
            rPlanNote.Width = bodyWidth;
            rPlanTable.Width = bodyWidth;
        }
        // Only the accumulated height sets the scroll minimum (width 0), so the view scrolls
        // vertically. A horizontal bar that still appears triggers another layout pass.
        Size minimumScroll = new Size(0, height);
        if (rEcmView.AutoScrollMinSize != minimumScroll) rEcmView.AutoScrollMinSize = minimumScroll;
        if (rEcmView.HorizontalScroll.Visible) rEcmView.PerformLayout();
    }

    /// <summary>
    /// True when the file name ends with BP() (case-insensitive) or any password text is entered.
    /// </summary>
    bool ZipSelected => file.Text.EndsWith(Resources.UiText.BP(), StringComparison.OrdinalIgnoreCase) || password.Text.Length > 0;
    /// <summary>
    /// Returns null with no file. With prepared data it returns the byte count, and for an already
    /// inspected BY() file it returns Hn(). Otherwise it returns the on-disk size in MiB (1048576 =
    /// 1024 × 1024, so 3145728 bytes gives 3.0 before formatting). A missing file or any exception
    /// gives HH().
    /// </summary>
    string GetFileSizeText()
    {
        if (string.IsNullOrEmpty(file.Text)) return null;
        if (prepared != null) return prepared.Length.ToString(Resources.UiText.HG()) + Resources.UiText.HN();
        if (family.Text == Resources.UiText.BY() && mxFileInspection != null && string.Equals(file.Text, mxCheckedInput, StringComparison.OrdinalIgnoreCase))
            return Resources.UiText.Hn();
        try
        {
            FileInfo fi = new FileInfo(file.Text);
            if (fi.Exists) return (fi.Length / 1048576.0).ToString(Resources.UiText.HO()) + Resources.UiText.Ho();
        }
        catch (Exception) { }
        return Resources.UiText.HH();
    }

    /// <summary>
    /// Recursively colours the control and all its descendants. Text boxes and combo boxes then
    /// override the card background with rInput. Paint and DrawItem handlers are added on every
    /// call, not replaced. Owner-drawn combo boxes rely on DrawComboItem to paint their items.
    /// </summary>
    void ApplyTheme(Control control)
    {
        control.BackColor = rCard; control.ForeColor = rText;
        if (control is Button b)
        {
            b.FlatStyle = FlatStyle.Flat; b.BackColor = rButton; b.FlatAppearance.BorderColor = rBorder;
            b.FlatAppearance.MouseOverBackColor = RHover; b.Cursor = Cursors.Hand;
            b.Paint += PaintFlatButton;
        }
        if (control is TextBoxBase t) { t.BackColor = rInput; t.ForeColor = rText; }
        if (control is ComboBox cb) { cb.FlatStyle = FlatStyle.Flat; cb.BackColor = rInput; cb.ForeColor = rText; cb.DrawMode = DrawMode.OwnerDrawFixed; cb.DrawItem += DrawComboItem; }
        if (control is CheckBox ck) ck.Paint += PaintCheckBox;
        foreach (Control c in control.Controls) ApplyTheme(c);
    }

    /// <summary>
    /// A path that is empty or fits within width on one line is returned unchanged. The rearranged
    /// result is not measured again.
    /// </summary>
    static string TrimPathToWidth(string path, Font font, int width)
    {
        if (string.IsNullOrEmpty(path) || MelviRo.FlashUi.TextMeasure.Measure(path, font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width <= width) return path;
        string prefix = Resources.UiText.Empty2();
        // When the path starts with HP() and Hp() is found after index 0, the first t + 2
        // characters are kept in front unchanged.
        if (path.StartsWith(Resources.UiText.HP()))
        {
            int t = path.IndexOf(Resources.UiText.Hp(), StringComparison.Ordinal);
            if (t > 0)
            {
                prefix = path.Substring(0, t + 2);
                path = path.Substring(t + 2);
            }
        }
        int split = path.IndexOf(Resources.UiText.aC(), StringComparison.Ordinal);
        // If aC() is found at index split > 0, the text after split + 3 comes first, then Ei(),
        // then the text before split. For example, with split 4 in "abcdXYZefg" the result is
        // prefix + "efg" + Ei() + "abcd".
        return split <= 0 ? prefix + path : prefix + path.Substring(split + 3) + Resources.UiText.Ei() + path.Substring(0, split);
    }

    /// <summary>
    /// Paints a header band above c.Padding.Top, then the title at c.Padding.Left and at least 8 px
    /// down, using a bold font of at least 13 px. It finishes with a border around the control and
    /// a rule just under the band. Nothing is drawn until rHeadingFont is set.
    /// </summary>
    void PaintSectionHeader(Graphics g, Control c, string text)
    {
        if (rHeadingFont == null) return;
        using (SolidBrush fill = new SolidBrush(BlendColors(rCard, rInput, 0.65)))
            g.FillRectangle(fill, 1, 1, c.Width - 2, c.Padding.Top - 3);
        TextRenderer.DrawText(g, text, GetFont(Math.Max(13, 17 * rScale), true, false), new Point(c.Padding.Left, Math.Max(8, c.Padding.Top / 3)), rText, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        using (Pen border = new Pen(BlendColors(rBorder, rMuted, 0.3)))
        {
            g.DrawRectangle(border, 0, 0, c.Width - 1, c.Height - 1);
            g.DrawLine(border, 0, c.Padding.Top - 2, c.Width - 1, c.Padding.Top - 2);
        }
    }

    /// <summary>
    /// Replaces the first TabControl in lower with a three-row card: a header grid (caption,
    /// operation, mini progress, more button), a tab strip, and a page area. First() throws if
    /// lower has no TabControl.
    /// </summary>
    void BuildLogSection()
    {
        TabControl src = lower.Controls.OfType<TabControl>().First();
        rLogCard = rModern.Card(Resources.UiText.Empty2(), Resources.UiText.Empty2());
        rLog = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty, BackColor = rCard };
        rLog.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rLog.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        rLog.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        rLog.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rLogHead = rModern.Grid(4);
        foreach (ColumnStyle c in new[] { new ColumnStyle(SizeType.Absolute, 92), new ColumnStyle(SizeType.Percent, 100), new ColumnStyle(SizeType.Absolute, 220), new ColumnStyle(SizeType.Absolute, 96) })
            rLogHead.ColumnStyles.Add(c);
        rActivityCaption = rModern.Label(Resources.UiText.HQ(), false);
        rActivityCaption.Name = Resources.UiText.Hq();
        rActivityCaption.TextAlign = ContentAlignment.MiddleLeft;
        operation.Dock = DockStyle.Fill;
        operation.AutoEllipsis = true;
        operation.TextAlign = ContentAlignment.MiddleLeft;
        // The original progress control leaves the layout. MiniProgress reads GetProgressValue
        // through the lambda each time it needs a value.
        lower.Controls.Remove(progress);
        rMini = new MelviRo.FlashUi.MiniProgress(rModern, () => GetProgressValue());
        rMore = new Button { Text = Resources.UiText.HR(), Name = Resources.UiText.Hr() };
        rLogHead.Controls.Add(rActivityCaption, 0, 0);
        rOpHolder = new Panel { Name = Resources.UiText.HS(), Dock = DockStyle.Fill, Margin = Padding.Empty };
        rOpHolder.Controls.Add(operation);
        rLogHead.Controls.Add(rOpHolder, 1, 0);
        rLogHead.Controls.Add(rMini, 2, 0);
        rLogHead.Controls.Add(rMore, 3, 0);
        rTabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = rCard };
        toggleLog = CreateButton(Resources.UiText.Hs(), RequestLayout);
        toggleLog.Visible = false;
        rPages = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = rInput };
        string[] fallback = [Resources.UiText.HT(), Resources.UiText.Ht(), Resources.UiText.HU()];
        // Each page's first control is moved into rPages, hidden, and indexed in rPageList; the
        // log control is wrapped in a LogTable first. The tab button shows the fallback label for
        // the first three pages and page.Text after that. Each page must contain at least one
        // control.
        foreach (TabPage page in src.TabPages)
        {
            PageTabPainter painter = new PageTabPainter();
            painter.owner = this;
            Control control = page.Controls[0];
            page.Controls.Remove(control);
            if (control == log)
            {
                rLogTable = new MelviRo.FlashUi.LogTable(log, rModern, true) { EmptyText = Resources.UiText.Hu() };
                control = rLogTable;
            }
            rPages.Controls.Add(control);
            control.Dock = DockStyle.Fill;
            control.Visible = false;
            rPageList.Add(control);
            painter.index = rPageList.Count - 1;
            painter.tab = CreateButton(painter.index < fallback.Length ? fallback[painter.index] : page.Text, painter.SelectPage);
            painter.tab.Dock = DockStyle.None;
            painter.tab.AutoSize = false;
            painter.tab.FlatAppearance.BorderSize = 0;
            painter.tab.Paint += painter.PaintPageTab;
            rTabButtons.Add(painter.tab);
            rTabs.Controls.Add(painter.tab);
        }
        // The TabControl is disposed only after its page controls have been moved out, so they are
        // not disposed with it.
        lower.Controls.Remove(src);
        src.Dispose();
        rLog.Controls.Add(rLogHead, 0, 0);
        rLog.Controls.Add(rTabs, 0, 1);
        rLog.Controls.Add(rPages, 0, 2);
        rLogCard.Controls.Add(rLog);
        rPage.Controls.Add(rLogCard, 0, 2);
        rModern.Button(rMore, false);
        BuildMoreMenu();
        SelectPage(0);
    }

    /// <summary>
    /// Highlights the tab at index. A page is visible only when rClassic is off, so in classic mode
    /// every page is hidden while the tab still shows as selected. An out-of-range index hides all
    /// pages and mutes all tabs.
    /// </summary>
    void SelectPage(int index)
    {
        rTrang = index;
        for (int i = 0; i < rPageList.Count; i++)
        {
            bool show = !rClassic && i == index;
            rPageList[i].Visible = show;
            rTabButtons[i].ForeColor = i == index ? rAccent : rMuted;
            rTabButtons[i].BackColor = i == index ? RSelected : rCard;
        }
    }

    /// <summary>
    /// Returns a cached pixel-unit font when MatchesFont accepts one for the size, bold and mono
    /// values set on the matcher. Otherwise it creates one, adds it to rFonts and returns it, so
    /// later calls share the same instance.
    /// </summary>
    Font GetFont(float size, bool bold, bool mono)
    {
        FontMatcher matcher = new FontMatcher();
        matcher.size = size;
        matcher.bold = bold;
        matcher.mono = mono;
        Font existing = rFonts.FirstOrDefault(matcher.MatchesFont);
        if (existing != null) return existing;
        Font result = new Font(mono ? Resources.UiText.at() : Resources.UiText.aT(), size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        rFonts.Add(result);
        return result;
    }

    /// <summary>
    /// Skipped while the panel is empty or minimized. Without a handle BeginInvoke cannot be used,
    /// so layout runs at once. With a handle, PendingLayout lets only one queued ClearPendingLayout
    /// exist, and calls made before it runs are dropped.
    /// </summary>
    void QueueLayoutUpdate()
    {
        if (IsLayoutSuspended()) return;
        if (!IsHandleCreated)
        {
            ApplyLayout();
            return;
        }
        if (PendingLayout) return;
        PendingLayout = true;
        BeginInvoke((Action)ClearPendingLayout);
    }

    /// <summary>
    /// With no parent form, only the client size decides.
    /// </summary>
    bool IsLayoutSuspended()
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return true;
        Form f = FindForm();
        return f != null && f.WindowState == FormWindowState.Minimized;
    }

    /// <summary>
    /// Unscaled row heights in a fixed row order, 14 entries; a 0 collapses that row. Compact mode
    /// uses a chip of 34 instead of 42. A narrow layout doubles the fifth row, and the eighth row
    /// exists only for the BY() family.
    /// </summary>
    float[] GetRowHeights()
    {
        bool mx = family.Text == Resources.UiText.BY();
        bool service = session != null && (session.BootMode || RecoverySupported), compact = rCompact;
        float chip = compact ? 34f : 42f;
        return [compact ? 30 : 36, compact ? 0 : 24, chip, chip, IsNarrowLayout(rScale > 0 ? rScale : 1) ? chip * 2 : chip, GetFileTileHeight(), chip, mx ? chip : 0, chip, McmPauseEligible ? (compact ? 28f : 34f) : 0f, rFixShown ? (compact ? 32f : 38f) : compact ? 24f : 26f, service ? (compact ? 54f : 64f) : compact ? 28f : 34f, compact ? 44f : 52f, 0];
    }

    /// <summary>
    /// Compares width in unscaled units against 760; 1400 px at scale 2 gives 700, which is narrow.
    /// The 0.1 floor avoids dividing by zero.
    /// </summary>
    bool IsNarrowLayout(float scale) => ClientSize.Width / Math.Max(.1f, scale) < 760;

    /// <summary>
    /// Converts the tile's preferred pixel height back to unscaled units, rounds up, and adds 6,
    /// never going below the default. For example, 90 px at scale 1.5 gives 60 + 6 = 66.
    /// </summary>
    float GetFileTileHeight()
    {
        float defaultHeight = rCompact ? 44 : 52;
        return rFileTile == null || rModern == null ? defaultHeight : Math.Max(defaultHeight, (float)Math.Ceiling((double)(rFileTile.GetPreferredSize(Size.Empty).Height / Math.Max(.1f, rModern.Scale))) + 6);
    }

    /// <summary>
    /// Delegates to ComputeRowHeight with the current compact flag.
    /// </summary>
    int GetSectionHeight(float scale) => ComputeRowHeight(scale, rCompact);

    /// <summary>
    /// Starts from a base of 28 (compact) or 30, adds every height from GetActiveRowHeights, then
    /// scales and truncates to int.
    /// </summary>
    int GetContentHeight(float scale)
    {
        float top = rCompact ? 28f : 30f;
        foreach (float value in GetActiveRowHeights()) top += value;
        return (int)(top * scale);
    }

    /// <summary>
    /// Returns the family text for BY() always, and for Bz() only when HostPermanentReset is set;
    /// every other case returns null.
    /// </summary>
    string GetActiveModeName()
    {
        string family = this.family.Text;
        if (family == Resources.UiText.Bz()) return HostPermanentReset == null ? null : family;
        if (family == Resources.UiText.BY())
            return family;
        return null;
    }

    /// <summary>
    /// Five unscaled sizes that GetTotalHeight adds together. The third is 0 unless the active mode
    /// is BY().
    /// </summary>
    float[] GetColumnWidths()
    {
        bool mx = GetActiveModeName() == Resources.UiText.BY();
        return rCompact ? [26, 38, mx ? 36f : 0, 34, 38] : [30, 42, mx ? 40f : 0, 36, 42];
    }

    /// <summary>
    /// Returns 0 with no active mode, otherwise 26 plus the five sizes, scaled and rounded up.
    /// Non-compact BY() gives 26 + 30 + 42 + 40 + 36 + 42 = 216, which at scale 1.25 is 270.
    /// </summary>
    int GetTotalHeight(float scale)
    {
        if (GetActiveModeName() == null) return 0;
        float height = 26;
        foreach (float value in GetColumnWidths()) height += value;
        return (int)Math.Ceiling(height * scale);
    }
}
