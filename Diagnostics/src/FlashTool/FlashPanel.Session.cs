using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MelviRo.Lic;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;

namespace FlashTool
{
    /// <summary>
    /// The session handlers the buttons call (FlashPanel.Build.cs, FlashPanel.Embedded.cs): backup, flash and its
    /// stop, the Detroit corrected copy, and the steps RunPreparation (the Prepare button) awaits for
    /// PACCAR and MaxxForce files. Identification is RunIdentification (the Identify button). Like
    /// those, each is async void and handles its own errors; backup and flash refuse without the licence.
    /// </summary>
    internal sealed partial class FlashPanel
    {
        /// <summary>The Backup button: behind the licence, BackUpAsync.</summary>
        private async void StartFlashAsync()
        {
            if (working || session.Gate.Busy) return;
            try { EnsureHostAllowed(); if (!MiroviaLic.DuocChay) throw new InvalidOperationException(Resources.UiText.BackupNeedsLicence()); }
            catch (Exception ex) { ShowError(Resources.UiText.hh(), ex); return; }
            await BackUpAsync();
        }

        /// <summary>Reads the ECU image into the session folder, saved under the session label.</summary>
        private async Task BackUpAsync()
        {
            try
            {
                RunSelection selection = BuildRunSelection(true, true, false);
                // hh is the operation UpdateButtons offers the Stop button for.
                working = true; currentUiOperation = Resources.UiText.hh(); progress.Value = 0; status.Text = Resources.UiText.BackupRunning(); UpdateControlStates();
                string read = await session.Backup(selection);
                string saved = Path.Combine(Path.GetDirectoryName(read), BuildSessionLabel());
                if (!File.Exists(saved)) File.Move(read, saved); else saved = read;
                lastFolder = session.Log.DirectoryPath;
                status.Text = Resources.UiText.BackupSaved(); operation.Text = Path.GetFileName(saved);
                AppendLog(Resources.UiText.hh(), saved);
            }
            catch (OperationCanceledException)
            {
                status.Text = Resources.UiText.BackupStopped(); operation.Text = Resources.UiText.BackupStopped(); AppendLog(Resources.UiText.hh(), Resources.UiText.BackupStopped());
            }
            catch (Exception ex) { if (working) ShowFailure(ex, false); else ShowError(Resources.UiText.hh(), ex); }
            finally { working = false; currentUiOperation = null; UpdateControlStates(); }
        }

