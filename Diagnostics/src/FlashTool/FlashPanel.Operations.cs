/*
 * Drives the flash panel's operations: it turns the panel's controls into a RunSelection for the
 * engine session, keeps every button's enabled and visible state in line with the session gate,
 * and handles recovery, disconnect and permanent-reset actions. UpdateControlStates is the hub,
 * and most handlers change state and then call it. The shared fields are session, working,
 * hostLeaveFailed, prepared and the cached recovery validation. Calls from the engine side arrive
 * through the IFlashHost methods at the end, which marshal onto the UI thread before touching
 * controls. The file also removes old session folders, but only ones that pass strict checks.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using MelviRo.FlashEngine;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;
using MelviRo.Lic;
using MelviRo.FlashUi;

namespace FlashTool
{
internal sealed partial class FlashPanel : UserControl, IFlashHost
{
    /// <summary>
    /// Deletes a session folder only when every check passes; any failed check returns quietly, and
    /// I/O or access errors are swallowed, so the folder stays.
    /// </summary>
    private static void TryDeleteSessionFolder(string folder, string root)
    {
        try
        {
            // The folder's direct parent must be the sessions root, compared case-insensitively,
            // so nested or outside paths are never touched.
            if (!string.Equals(Path.GetDirectoryName(folder), root, StringComparison.OrdinalIgnoreCase))
                return;
            string name = Path.GetFileName(folder);
            Guid id;
            // The name must be 48 characters: 8 digits, a dash, 6 digits, a dash, then 32
            // characters that parse as a Guid in the resource format. The folder must also not be
            // a reparse point and must have no subfolders.
            if (name.Length != 48 || name[8] != '-' || name[15] != '-' || name.Take(8).Any(ProfileFilters.NotDigitFilter ?? (ProfileFilters.NotDigitFilter = new Func<char, bool>(ProfileFilters.Instance.IsNotDigit))) || name.Skip(9).Take(6).Any(ProfileFilters.NotDigitFilterAlt ?? (ProfileFilters.NotDigitFilterAlt = new Func<char, bool>(ProfileFilters.Instance.IsNotDigitAlt))) || !Guid.TryParseExact(name.Substring(16), Resources.UiText.Cj(), out id) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || Directory.GetDirectories(folder).Length != 0)
                return;
            string marker = Path.Combine(folder, Resources.UiText.eh());
            if (!File.Exists(marker))
                return;
            // Keeps the folder if any file in it satisfies the cached IsAllowedFileName filter.
            if (Directory.GetFiles(folder).Any(ProfileFilters.FileNameFilter ?? (ProfileFilters.FileNameFilter = new Func<string, bool>(ProfileFilters.Instance.IsAllowedFileName))))
                return;
            // Opening the marker with FileShare.None throws IOException if another process holds
            // it, which aborts the deletion through the catch below.
            using (new FileStream(marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            File.Delete(marker);
            string extra = Path.Combine(folder, Resources.UiText.eI());
            if (File.Exists(extra))
                File.Delete(extra);
            // A non-recursive delete throws if any other file remains. That is caught, so the
            // folder is left in place, minus its marker.
            Directory.Delete(folder, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Normalises a progress message for display. Null becomes a resource default before trimming.
    /// A text with the resource prefix, or one containing any character the NonAscii filter flags,
    /// is replaced by a fixed label, and an empty result gets its own fixed label.
    /// </summary>
    private static string ToDisplayLabel(string text) { string label = (text ?? Resources.UiText.Empty2()).Trim(); if (label.StartsWith(Resources.UiText.ei(), StringComparison.OrdinalIgnoreCase)) return Resources.UiText.eJ(); if (label.Any(ProfileFilters.NonAsciiFilter ?? (ProfileFilters.NonAsciiFilter = new Func<char, bool>(ProfileFilters.Instance.IsNonAscii)))) return Resources.UiText.ej(); return label.Length == 0 ? Resources.UiText.eK() : label; }
    /// <summary>
    /// Progress is ignored once an identification stop has been requested, and the bar value is
    /// clamped to its range. The log key uses percent / 10, so 42% and 47% of the same label log
    /// once, and 50% logs again.
    /// </summary>
    private void UpdateProgress(int percent, string message) { if (identifying && session.IdentificationStopRequested) return; progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, percent)); string label = ToDisplayLabel(message); string display = string.IsNullOrEmpty(currentUiOperation) ? label : currentUiOperation + Resources.UiText.aL() + percent + Resources.UiText.ek() + label; operation.Text = display; string key = currentUiOperation + Resources.UiText.ah() + label + Resources.UiText.ah() + (percent / 10); if (key != lastLoggedProgress) { AppendLog(string.IsNullOrEmpty(currentUiOperation) ? Resources.UiText.eL() : currentUiOperation, display); lastLoggedProgress = key; } }
    /// <summary>
    /// Keeps only ASCII letters, digits, '_' and '-' after trimming whitespace and leading '\x01'
    /// characters. For example, "AB 12/x" becomes "AB12x", and a result with nothing left falls
    /// back to a resource token.
    /// </summary>
    private static string ToSafeFileToken(string value) { var builder = new System.Text.StringBuilder(); string trimmed = (value ?? Resources.UiText.Empty2()).Trim().TrimStart('\x01'); for (int i = 0; i < trimmed.Length; i++) { char c = trimmed[i]; if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') builder.Append(c); } return builder.Length == 0 ? Resources.UiText.el() : builder.ToString(); }
    /// <summary>
    /// Uses the serial when it is not blank, otherwise the VIN. Both parts are sanitised so the
    /// label is usable as a file name, and the timestamp is local time in a resource format.
    /// </summary>
    private string BuildSessionLabel() { string serial = session.Serial; string vin = session.Vin; string id = string.IsNullOrWhiteSpace(serial) ? vin : serial; return Resources.UiText.eM() + ToSafeFileToken(session.Model) + Resources.UiText.em() + ToSafeFileToken(id) + Resources.UiText.em() + DateTime.Now.ToString(Resources.UiText.eN()) + Resources.UiText.en(); }
    private bool RecoverySupported { get { return Selected != null; } }
    private bool RecoveryRequested { get { return RecoverySupported && recovery != null && recovery.Checked; } }
    /// <summary>
    /// Returns the validation error for the prepared file in recovery mode, or null when there is
    /// no problem or recovery is off. The result is cached under a key of path, hash, profile, full
    /// flag and address texts, so the repeated calls from UpdateControlStates revalidate only when
    /// one of these changes.
    /// </summary>
    private string PrepareRecoveryFile()
    {
        if (!RecoveryRequested || prepared == null) return null;
        string key = prepared.EngineFilePath + Resources.UiText.ah() + prepared.Sha256 + Resources.UiText.ah() + Selected.Id + Resources.UiText.ah() + full.Checked + Resources.UiText.ah() + startAddr.Text + Resources.UiText.ah() + endAddr.Text;
        if (key != recoveryFileKey)
        {
            recoveryFileKey = key;
            recoveryFileProblem = null;
            // Validation uses a selection built without a driver, and the caught exception message
            // becomes the problem shown to the user.
            try { FlashSession.ValidateCalibrationFile(BuildRunSelection(false, false, false), prepared.EngineFilePath); }
            catch (Exception ex) { recoveryFileProblem = ex.Message; }
        }
        return recoveryFileProblem;
    }
    private string RecoveryAdvisory { get { return Edc17RecoverySupported ? Resources.UiText.eo() : Resources.UiText.eO(); } }
    private bool Edc17RecoverySupported { get { return Selected != null && Selected.Family == Resources.UiText.ba() && Selected.Module == Resources.UiText.bB(); } }
    private bool Edc17RecoveryRequested { get { return Edc17RecoverySupported && recovery != null && recovery.Checked; } }
    /// <summary>
    /// Turning recovery on forces a full flash and clears prepared state. The advisory text is set
    /// after ResetState so the reset does not overwrite it.
    /// </summary>
    private void OnRecoveryCheckedChanged(object sender, EventArgs e) { if (RecoverySupported) { if (recovery.Checked && !full.Checked) full.Checked = true; ResetState(); if (recovery.Checked) operation.Text = RecoveryAdvisory; } UpdateControlStates(); }
    /// <summary>
    /// AutoCheck is off, so a click never toggles the box directly. The Click handler is attached
    /// once, guarded by the flag, because this method runs on every UpdateControlStates.
    /// </summary>
    private void ConfigureRecoveryCheckBox() { if (recovery == null) return; recovery.Appearance = Appearance.Button; recovery.AutoCheck = false; recovery.Text = recovery.Checked ? Resources.UiText.ep() : Resources.UiText.eP(); recovery.AccessibleName = Resources.UiText.eQ(); recovery.AccessibleDescription = Resources.UiText.eq(); if (!recoveryAdvancedWired) { recoveryAdvancedWired = true; recovery.Click += OnLegacyToggled; } }
    /// <summary>
    /// Shows a modal options dialog. Its checkbox starts from recovery.Checked and is copied back
    /// only on OK.
    /// </summary>
    private void ShowRecoveryOptionsDialog()
    {
        if (recovery == null || !recovery.Enabled || working || session.Gate.Busy) return;
        using (Form dialog = new Form())
        {
            dialog.Text = Resources.UiText.eQ(); dialog.Name = Resources.UiText.eR(); dialog.StartPosition = FormStartPosition.CenterParent; dialog.ShowInTaskbar = false; dialog.MinimizeBox = dialog.MaximizeBox = false; dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.AutoScaleMode = AutoScaleMode.None; dialog.Font = recovery.Font; dialog.BackColor = full.BackColor; dialog.ForeColor = full.ForeColor;
            // Scale grows with font height over 16 and is never below 1. With a font height of 20,
            // scale is 1.25 and the width is 700, capped at the screen working width minus 24.
            float scale = Math.Max(1f, recovery.Font.Height / 16f); Rectangle area = Screen.FromControl(this).WorkingArea; int width = Math.Min(area.Width - 24, (int)(560 * scale));
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding((int)(16 * scale)), AutoScroll = true };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            string text = Resources.UiText.er();
            int textWidth = Math.Max(100, width - table.Padding.Horizontal - 24);
            Label label = new Label { Name = Resources.UiText.eS(), Text = text, Font = dialog.Font, AutoSize = false, Width = textWidth }; Size measured = TextMeasure.Measure(text, label.Font, new Size(textWidth, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix); label.Height = measured.Height + (int)(12f * scale);
            // The measuring width subtracts the font height plus 12 to leave room for the check
            // glyph, so wrapped option text is not clipped.
            CheckBox option = new CheckBox { Name = Resources.UiText.es(), Text = Resources.UiText.eT(), Font = dialog.Font, Checked = recovery.Checked, AutoSize = false, Width = textWidth, Margin = new Padding(3, (int)(12 * scale), 3, (int)(12 * scale)) }; measured = TextMeasure.Measure(option.Text, option.Font, new Size(Math.Max(1, textWidth - option.Font.Height - 12), 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix); option.Height = measured.Height + (int)(12 * scale);
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            Button ok = new Button { Name = Resources.UiText.et(), Text = Resources.UiText.eU(), DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(12, 6, 12, 6) }, cancel = new Button { Name = Resources.UiText.eu(), Text = Resources.UiText.BA(), DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(12, 6, 12, 6) }; ok.BackColor = cancel.BackColor = SystemColors.Control; ok.ForeColor = cancel.ForeColor = SystemColors.ControlText; buttons.Controls.Add(ok); buttons.Controls.Add(cancel); table.Controls.Add(label, 0, 0); table.Controls.Add(option, 0, 1); table.Controls.Add(buttons, 0, 2); dialog.Controls.Add(table); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            // Height is the sum of the measured rows, margins, padding and buttons, capped at the
            // working area height minus 64.
            dialog.ClientSize = new Size(width, Math.Min(area.Height - 64, label.Height + option.Height + option.Margin.Vertical + table.Padding.Vertical + buttons.PreferredSize.Height + 24));
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) recovery.Checked = option.Checked;
        }
        // Runs whether or not the dialog was accepted, so the button caption and dependent
        // controls always reflect the current state.
        ConfigureRecoveryCheckBox(); UpdateControlStates();
    }
    /// <summary>
    /// Drops the prepared file and clears confirmation before unchecking recovery, so flashing
    /// cannot remain enabled with stale preparation.
    /// </summary>
    private void ResetRecoveryOptions() { DisposePrepared(); confirmed.Checked = false; recovery.Checked = false; ConfigureRecoveryCheckBox(); }
    /// <summary>
    /// Recomputes every control's enabled, visible and text state from the session gate, the
    /// selected profile, the prepared file and the license. Callers invoke it after any state
    /// change.
    /// </summary>
    private void UpdateControlStates()
    {
        // Skipped until both the session and the flash button exist.
        if (session == null || flash == null) return;
        if (HostBusyChanged != null) HostBusyChanged(DangBan);
        // idle is false while working, while the gate is busy, or permanently after a failed
        // session teardown, which leaves most controls disabled.
        bool connected = session.HasConnection; bool idle = !working && !session.Gate.Busy && !hostLeaveFailed;
        // rate is assigned twice here, and the later assignment takes effect, also requiring a
        // selected profile whose family is not the ba resource value. The address fields are
        // enabled only for the BY family.
        adapter.Enabled = rate.Enabled = idle && !connected; family.Enabled = profile.Enabled = idle && !connected; rate.Enabled = idle && !connected && Selected != null && Selected.Family != Resources.UiText.ba(); browse.Enabled = password.Enabled = idle; prepare.Enabled = idle && !string.IsNullOrEmpty(file.Text); full.Enabled = idle && Selected != null && !Selected.ForceFull && !RecoveryRequested && (Selected.Family != Resources.UiText.BY() || Selected.PaccarVariant == Resources.UiText.By()); startAddr.Enabled = idle && Selected != null && Selected.Family == Resources.UiText.BY(); endAddr.Enabled = idle && Selected != null && Selected.Family == Resources.UiText.BY(); legacyMode.Enabled = idle && Selected != null && Selected.CanUseLegacy && !RecoveryRequested && !session.Gate.RecoveryRequired && !session.BootMode && !hostLeaveFailed;
        bool licensed = MiroviaLic.DuocChay; query.Text = identifying ? session.IdentificationStopRequested ? Resources.UiText.ev() : Resources.UiText.eV() : Resources.UiText.z(); query.AccessibleName = query.Text; query.AccessibleDescription = identifying ? Resources.UiText.ew() : Resources.UiText.eW(); query.Enabled = identifying ? !session.IdentificationStopRequested : idle && licensed && !connected && adapter.SelectedItem != null; disconnect.Enabled = idle && connected; backup.Enabled = idle && licensed && session.CanBackup && adapter.SelectedItem is DriverChoice && !((DriverChoice)adapter.SelectedItem).IsSimulation; library.Enabled = capture.Enabled = idle && !connected;
        bool bootMode = session.BootMode, recoveryShown = bootMode || RecoverySupported; recovery.Visible = recoveryShown; recovery.Enabled = idle && !session.Gate.RecoveryRequired; ConfigureRecoveryCheckBox();
        // When recovery is hidden, its row collapses to zero height and the confirm row takes all
        // of the space.
        if (confirmRow != null && confirmRow.RowStyles.Count == 2) { confirmRow.RowStyles[0] = new RowStyle(SizeType.Percent, recoveryShown ? 50 : 100); confirmRow.RowStyles[1] = recoveryShown ? new RowStyle(SizeType.Percent, 50) : new RowStyle(SizeType.Absolute, 0); }
        if (!recoveryShown && recovery.Checked) recovery.Checked = false;
        // Confirmation is allowed only after a successful query, in boot mode, or when recovery is
        // requested, and only with a prepared file for a flash-enabled profile.
        bool queryDone = session.Gate.QuerySucceeded | bootMode || RecoveryRequested; confirmed.Enabled = idle && Selected != null && Selected.FlashEnabled && prepared != null && queryDone;
        bool resetAvailable = HostPermanentReset != null && Selected != null && Selected.Family == Resources.UiText.Bz(), showReset = embeddedCompact ? resetAvailable : HostPermanentReset != null, showBackup = embeddedCompact ? (Selected == null || Selected.Family == Resources.UiText.BY()) : !resetAvailable;
        permanentReset.Visible = showReset; backup.Visible = showBackup; if (rCoBackup != showBackup || rCoReset != showReset) { rCoBackup = showBackup; rCoReset = showReset; if (embeddedCompact && rScale > 0f) ApplyToolbarLayout(rScale); }
        // Reset needs a real, non-simulation adapter, a Bz-family profile outside the two excluded
        // modules, a license, and no pending recovery or boot mode.
        bool realAdapter = adapter.SelectedItem is DriverChoice && !((DriverChoice)adapter.SelectedItem).IsSimulation; permanentReset.Enabled = resetAvailable && Selected.Module != Resources.UiText.bC() && Selected.Module != Resources.UiText.bA() && idle && licensed && realAdapter && !hostLeaveFailed && !session.Gate.RecoveryRequired && !session.BootMode && !RecoveryRequested;
        bool flashReady = session.Gate.QuerySucceeded || bootMode && recovery.Checked || RecoveryRequested; flash.Enabled = idle && licensed && Selected != null && Selected.FlashEnabled && prepared != null && flashReady && confirmed.Checked && !session.Gate.RecoveryRequired && realAdapter;
        // Recovery or boot-mode flashing gets different wording and a distinct colour; a disabled
        // button uses a pale fill.
        bool recoveryFlash = bootMode || RecoveryRequested; flash.Text = embeddedCompact && Hang == Resources.UiText.ba() ? (recoveryFlash ? Resources.UiText.eY() : Resources.UiText.ex()) : (recoveryFlash ? Resources.UiText.eX() : Resources.UiText.Ez()); flash.BackColor = flash.Enabled ? (recoveryFlash ? Color.FromArgb(165, 69, 19) : blue) : Color.FromArgb(218, 228, 241); flash.ForeColor = flash.Enabled ? Color.White : ink; if (embeddedCompact) UpdateFlashButton(recoveryFlash);
        openFolder.Enabled = !string.IsNullOrEmpty(lastFolder);
        UpdateButtons();
        // Runs last so that a recovery file problem overrides any enable computed above and clears
        // a prior confirmation.
        string problem = PrepareRecoveryFile(); if (problem != null) { flash.Enabled = false; confirmed.Enabled = false; confirmed.Checked = false; operation.Text = problem; }
        // Compact layout is rebuilt only when the combination of family, recovery visibility,
        // pause eligibility and query text changes.
        string layoutKey = family.Text + Resources.UiText.ah() + recoveryShown + Resources.UiText.ah() + McmPauseEligible + Resources.UiText.ah() + query.Text; if (embeddedCompact && rModern != null && rStateLayout != layoutKey) { rStateLayout = layoutKey; needsRelayout = true; ApplyLayout(); }
    }
    /// <summary>
    /// Builds the engine's run description from the controls and throws InvalidOperationException
    /// with a user message when no profile is chosen, a driver is required but missing, or rate
    /// index 2 is picked outside the ba family.
    /// </summary>
    private RunSelection BuildRunSelection(bool requireDriver, bool backupRange = false, bool noRange = false)
    {
        if (Selected == null) throw new InvalidOperationException(Resources.UiText.ey());
        DriverChoice driver = adapter.SelectedItem as DriverChoice; if (requireDriver && driver == null) throw new InvalidOperationException(Resources.UiText.eZ()); if (Selected.Family != Resources.UiText.ba() && rate.SelectedIndex == 2) throw new InvalidOperationException(Resources.UiText.ez());
        // For the BY family, addresses parse as hex after two resource substrings are removed, and
        // end must exceed start: "10000" and "FFFFF" give 0x10000 and 0xFFFFF. A backup range
        // reads the separate backup fields when they exist; noRange skips parsing and leaves both
        // at 0.
        uint start = 0u, end = 0u; if (Selected.Family == Resources.UiText.BY() && !noRange) { if (!uint.TryParse((backupRange && mxBackupStart != null ? mxBackupStart.Text : startAddr.Text).Trim().Replace(Resources.UiText.FA(), Resources.UiText.Empty2()).Replace(Resources.UiText.Fa(), Resources.UiText.Empty2()), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out start) || !uint.TryParse((backupRange && mxBackupEnd != null ? mxBackupEnd.Text : endAddr.Text).Trim().Replace(Resources.UiText.FA(), Resources.UiText.Empty2()).Replace(Resources.UiText.Fa(), Resources.UiText.Empty2()), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out end) || end <= start) throw new InvalidOperationException(Resources.UiText.FB()); }
        // Rate index 1 means Can500. Backup and no-range selections carry the resource default
        // instead of the file and password.
        return new RunSelection { PauseMcmDuringAcm = rMcmPause != null && McmPauseEligible && rMcmPause.Checked, Profile = Selected, Driver = driver, Full = full.Checked, Can500 = rate.SelectedIndex == 1, Start = start, End = end, File = backupRange | noRange ? Resources.UiText.Empty2() : file.Text, Password = backupRange | noRange ? Resources.UiText.Empty2() : password.Text, SessionRoot = sessionsRoot };
    }
    private void BrowseForEngineFile() { using (OpenFileDialog dialog = new OpenFileDialog { Title = Resources.UiText.Fb(), Filter = Resources.UiText.FC(), CheckFileExists = true }) { if (dialog.ShowDialog(ChuHopThoai) == DialogResult.OK) { file.Text = dialog.FileName; ResetState(); } } }
    /// <summary>
    /// Maps six known preflight codes to user-facing messages, keeping the code and wrapping the
    /// original as the inner exception; any other code is returned unchanged.
    /// </summary>
    private static Exception TranslatePreflightError(PreflightException error) { string message = error.Code == Resources.UiText.Fc() ? Resources.UiText.Ff() : error.Code == Resources.UiText.FD() ? Resources.UiText.FG() : error.Code == Resources.UiText.Fd() ? Resources.UiText.Fg() : error.Code == Resources.UiText.FE() ? Resources.UiText.FH() : error.Code == Resources.UiText.Fe() ? Resources.UiText.Fh() : error.Code == Resources.UiText.FF() ? Resources.UiText.FI() : null; return message == null ? error : new PreflightException(error.Code, message, error); }
    private void ConfirmStopIdentification()
    {
        if (!identifying || !session.CanStopIdentification) return;
        // No is the default button, so an accidental Enter does not stop identification.
        if (MessageBox.Show(ChuHopThoai, Resources.UiText.Fi(), Resources.UiText.eV(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The status changes only if the session accepts the stop request.
        if (session.RequestIdentificationStop()) { status.Text = Resources.UiText.FJ(); operation.Text = Resources.UiText.Fj(); UpdateControlStates(); }
    }
    private void RunPermanentReset()
    {
        // Repeats the enable conditions of the reset button, since the method can be reached when
        // the button state is stale.
        if (HostPermanentReset == null || Selected == null || Selected.Family != Resources.UiText.Bz() || Selected.Module == Resources.UiText.bC() || Selected.Module == Resources.UiText.bA() || DangBan || hostLeaveFailed || session.Gate.RecoveryRequired || session.BootMode) return;
        try
        {
            EnsureHostAllowed();
            if (!MiroviaLic.DuocChay) throw new InvalidOperationException(Resources.UiText.FK());
            DriverChoice driver = adapter.SelectedItem as DriverChoice;
            if (driver == null || driver.IsSimulation) throw new InvalidOperationException(Resources.UiText.Fk());
            // The target passed to the host is 61 for ACM profiles and 1 otherwise.
            byte target = Selected.IsAcm ? (byte)61 : (byte)1;
            working = true; UpdateControlStates();
            try
            {
                session.Disconnect();
                session.Dispose();
                // The session is released and replaced before the host reset runs. If teardown
                // fails, hostLeaveFailed is set, which keeps the panel from going idle again, and
                // the error is rethrown to the outer catch.
                session = CreateSession();
            }
            catch
            {
                hostLeaveFailed = true;
                throw;
            }
            ResetState();
            identity.Clear(); ClearAddressFields();
            status.Text = Resources.UiText.Ev();
            HostPermanentReset(driver.Api, (int)driver.Device.DeviceId, target);
            operation.Text = Resources.UiText.FL();
            AppendLog(Resources.UiText.Fl(), Resources.UiText.FM());
        }
        catch (Exception ex) { ShowError(Resources.UiText.Fm(), ex); }
        finally { working = false; UpdateControlStates(); }
    }
    private void DisconnectSession()
    {
        // When the gate says recovery is required, the user must confirm leaving; the message
        // varies for the BY family.
        if (session.Gate.RecoveryRequired && MessageBox.Show(ChuHopThoai, Selected != null && Selected.Family == Resources.UiText.BY() ? Resources.UiText.Fn() : Resources.UiText.FN(), Resources.UiText.FO(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            // A fresh session replaces the disposed one, so later calls always have a non-null
            // session.
            session.Disconnect();
            session.Dispose();
            session = CreateSession();
            ResetState();
            status.Text = Resources.UiText.Fo(); operation.Text = Resources.UiText.FP(); identity.Clear(); ClearAddressFields();
            AppendLog(Resources.UiText.Fl(), Resources.UiText.Fp());
        }
        catch (Exception ex)
        {
            // A failed teardown blocks further work through hostLeaveFailed instead of leaving a
            // half-closed session usable.
            hostLeaveFailed = true;
            ClearAddressFields();
            ResetState();
            status.Text = Resources.UiText.FQ();
            ShowError(Resources.UiText.Ex(), ex);
        }
        UpdateControlStates();
    }
    private void OpenSessionHistory()
    {
        // Viewing history is only allowed while idle and disconnected, so it cannot compete with a
        // live session.
        if (working || session.HasConnection) return;
        using (global::Diagnostics.ResearchForm form = new global::Diagnostics.ResearchForm(sessionsRoot))
        form.ShowDialog(ChuHopThoai);
    }
    private void OpenSessionArchive()
    {
        // Same guard as history: not while working or connected.
        if (working || session.HasConnection) return;
        using (global::Diagnostics.RecorderForm form = new global::Diagnostics.RecorderForm(sessionsRoot))
        form.ShowDialog(ChuHopThoai);
    }
    public void Notify(string message) { InvokeOnUiThread(() => operation.Text = message); }
    /// <summary>
    /// Invoke is synchronous, so answer is set before it is returned. If the panel is disposed, the
    /// action never runs and the result is false.
    /// </summary>
    public bool ConfirmCycleKey(string message) { bool answer = false; InvokeOnUiThread(() => answer = MessageBox.Show(this, message + Environment.NewLine + Environment.NewLine + Resources.UiText.Ga(), Resources.UiText.Gb() + Resources.UiText.FS() + family.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes); return answer; }
    public void SetRecoveryMode(bool enabled) { InvokeOnUiThread(() => { recovery.Checked = enabled; UpdateControlStates(); }); }
    /// <summary>
    /// Returns null when the user cancels or the panel is disposed. The dialog is shown without an
    /// explicit owner.
    /// </summary>
    public string ChooseSaveFile(string filter) { string path = null; InvokeOnUiThread(() => { using (SaveFileDialog dialog = new SaveFileDialog { Filter = filter }) path = dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null; }); return path; }
    /// <summary>
    /// Invoke blocks the calling thread until the UI thread finishes the action; on the UI thread
    /// the action runs directly.
    /// </summary>
    private void InvokeOnUiThread(Action action) { if (base.IsDisposed) return; if (base.InvokeRequired) base.Invoke(action); else action(); }
}
}
