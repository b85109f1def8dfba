/*
 * Runs the flash panel's two long UI actions, preparing a selected file and identifying the
 * connected controller, and writes a checksum-corrected copy of an image file. Both panel actions
 * set the shared working flag and refresh controls through UpdateControlStates, then clear the
 * flag in finally, so controls are locked only while work is awaited. Preparation moves validation
 * onto a thread-pool task, while identification awaits session.Query, and both send exceptions to
 * ShowError from inside the async void methods. ImageCopier checks each input against an expected
 * SHA-256 before writing and rereads what it wrote before moving it into place.
 */
namespace FlashTool {
    internal sealed partial class FlashPanel : System.Windows.Forms.UserControl, MelviRo.FlashEngine.IFlashHost {
      private async void RunPreparation() {
        var request = new PreflightRequest(); request.owner = this; bool passwordPrompted = false;
        try {
          // The && chain calls PrepareSessionAsync only for the BY family; when it returns true
          // the method returns here, so finally still clears working and refreshes controls, but
          // RunSecondaryAction is skipped.
          bool handled = Selected != null && Selected.Family == Resources.UiText.BY() && await PrepareSessionAsync();
          if (handled) return;
          // ResetState runs before any new results are shown, and mxFileInspection is cleared
          // before the new selection is processed.
          mxFileInspection = null; request.selection = BuildRunSelection(false, false, false); working = true; ResetState(); UpdateControlStates();
          status.Text = Resources.UiText.BIR();
          // For the ba family the file is opened with its password on the UI thread before
          // PrepareSession starts.
          if (request.selection.Profile.Family == Resources.UiText.ba()) await OpenFileAsync(request.selection.File, request.selection.Password);
          // PrepareSession runs on a thread-pool thread so the UI stays responsive; its result is
          // kept in the prepared field that the following lines read.
          prepared = await System.Threading.Tasks.Task.Run<MelviRo.Standalone.Preflight.PreparedSession>(request.PrepareSession);
          if (request.selection.Profile.Family == Resources.UiText.BY()) { LoadPreparedMxInspection(prepared, request.selection.File); }
          else if (request.selection.Profile.Family == Resources.UiText.ba()) { LoadMaxxInspection(prepared, request.selection.File); }
          lastFolder = session.Log == null ? sessionsRoot : session.Log.DirectoryPath;
          // The summary shows only the first 24 hex characters of the hash, while the plan view
          // and the log get the full hash.
          summary.Text = System.IO.Path.GetFileName(request.selection.File) + Resources.UiText.BIr() + prepared.Length.ToString(Resources.UiText.HG()) + Resources.UiText.BIS() + prepared.Sha256.Substring(0, 24) + Resources.UiText.El();
          // Each range of the prepared profile is formatted by FormatFileRange and the results are
          // joined with the Br separator.
          planView.Text = prepared.LogSummary + Resources.UiText.BIs() + prepared.Sha256 + Resources.UiText.Fs() + System.String.Join(Resources.UiText.Br(), System.Linq.Enumerable.Select<MelviRo.Standalone.Preflight.FileRange, string>(prepared.Profile.Ranges, ProfileFilters.Instance.FormatFileRange));
          status.Text = session.Gate.QuerySucceeded ? Resources.UiText.fz() : Resources.UiText.fy();
          // Only the Bz family adds CurrentFileComparison to the log line; other families append
          // an empty string.
          AppendLog(Resources.UiText.ab(), Resources.UiText.BIT() + System.IO.Path.GetFileName(request.selection.File) + Resources.UiText.aEo() + prepared.Length.ToString() + Resources.UiText.BIt() + prepared.Sha256 + (request.selection.Profile.Family == Resources.UiText.Bz() ? Resources.UiText.aEo() + CurrentFileComparison : Resources.UiText.Empty2()));
          // A recovery advisory takes priority over the profile's flash advisory; if neither
          // applies, the operation text is left unchanged.
          if (RecoveryRequested) operation.Text = RecoveryAdvisory;
          else if (request.selection.Profile.FlashAdvisory.Length > 0) operation.Text = request.selection.Profile.FlashAdvisory;
        } catch (MelviRo.Standalone.Preflight.PreflightException ex) {
          // For a zip file, the validator's password codes send the user to the password box instead of an error
          // dialog.
          if (file.Text.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase) && (ex.Code == "PRE-ZIP-PASSWORD" || ex.Code == "PRE-ZIP-INVALID")) {
            // The focus move is deferred through passwordPrompted so that it happens after finally
            // has re-enabled the controls.
            passwordPrompted = true; status.Text = Resources.UiText.BIU(); operation.Text = ex.Code == "PRE-ZIP-PASSWORD" ? Resources.UiText.BIV() : Resources.UiText.BIu(); AppendLog(Resources.UiText.ab(), operation.Text);
          } else ShowError(Resources.UiText.BIv(), TranslatePreflightError(ex));
        } catch (System.Exception ex) {
          // After this error dialog, execution still continues to RunSecondaryAction below.
          ShowError(Resources.UiText.BIv(), ex);
        } finally {
          working = false; UpdateControlStates();
        }
        // RunSecondaryAction runs after success and after either error dialog, but not after a
        // password prompt or the early BY return.
        if (passwordPrompted) { password.Focus(); return; }
        RunSecondaryAction();
      }