        /// <summary>
        /// The Flash button and the tool card's Stop button. While a backup runs it asks the session
        /// to stop it, while a flash runs it asks (after a confirmation) to stop the flash, otherwise
        /// it writes the prepared image behind the licence (FlashPreparedAsync).
        /// </summary>
        private async void HandleStopClickAsync()
        {
            if (working && session.CanStopBackup)
            {
                if (session.RequestBackupStop()) { status.Text = Resources.UiText.BackupStopping(); AppendLog(Resources.UiText.hh(), Resources.UiText.BackupStopping()); }
                UpdateControlStates();
                return;
            }
            if (working && session.CanStopFlash)
            {
                if (MessageBox.Show(ChuHopThoai, Resources.UiText.FlashStopConfirm(), Resources.UiText.Flash(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes
                    && session.RequestFlashStop()) { status.Text = Resources.UiText.FlashStopping(); AppendLog(Resources.UiText.Flash(), Resources.UiText.FlashStopping()); }
                return;
            }
            if (working || session.Gate.Busy) return;
            try { EnsureHostAllowed(); if (!MiroviaLic.DuocChay) throw new InvalidOperationException(Resources.UiText.FlashNeedsLicence()); }
            catch (Exception ex) { ShowError(Resources.UiText.Flash(), ex); return; }
            await FlashPreparedAsync();
        }

        /// <summary>Checks the prepared image against the selection and the live ECU, then writes it.</summary>
        private async Task FlashPreparedAsync()
        {
            bool writing = false;
            try
            {
                RunSelection selection = BuildRunSelection(true);
                if (prepared == null) throw new InvalidOperationException(Resources.UiText.FlashNeedsPreparedFile());
                string blocker = PreflightBlocker(out int _) ?? PrepareRecoveryFile();
                if (blocker != null) throw new InvalidOperationException(blocker);
                prepared.ValidateSnapshot(); VerifyFileForFlash(selection);
                working = true; writing = true; currentUiOperation = Resources.UiText.Flash(); progress.Value = 0; status.Text = Resources.UiText.FlashRunning(); UpdateControlStates();
                await session.Flash(selection, prepared, confirmed.Checked);
                lastFolder = session.Log.DirectoryPath; confirmed.Checked = false;
                status.Text = Resources.UiText.FlashDone(); operation.Text = Resources.UiText.FlashDone();
                AppendLog(Resources.UiText.Flash(), Resources.UiText.FlashDone() + Resources.UiText.aL() + prepared.Sha256);
            }
            catch (OperationCanceledException)
            {
                status.Text = Resources.UiText.FlashStopped(); operation.Text = RecoveryAdvisory; AppendLog(Resources.UiText.Flash(), Resources.UiText.FlashStopped());
            }
            catch (Exception ex) { if (writing) ShowFailure(ex, true); else ShowError(Resources.UiText.Flash(), ex); }
            finally { working = false; currentUiOperation = null; UpdateControlStates(); }
        }

        /// <summary>
        /// The Detroit checksum offer (the fix button, and once per payload after preparing): on Yes
        /// a corrected copy is written beside the input and becomes the chosen file.
        /// </summary>
        private async void ShowChecksumOfferAsync()
        {
            RefreshIdentity();
            if (prepared == null || checkedIdentity == null || !checkedIdentity.Checksum.CanCorrect || DangBan || hostLeaveFailed) return;
            if (MessageBox.Show(ChuHopThoai, Resources.UiText.ChecksumOffer(), Resources.UiText.ChecksumOfferTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            string input = Path.GetFullPath(file.Text), filePassword = password.Text, image = prepared.EngineFilePath;
            string target = Path.Combine(Path.GetDirectoryName(input), Path.GetFileNameWithoutExtension(input) + Resources.UiText.IC() + Path.GetExtension(input));
            try
            {
                working = true; UpdateControlStates();
                await Task.Run(() => ImageCopier.CopyVerifiedImage(input, image, filePassword, target, ImageCopier.Sha256Hex(File.ReadAllBytes(image))));
                ResetState();
                file.Text = target;
                status.Text = Resources.UiText.Ie(); operation.Text = Resources.UiText.ChecksumCopySaved();
                AppendLog(Resources.UiText.If(), Resources.UiText.IG());
            }
            catch (Exception ex) { ShowError(Resources.UiText.Ig(), ex); }
            finally { working = false; UpdateControlStates(); }
        }

        /// <summary>The plan area's fix button: the classic program's correction, else the family's own offer.</summary>
        private void TryCorrectChecksum()
        {
            if (rClassic && classicEngine != null) { classicEngine.CorrectChecksum?.Invoke(); return; }
            RunPrimaryAction();
        }

        /// <summary>
        /// A MaxxForce file is opened and inspected before the preflight, so its module and checksum
        /// show even when the profile's plan then refuses the file.
        /// </summary>
        private async Task OpenFileAsync(string input, string filePassword)
        {
            byte[] payload = await Task.Run(() => input.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? PreflightValidator.ReadSingleZipImage(input, filePassword, PreflightValidator.DefaultMaxInputBytes).Bytes
                : MelviRo.Maxxforce.Renrimex.MaxxFileInspection.ReadRaw(input));
            maxxInspection = MelviRo.Maxxforce.Renrimex.MaxxFileInspection.Analyze(payload);
            maxxInput = Path.GetFullPath(input);
            maxxPayloadHash = MelviRo.Maxxforce.Renrimex.MaxxFileInspection.Hash(payload).ToLowerInvariant();
            maxxContainerHash = MelviRo.Maxxforce.Renrimex.MaxxFileInspection.HashFile(input);
            AppendLog(Resources.UiText.ab(), Path.GetFileName(input) + Resources.UiText.aL() + maxxInspection.Status);
            SetSideTab(1);
        }

        /// <summary>
        /// PACCAR preparation needs the address range that identification fills in. Without one the
        /// file is only inspected (shown with its status, nothing prepared) and true ends the run.
        /// </summary>
        private async Task<bool> PrepareSessionAsync()
        {
            if (ParseHexAddress(startAddr.Text) < ParseHexAddress(endAddr.Text)) return false;
            string input = file.Text, filePassword = password.Text;
            working = true; UpdateControlStates();
            byte[] payload = await Task.Run(() => input.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? PreflightValidator.ReadSingleZipImage(input, filePassword, PreflightValidator.DefaultMaxInputBytes).Bytes
                : File.ReadAllBytes(input));
            mxFileInspection = MxInspection.Analyze(payload);
            mxCheckedInput = Path.GetFullPath(input);
            using (var stream = new MemoryStream(payload, false)) mxCheckedPayloadHash = PreflightValidator.ComputeSha256Hex(stream).ToLowerInvariant();
            mxCheckedContainerHash = MxChecksumExport.Hash(File.ReadAllBytes(input));
            status.Text = Resources.UiText.PaccarInspectedOnly();
            AppendLog(Resources.UiText.ab(), Path.GetFileName(input) + Resources.UiText.aL() + mxFileInspection.Status);
            SetSideTab(1);
            return true;
        }
    }
}