      /// <summary>
      /// The identify button doubles as a stop button: a press during identification asks to
      /// confirm stopping, and a press while working or while the gate is busy does nothing.
      /// </summary>
      private async void RunIdentification() {
        if (identifying) { ConfirmStopIdentification(); return; } if (working || session.Gate.Busy) return;
        try {
          // Both the host check and the license check throw, so a refusal reaches the general
          // catch and is shown through ShowError.
          EnsureHostAllowed(); if (!MelviRo.Lic.MiroviaLic.DuocChay) throw new System.InvalidOperationException(Resources.UiText.BIW());
          // For BY with the By variant, full is unchecked before the selection is built.
          if (Selected != null && Selected.Family == Resources.UiText.BY() && Selected.PaccarVariant == Resources.UiText.By()) full.Checked = false;
          var selection = BuildRunSelection(true, false, true); working = true; identifying = true;
          currentUiOperation = Resources.UiText.BIw();
          // For BY the address fields are cleared before the query; on success
          // ApplyProfileAddresses is given the new model, and on failure the catch clears them
          // again.
          if (selection.Profile.Family == Resources.UiText.BY()) ClearAddressFields(); UpdateControlStates(); status.Text = Resources.UiText.fL(); progress.Value = 0;
          var log = await session.Query(selection); identity.Text = session.ConnectionIdentityText; lastFolder = session.Log.DirectoryPath;
          // In boot mode the log is shown and the method returns before any profile handling;
          // finally still resets working and identifying.
          if (session.BootMode) { AppendLog(Resources.UiText.Gy(), log); status.Text = Resources.UiText.BIX(); operation.Text = Resources.UiText.BIx(); return; }
          if (Selected.Family == Resources.UiText.BY()) {
            var model = session.Model; ApplyProfileAddresses(model);
            // A write profile is looked up only when the model uses the 161 write button and the
            // variant is By; it is the first entry in profiles that MatchesProfile accepts,
            // otherwise null.
            var writeProfile = MelviRo.Standalone.ProfileChoice.Uses161WriteButton(model) && Selected.PaccarVariant == Resources.UiText.By() ? System.Linq.Enumerable.FirstOrDefault<MelviRo.Standalone.ProfileChoice>(profiles, ProfileFilters.Instance.MatchesProfile) : null;
            // The profile is switched only if that entry is also in the combo box list, and the
            // switch is logged with the trimmed model.
            if (writeProfile != null && profile.Items.Contains(writeProfile)) { AppendLog(Resources.UiText.BHW(), Resources.UiText.Dc() + model.Trim() + Resources.UiText.BIY()); operation.Text = Resources.UiText.BIy(); profile.SelectedItem = writeProfile; ClearAddressFields(); }
          }
          status.Text = Resources.UiText.fM(); AppendLog(Resources.UiText.Gy(), log);
          // The advisory order is recovery first, then a non-empty flash advisory of the selected
          // profile, then the generic BIZ text.
          operation.Text = RecoveryRequested ? RecoveryAdvisory : Selected.FlashAdvisory.Length > 0 ? Selected.FlashAdvisory : Resources.UiText.BIZ();
        } catch (System.OperationCanceledException) {
          // A cancelled query clears state, identity and address fields and shows no error dialog.
          ResetState(); identity.Clear(); ClearAddressFields(); status.Text = Resources.UiText.BIz();
          operation.Text = Resources.UiText.BiA(); AppendLog(Resources.UiText.BIz(), Resources.UiText.Bia());
        } catch (System.Exception ex) {
          if (Selected != null && Selected.Family == Resources.UiText.BY()) ClearAddressFields();
          status.Text = Resources.UiText.fN();
          // When closing after identification failed, hostLeaveFailed is set and state is reset
          // before the error dialog appears.
          if (session.IdentificationCloseFailed) { hostLeaveFailed = true; ResetState(); identity.Clear(); }
          ShowError(Resources.UiText.z(), ex);
          // This overwrite comes after the dialog, so the final status reports the close failure
          // instead of fN.
          if (session.IdentificationCloseFailed) status.Text = Resources.UiText.FQ();
        } finally { working = false; identifying = false; currentUiOperation = null; UpdateControlStates(); }
      }
    }
    /// <summary>
    /// Groups the panel's control references with delegates that supply text, tones, progress,
    /// lists and flags or trigger actions; it only holds these references.
    /// </summary>
    internal sealed class FlashViewModel {
        public System.Windows.Forms.ComboBox Adapter, Protocol, EcmType;
        public System.Windows.Forms.Button Rescan, CheckAdapter, LoadFile, OpenZip, Identify, Flash;
        public System.Windows.Forms.Control File;
        public System.Windows.Forms.TextBox ZipPassword, Log;
        public System.Windows.Forms.CheckBox PaccarVariantBox, Str, CalibrationCheck, Recovery, Ready, Parse;
        public System.Windows.Forms.Label State;
        public System.Func<int> Progress, MessageTone, StatusTone;
        public System.Func<string> Message, FlashStatus, PlanNote, EcmEmpty;
        public System.Func<string> StatusText;
        public System.Func<string> FileMeta;
        public System.Func<bool> Busy, ShowRecovery, CanCorrect, CanExport;
        public System.Func<System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>>> Ecm, Plan;
        public System.Action CorrectChecksum, ExportLogs, ShowModules, ShowCodeLibrary;
    }
}
namespace FlashTool {
    internal static class ImageCopier {
      /// <summary>
      /// Hashes data with SHA-256, removes the Be() text from BitConverter's output and lowercases
      /// it, so results compare directly with expectedSha.
      /// </summary>
      internal static string Sha256Hex(byte[] data) { using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) { return System.BitConverter.ToString(sha.ComputeHash(data)).Replace(Resources.UiText.Be(), Resources.UiText.Empty2()).ToLowerInvariant(); } }
        /// <summary>
        /// Writes a corrected version of the image at imagePath to targetPath, in the same
        /// container kind as sourcePath, after the image, the source and the written result all
        /// pass hash checks.
        /// </summary>
        public static void CopyVerifiedImage(string sourcePath, string imagePath, string password, string targetPath, string expectedSha) {
            sourcePath = System.IO.Path.GetFullPath(sourcePath); imagePath = System.IO.Path.GetFullPath(imagePath); targetPath = System.IO.Path.GetFullPath(targetPath);
            // Paths are normalized with GetFullPath first so differently written forms of one path
            // compare equal; the check ignores case, and an existing target is refused.
            if (string.Equals(sourcePath, targetPath, System.StringComparison.OrdinalIgnoreCase) || string.Equals(imagePath, targetPath, System.StringComparison.OrdinalIgnoreCase) || System.IO.File.Exists(targetPath)) throw new System.InvalidOperationException(Resources.UiText.In());
            bool isZip = sourcePath.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase);
            // The target must be a zip exactly when the source is one.
            if (!isZip && targetPath.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase)) throw new System.InvalidOperationException(Resources.UiText.IO());
            if (isZip && !targetPath.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase)) throw new System.InvalidOperationException(Resources.UiText.Io());
            // The temporary file is created beside the target and named with a new GUID, so it
            // cannot collide with an earlier run.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetPath), Resources.UiText.u() + System.IO.Path.GetFileName(targetPath) + Resources.UiText.u() + System.Guid.NewGuid().ToString(Resources.UiText.Cj()) + (isZip ? Resources.UiText.Ip() : Resources.UiText.IP()));
            // The source stays open with FileShare.Read until the copy ends, so other writers are
            // kept out while it is checked.
            using (var sourceStream = new System.IO.FileStream(sourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                // The bytes that get corrected come from imagePath, and they must already match
                // expectedSha.
                byte[] image = System.IO.File.ReadAllBytes(imagePath); if (Sha256Hex(image) != expectedSha) throw new System.IO.InvalidDataException(Resources.UiText.IQ());
                string entryName = null; Ionic.Zip.EncryptionAlgorithm encryption = Ionic.Zip.EncryptionAlgorithm.None;
                if (isZip) {
                    // For a zip, the single image inside must also match expectedSha; the same
                    // 67108864-byte (64 MiB) argument is used again for the read-back.
                    var zipBin = MelviRo.Standalone.Preflight.PreflightValidator.ReadSingleZipImage(sourcePath, password, 67108864L); if (Sha256Hex(zipBin.Bytes) != expectedSha) throw new System.IO.InvalidDataException(Resources.UiText.Iq());
                    // The entry name and the encryption of the source entry are kept for the new
                    // zip; an encrypted entry with no password is refused.
                    entryName = zipBin.EntryName; if (!entryName.EndsWith(Resources.UiText.en(), System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException(Resources.UiText.IR()); using (var srcZip = Ionic.Zip.ZipFile.Read(sourcePath)) encryption = srcZip[entryName].Encryption; if (encryption != Ionic.Zip.EncryptionAlgorithm.None && System.String.IsNullOrEmpty(password)) throw new System.InvalidOperationException(Resources.UiText.Ir());
                } else {
                    // For a plain file the source stream is hashed from position 0 and must match
                    // expectedSha as well.
                    sourceStream.Position = 0; using (var sha = System.Security.Cryptography.SHA256.Create()) if (System.BitConverter.ToString(sha.ComputeHash(sourceStream)).Replace(Resources.UiText.Be(), Resources.UiText.Empty2()).ToLowerInvariant() != expectedSha) throw new System.IO.InvalidDataException(Resources.UiText.IS());
                }
                // The hash of the corrected bytes is recorded so that what is written can be
                // checked against it.
                var bin = MelviRo.Standalone.Preflight.DetroitFileIdentity.CreateCorrectedCopy(image); var hash = Sha256Hex(bin);
                // Every failure in this block leaves targetPath untouched; finally deletes the
                // temp file, which no longer exists after a successful move.
                try {
                    // The raw file uses CreateNew and Flush(true) so its bytes reach the disk
                    // before they are read back.
                    if (isZip) using (var zip = new Ionic.Zip.ZipFile()) { if (encryption != Ionic.Zip.EncryptionAlgorithm.None) { zip.Password = password; zip.Encryption = encryption; } zip.AddEntry(entryName, bin); zip.Save(tempPath); } else using (var fs = new System.IO.FileStream(tempPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { fs.Write(bin, 0, bin.Length); fs.Flush(true); }
                    // The read-back must match the corrected hash and pass Analyze's checksum
                    // check.
                    byte[] bytes = isZip ? MelviRo.Standalone.Preflight.PreflightValidator.ReadSingleZipImage(tempPath, password, 67108864L).Bytes : System.IO.File.ReadAllBytes(tempPath); if (Sha256Hex(bytes) != hash || !MelviRo.Standalone.Preflight.DetroitFileIdentity.Analyze(bytes).Checksum.Verified) throw new System.IO.InvalidDataException(Resources.UiText.Is());
                    // For a zip the entry's encryption must match the source; the move then runs
                    // for both kinds and fails if targetPath has appeared in the meantime.
                    if (isZip) using (var zip2 = Ionic.Zip.ZipFile.Read(tempPath)) if (zip2[entryName].Encryption != encryption) throw new System.IO.InvalidDataException(Resources.UiText.IT()); System.IO.File.Move(tempPath, targetPath);
                } finally { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); }
            }
        }
    }
    internal static class TextNormalizer {
        /// <summary>
        /// Applies four fixed replacements in order, two of which produce the same IV text; when
        /// disabled or given null, the input is returned unchanged.
        /// </summary>
        public static string NormalizeText(string text, bool enabled) { return enabled && text != null ? text.Replace(Resources.UiText.It(), Resources.UiText.IU()).Replace(Resources.UiText.Iu(), Resources.UiText.IV()).Replace(Resources.UiText.Iv(), Resources.UiText.IV()).Replace(Resources.UiText.IW(), Resources.UiText.Iw()) : text; }
    }
}
