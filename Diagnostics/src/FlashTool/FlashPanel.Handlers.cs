/*
 * Runs the flash panel's preflight checks for three file families, picking a branch by comparing
 * Hang with the three resource strings also held in SegFamily. Each family keeps its own cached
 * inspection tied to the recorded input path, and some also keep hashes of the prepared payload
 * and container. These caches are ignored or dropped once file.Text no longer names that input.
 * PreflightBlocker, FillReport and the Refresh...FlashState methods read the same caches to
 * produce a blocking message, a details list with a status line, or to disable the flash and
 * confirmed controls. The Prompt...CorrectedSave methods re-read the input, require its hash to
 * match the one captured at inspection, and export a corrected copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using MelviRo.FlashEngine;
using MelviRo.Lic;
using MelviRo.Standalone;
namespace FlashTool
{
    internal sealed partial class FlashPanel : UserControl, IFlashHost
    {
        /// <summary>
        /// Holds the same three resource strings that PreflightBlocker and FillReport compare Hang
        /// against to choose a family branch.
        /// </summary>
        private static readonly string[] SegFamily = new string[] { Resources.UiText.Bz(), Resources.UiText.BY(), Resources.UiText.ba() };

        /// <summary>
        /// Flushes the session log so its error fields are current before they are read; Error
        /// takes priority over MetadataError for operation.Text. The footer shows the IM prefix
        /// plus MiroviaGui.TrangThai when that text is non-empty, otherwise the ec text.
        /// </summary>
        private void OnLicenseStatusChanged(object sender, EventArgs e)
        {
            if (session.Log != null)
            {
                session.Log.Flush();
                if (session.Log.Error != null || session.Log.MetadataError != null)
                    operation.Text = session.Log.Error ?? session.Log.MetadataError;
            }
            string memory = MiroviaGui.TrangThai;
            if (footerInfo != null) footerInfo.Text = memory.Length > 0 ? Resources.UiText.IM() + memory : Resources.UiText.ec();
        }

        /// <summary>
        /// Packs state and message into a RejectionNotifier and queues its ReportOutcome on the
        /// control's UI thread with BeginInvoke, so it may be called from any thread; an exception
        /// from BeginInvoke, such as when the control has no window handle yet, is discarded and
        /// the message is dropped.
        /// </summary>
        private void PostLicenseMessage(MiroviaKq state, string message)
        {
            RejectionNotifier notifier = new RejectionNotifier();
            notifier.Panel = this;
            notifier.Outcome = state;
            notifier.ErrorMessage = message;
            try { BeginInvoke(new Action(notifier.ReportOutcome)); } catch { }
        }

        /// <summary>
        /// Returns the message that should block flashing for the current family, or null when
        /// nothing blocks. invalid starts at 2 and becomes 0 only when the second family has an
        /// inspected file but no prepared session. With no Selected entry, or a Hang value matching
        /// none of the three families, the result is null.
        /// </summary>
        private string PreflightBlocker(out int invalid)
        {
            invalid = 2;
            string type = Hang;
            if (Selected == null) { return null; }
            if (type == Resources.UiText.Bz())
            {
                // An unsettled identity on the session blocks unless recovery was requested.
                if (session.DetroitIdentityUnsettled && !RecoveryRequested)
                    return Resources.UiText.hI();
                // Once a session is prepared, its cached identity decides: a type mismatch wins
                // over a checksum that needs correction.
                RefreshIdentity();
                if (prepared != null && checkedIdentity != null)
                {
                    string mismatch = checkedIdentity.TypeBlocker(Selected.IsAcm);
                    if (mismatch != null) return mismatch;
                    if (checkedIdentity.Checksum.NeedsCorrection) return Resources.UiText.hi();
                    return null;
                }
                // Without a prepared session, the file named in the file box is identified
                // directly, and only a recognized file whose IsAcm differs from the selection
                // produces a message naming its file type.
                MelviRo.Standalone.Preflight.DetroitFileIdentity recognized = ReadCurrentFileIdentity();
                if (recognized != null && recognized.Recognized && recognized.IsAcm != Selected.IsAcm)
                    return Resources.UiText.hJ() + recognized.FileType + Resources.UiText.hj() + (Selected.IsAcm ? Resources.UiText.hk() : Resources.UiText.hK()) + Resources.UiText.hL();
                return null;
            }
            if (type == Resources.UiText.BY())
            {
                // The inspection applies only while file.Text still names the checked input,
                // compared without regard to case.
                if (mxFileInspection == null || !string.Equals(file.Text, mxCheckedInput, StringComparison.OrdinalIgnoreCase)) return null;
                // An inspected file with no prepared session blocks with its calibration (or the
                // hM fallback) and its status, and sets invalid to 0.
                if (prepared == null) { invalid = 0; return Resources.UiText.hl() + (mxFileInspection.Calibration ?? Resources.UiText.hM()) + Resources.UiText.hm() + mxFileInspection.Status + Resources.UiText.hN(); }
                if (RecoveryRequested) return null;
                // Addresses come from the text boxes through ParseHexAddress, so an empty or
                // malformed box gives 0.
                string mxBlocker = mxFileInspection.TargetBlocker(session.Model, Selected.PaccarVariant, ParseHexAddress(startAddr.Text), ParseHexAddress(endAddr.Text), false);
                // A target blocker counts only after a successful live query; otherwise the check
                // falls through to the file status, which must equal DK.
                if (mxBlocker != null && session.Gate.QuerySucceeded) return mxBlocker;
                if (mxFileInspection.Status != Resources.UiText.DK()) return Resources.UiText.hn() + mxFileInspection.Status + Resources.UiText.hO();
                return null;
            }
            if (type == Resources.UiText.ba())
            {
                MelviRo.Maxxforce.Renrimex.MaxxFileInspection MAXX = MaxxCurrent;
                if (MAXX == null) { return null; }
                // When Edc17RecoveryRequested is set, only the image validation error matters,
                // with eo as the fallback message.
                if (Edc17RecoveryRequested) return ImageValidator.GetInspectionError(MAXX) ?? Resources.UiText.eo();
                // The live calibration is passed only after a successful gate query, otherwise
                // null; any blocker is ignored while the session is in boot mode.
                string maxxBlocker = MAXX.Blocker(Selected.Module, session.Gate.QuerySucceeded ? session.LiveCalibration : null, RecoveryRequested);
                if (maxxBlocker != null && !session.BootMode) return maxxBlocker;
                return null;
            }
            return null;
        }

        /// <summary>
        /// Appends label/value rows for the current family's inspection to details and sets status
        /// to a summary line. With no inspection for the family, nothing is added and status stays
        /// null. ClassifyStatus grades rows by several of the labels used here.
        /// </summary>
        private void FillReport(System.Collections.Generic.List<KeyValuePair<string, string>> details, out string status)
        {
            status = null;
            string type = Hang;
            if (type == Resources.UiText.Bz())
            {
                RefreshIdentity();
                MelviRo.Standalone.Preflight.DetroitFileIdentity identity = checkedIdentity;
                if (identity == null) { return; }
                MelviRo.Standalone.Preflight.DetroitChecksumReport checksum = identity.Checksum;
                details.Add(new KeyValuePair<string, string>(Resources.UiText.ho(), identity.FileType));
                // A missing checksum report still adds the status row, with a null value.
                details.Add(new KeyValuePair<string, string>(Resources.UiText.hF(), checksum == null ? null : checksum.Status));
                if (identity.Recognized)
                {
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.DG(), identity.HardwarePartNumber));
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.Dg(), identity.SoftwarePartNumber));
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.DH(), identity.UpgradePartNumber));
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.Dh(), identity.SystemVersion));
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.hP(), identity.EngineType));
                }
                // A type mismatch replaces the checksum text as status; otherwise status is the
                // checksum Reason, followed by the aL separator and Scope only when Scope is
                // non-empty.
                string mismatch = Selected == null ? null : identity.TypeBlocker(Selected.IsAcm);
                status = mismatch ?? (checksum == null ? null : checksum.Reason + (string.IsNullOrEmpty(checksum.Scope) ? Resources.UiText.Empty2() : Resources.UiText.aL() + checksum.Scope));
                return;
            }
            if (type == Resources.UiText.BY())
            {
                MelviRo.Standalone.MxInspection MX = mxFileInspection;
                // Same staleness rule as PreflightBlocker: an inspection of a path other than
                // file.Text is not reported.
                if (MX == null || !string.Equals(file.Text, mxCheckedInput, StringComparison.OrdinalIgnoreCase)) { return; }
                details.Add(new KeyValuePair<string, string>(Resources.UiText.cH(), MX.Calibration ?? Resources.UiText.hp()));
                details.Add(new KeyValuePair<string, string>(Resources.UiText.hF(), MX.Status));
                // The range row shows Base and Base + Length, each formatted with the DB format
                // string, or hp when Base is negative; for Base 4096 and Length 512 the end value
                // is 4608 before formatting.
                details.Add(new KeyValuePair<string, string>(Resources.UiText.hQ(), MX.Base < 0 ? Resources.UiText.hp() : Resources.UiText.FA() + MX.Base.ToString(Resources.UiText.DB()) + Resources.UiText.hf() + (MX.Base + MX.Length).ToString(Resources.UiText.DB())));
                string live;
                string liveSource;
                // The live-check row is chosen in priority order: requested recovery, then a
                // failed gate query, then the real target check against the entered addresses.
                if (RecoveryRequested)
                {
                    live = Resources.UiText.hq();
                    liveSource = Resources.UiText.hR();
                }
                else if (!session.Gate.QuerySucceeded)
                {
                    live = Resources.UiText.hr();
                    liveSource = Resources.UiText.hS();
                }
                else
                {
                    liveSource = MX.TargetBlocker(session.Model, Selected == null ? null : Selected.PaccarVariant, ParseHexAddress(startAddr.Text), ParseHexAddress(endAddr.Text), false);
                    live = liveSource == null ? Resources.UiText.hT() : Resources.UiText.hs();
                }
                details.Add(new KeyValuePair<string, string>(Resources.UiText.ht(), live));
                // Status is the compatibility message for session.Model when there is no target
                // blocker, else the blocker, in both cases followed by aL and the inspection's
                // Reason.
                status = (liveSource == null ? MX.CompatibilityMessage(session.Model) + Resources.UiText.aL() : liveSource + Resources.UiText.aL()) + MX.Reason;
                return;
            }
            if (type == Resources.UiText.ba())
            {
                MelviRo.Maxxforce.Renrimex.MaxxFileInspection MX = MaxxCurrent;
                if (MX == null) { return; }
                details.Add(new KeyValuePair<string, string>(Resources.UiText.hE(), MX.Module ?? Resources.UiText.he()));
                details.Add(new KeyValuePair<string, string>(Resources.UiText.hF(), MX.Status));
                details.Add(new KeyValuePair<string, string>(Resources.UiText.cH(), MX.Calibration ?? Resources.UiText.he()));
                if (Edc17RecoveryRequested)
                {
                    details.Add(new KeyValuePair<string, string>(Resources.UiText.hU(), Resources.UiText.hu()));
                    // Because + binds tighter than ??, the fallback is hV joined to Reason, used
                    // only when there is no inspection error.
                    status = ImageValidator.GetInspectionError(MX) ?? Resources.UiText.hV() + MX.Reason;
                    return;
                }
                string liveBlocker = Selected == null ? null : MX.Blocker(Selected.Module, session.Gate.QuerySucceeded ? session.LiveCalibration : null, RecoveryRequested);
                // The conditional operator has the lowest precedence, so boot mode always yields
                // hG; otherwise the live blocker, or Reason when there is none.
                status = session.BootMode ? Resources.UiText.hG() : liveBlocker ?? MX.Reason;
                return;
            }
        }

        /// <summary>
        /// Grades a details row as 0, 1 or 2 by label and value, using ordinal comparisons. A null
        /// value, or a label other than hF, ht, ho or HF, gives 0. Under hF, DK gives 1 and Dl
        /// gives 2; under ht, a value starting with hv gives 1, while hs or a value starting with
        /// hU gives 2; under ho only hW gives 2; under HF a value starting with hw gives 1 and
        /// anything else 2.
        /// </summary>
        private static int ClassifyStatus(string label, string value)
        {
            if (value == null) return 0;
            if (label == Resources.UiText.hF())
            {
                if (value == Resources.UiText.DK()) return 1;
                if (value == Resources.UiText.Dl()) return 2;
                return 0;
            }
            if (label == Resources.UiText.ht())
            {
                if (value.StartsWith(Resources.UiText.hv(), StringComparison.Ordinal)) return 1;
                if (value == Resources.UiText.hs() || value.StartsWith(Resources.UiText.hU(), StringComparison.Ordinal)) return 2;
                return 0;
            }
            if (label == Resources.UiText.ho())
            {
                if (value == Resources.UiText.hW()) return 2;
                return 0;
            }
            if (label == Resources.UiText.HF())
            {
                if (!value.StartsWith(Resources.UiText.hw(), StringComparison.Ordinal)) return 2;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Re-reads checkedIdentity only when prepared refers to a different object than the one
        /// last read, so repeated calls for the same session reuse the cached result. The identity
        /// is read only for the first family; a read that throws leaves it null and is not retried
        /// until prepared changes.
        /// </summary>
        private void RefreshIdentity()
        {
            if (!object.ReferenceEquals(identityPrepared, prepared))
            {
                identityPrepared = prepared;
                checkedIdentity = null;
                if (prepared != null && Hang == Resources.UiText.Bz())
                {
                    try { checkedIdentity = MelviRo.Standalone.Preflight.DetroitFileIdentity.Read(prepared.EngineFilePath); }
                    catch (Exception) { checkedIdentity = null; }
                }
            }
        }

        /// <summary>
        /// Describes the prepared file's type and checksum status, or returns the hy text when no
        /// identity could be read.
        /// </summary>
        private string CurrentFileComparison
        {
            get
            {
                RefreshIdentity();
                if (checkedIdentity != null)
                    return Resources.UiText.hX() + checkedIdentity.FileType + Resources.UiText.hx() + checkedIdentity.Checksum.Status + Resources.UiText.hY();
                return Resources.UiText.hy();
            }
        }

        /// <summary>
        /// Identifies the file for the first family. A prepared session takes precedence; otherwise
        /// the path in the file box is analyzed, skipping blank paths, missing files and files over
        /// 67108864 bytes.
        /// </summary>
        private MelviRo.Standalone.Preflight.DetroitFileIdentity ReadCurrentFileIdentity()
        {
            if (prepared != null) { RefreshIdentity(); return checkedIdentity; }
            try
            {
                string input = file.Text;
                if (string.IsNullOrWhiteSpace(input)) return null;
                FileInfo info = new FileInfo(input);
                if (!info.Exists || info.Length > 67108864L) return null;
                // Zip inputs are opened with the password box; for other inputs the password part
                // of the cache key is the Empty2 string, so password edits do not force a re-read.
                bool zip = input.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                string identityPassword = zip ? password.Text : Resources.UiText.Empty2();
                // The cached result is reused while path, password, file length and last write
                // time all match; any change re-reads the file. A failed analysis caches null, so
                // an unchanged file is not retried.
                if (typeWarningPath != input || typeWarningPassword != identityPassword || typeWarningLength != info.Length || typeWarningWrite != info.LastWriteTimeUtc.Ticks)
                {
                    typeWarningPath = input; typeWarningPassword = identityPassword; typeWarningLength = info.Length;
                    typeWarningWrite = info.LastWriteTimeUtc.Ticks; typeWarningIdentity = null;
                    try
                    {
                        typeWarningIdentity = zip
                            ? MelviRo.Standalone.Preflight.DetroitFileIdentity.Analyze(MelviRo.Standalone.Preflight.PreflightValidator.ReadSingleZipImage(input, identityPassword, 67108864L).Bytes)
                            : MelviRo.Standalone.Preflight.DetroitFileIdentity.Read(input);
                    }
                    catch (Exception) { }
                }
                return typeWarningIdentity;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Offers checksum correction at most once per prepared payload hash: checksumOfferedHash
        /// is set before the offer, so later calls with the same Sha256 return early. It needs a
        /// prepared session whose identity reports CanCorrect.
        /// </summary>
        private void OfferChecksumCorrection()
        {
            RefreshIdentity();
            if (prepared == null || checkedIdentity == null || !checkedIdentity.Checksum.CanCorrect || checksumOfferedHash == prepared.Sha256) return;
            checksumOfferedHash = prepared.Sha256;
            ShowChecksumOfferAsync();
        }

        /// <summary>
        /// Validates the snapshot, then inspects its extracted engine file and records the full
        /// input path, the lowercase payload hash and a hash of the input container, which the
        /// staleness checks and PromptMxCorrectedSave compare against later. If validation throws,
        /// none of these fields change.
        /// </summary>
        private void LoadPreparedMxInspection(MelviRo.Standalone.Preflight.PreparedSession snapshot, string input)
        {
            snapshot.ValidateSnapshot();
            mxFileInspection = MelviRo.Standalone.MxInspection.Read(snapshot.EngineFilePath);
            mxCheckedInput = Path.GetFullPath(input);
            mxCheckedPayloadHash = snapshot.Sha256.ToLowerInvariant();
            mxCheckedContainerHash = MelviRo.Standalone.MxChecksumExport.Hash(File.ReadAllBytes(input));
            SetSideTab(1);
        }

        /// <summary>
        /// Builds the inspection report for the entered address range, current model and boot mode,
        /// or returns the hZ text when nothing has been inspected.
        /// </summary>
        private string BuildMxReport()
        {
            if (mxFileInspection != null)
                return mxFileInspection.Report(session.Model, Selected.PaccarVariant, ParseHexAddress(startAddr.Text), ParseHexAddress(endAddr.Text), session.BootMode, false);
            return Resources.UiText.hZ();
        }

        /// <summary>
        /// Parses an address box as hexadecimal after trimming and removing every occurrence of the
        /// FA and Fa strings. Null, empty, non-hex input or a value above uint.MaxValue gives 0;
        /// for example, once those strings are removed, 1A0 parses to 416.
        /// </summary>
        private static uint ParseHexAddress(string hex)
        {
            uint value;
            return uint.TryParse((hex ?? Resources.UiText.Empty2()).Trim().Replace(Resources.UiText.FA(), Resources.UiText.Empty2()).Replace(Resources.UiText.Fa(), Resources.UiText.Empty2()), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : 0u;
        }

        /// <summary>
        /// Drops the inspection once the file box no longer names the checked input. With a
        /// prepared session and no recovery request, a target blocker or a status other than DK
        /// disables both flash and confirmed; this method never re-enables them.
        /// </summary>
        private void RefreshMxFlashState()
        {
            if (mxFileInspection == null) { return; }
            if (!string.Equals(file.Text, mxCheckedInput, StringComparison.OrdinalIgnoreCase))
            {
                mxFileInspection = null; return;
            }
            if (prepared != null)
            {
                string targetBlocker = mxFileInspection.TargetBlocker(session.Model, Selected == null ? null : Selected.PaccarVariant, ParseHexAddress(startAddr.Text), ParseHexAddress(endAddr.Text), false);
                if (!RecoveryRequested && (targetBlocker != null || mxFileInspection.Status != Resources.UiText.DK()))
                { flash.Enabled = false; confirmed.Enabled = false; }
            }
        }

        /// <summary>
        /// Asks whether to save a corrected copy of the inspected file. Automatic calls prompt once
        /// per key of input plus payload hash, while a manual call always prompts. Nothing happens
        /// without a correctable inspection, when DangBan is set, or once hostLeaveFailed is set.
        /// </summary>
        private void PromptMxCorrectedSave(bool manual)
        {
            if (mxFileInspection == null || !mxFileInspection.CanCorrect
                || DangBan || hostLeaveFailed) return;
            string key = mxCheckedInput + Resources.UiText.ah() + mxCheckedPayloadHash;
            if (!manual && mxOffered == key) return;
            // The key is stored before the answer, so declining also suppresses later automatic
            // prompts for the same file.
            mxOffered = key;
            DialogResult answer = MessageBox.Show(ChuHopThoai, Resources.UiText.hz(), Resources.UiText.IA(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            // The checked values and the password are copied into locals before the save dialog,
            // so the export uses what was read before it opened.
            string checkedInput = mxCheckedInput, checkedPayloadHash = mxCheckedPayloadHash, checkedContainerHash = mxCheckedContainerHash, filePassword = password.Text;
            bool zip = checkedInput.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            SaveFileDialog save = new SaveFileDialog();
            save.Title = Resources.UiText.Ia();
            save.Filter = zip ? Resources.UiText.Ib() : Resources.UiText.IB();
            save.FileName = Path.GetFileNameWithoutExtension(checkedInput) + Resources.UiText.IC() + (zip ? ".zip" : Resources.UiText.en());
            save.OverwritePrompt = false;
            using (save)
            if (save.ShowDialog(ChuHopThoai) == DialogResult.OK)
            {
                string path = save.FileName;
                try
                {
                    // working holds off other actions through UpdateControlStates; the outer
                    // finally clears it whether the export succeeds or fails.
                    working = true; UpdateControlStates();
                    // A one-range calibration plan is enough to extract the payload; the snapshot
                    // is used only for its hash and its engine file.
                    MelviRo.Standalone.Preflight.ProfilePlan exportPlan = new MelviRo.Standalone.Preflight.ProfilePlan(Resources.UiText.Ic(), MelviRo.Standalone.Preflight.FlashMode.Calibration, new[] { new MelviRo.Standalone.Preflight.FileRange(Resources.UiText.ID(), 0, 1) }, Resources.UiText.Id(), true, null, Resources.UiText.Empty2());
                    MelviRo.Standalone.Preflight.PreparedSession snapshot = MelviRo.Standalone.Preflight.PreflightValidator.Prepare(checkedInput, filePassword, exportPlan, preflightRoot, 67108864L);
                    string sessionDirectory = snapshot.SessionDirectory;
                    try
                    {
                        using (snapshot)
                        {
                            // If the file has changed since inspection, its hash differs and the
                            // export stops with InvalidDataException, which the outer catch
                            // reports.
                            if (snapshot.Sha256.ToLowerInvariant() != checkedPayloadHash) throw new InvalidDataException(Resources.UiText.IE());
                            MelviRo.Standalone.MxChecksumExport.SaveCopy(checkedInput, snapshot.EngineFilePath, filePassword, path, checkedPayloadHash, checkedContainerHash);
                        }
                    }
                    finally { TryDeleteSessionFolder(sessionDirectory, preflightRoot); }
                    // By this point the finally above has removed the session folder, even if
                    // SaveCopy failed. On success the panel is reset and pointed at the saved
                    // copy, and the old inspection is discarded.
                    ResetState();
                    file.Text = path;
                    mxFileInspection = null;
                    status.Text = Resources.UiText.Ie();
                    operation.Text = Resources.UiText.IF();
                    AppendLog(Resources.UiText.If(), Resources.UiText.IG());
                }
                catch (Exception ex) { ShowError(Resources.UiText.Ig(), ex); }
                finally { working = false; UpdateControlStates(); }
            }
        }

        /// <summary>
        /// Clears both flash and backup address boxes, skipping any that have not been created.
        /// </summary>
        private void ClearAddressFields()
        {
            if (startAddr != null) startAddr.Clear();
            if (endAddr != null) endAddr.Clear();
            if (mxBackupStart != null) mxBackupStart.Clear();
            if (mxBackupEnd != null) mxBackupEnd.Clear();
        }

        private void ApplyProfileAddresses(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile) || profile.Trim().TrimStart('\u0001').StartsWith(Resources.UiText.cW(), StringComparison.Ordinal)) { ClearAddressFields(); return; }
            startAddr.Text = FlashSession.StartAddressFor(profile).ToString(Resources.UiText.DB());
            endAddr.Text = ProfileChoice.Uses161WriteButton(profile) ? Resources.UiText.IH() : Resources.UiText.Es();
            ApplyBackupAddresses(profile);
        }

        private void ApplyBackupAddresses(string profile)
        {
            // Backup boxes are optional; when mxBackupStart is missing, mxBackupEnd is left alone
            // as well.
            if (mxBackupStart == null) return;
            mxBackupStart.Text = FlashSession.StartAddressFor(profile).ToString(Resources.UiText.DB());
            mxBackupEnd.Text = ProfileChoice.Uses161WriteButton(profile) ? Resources.UiText.IH() : Resources.UiText.Es();
        }

        /// <summary>
        /// True only when no operation is running, the gate is neither busy nor requiring recovery,
        /// the session is not in boot mode and no earlier mode switch has failed.
        /// </summary>
        private bool MxMethodFree
        {
            get { return !working && !session.Gate.Busy && !session.Gate.RecoveryRequired && !session.BootMode && !hostLeaveFailed; }
        }

        /// <summary>
        /// Switches between the legacy and current profile lists. Asking for the current mode does
        /// nothing; when switching is not allowed, the method list is refreshed and the mode stays
        /// as it was.
        /// </summary>
        private void SetLegacyMode(bool legacy)
        {
            if (legacy == mxLegacy) return;
            if (!MxMethodFree) { RefreshMethodList(); return; }
            try
            {
                // A live connection is disconnected, disposed and replaced with a new session from
                // CreateSession before the mode changes.
                if (session.HasConnection)
                {
                    session.Disconnect();
                    session.Dispose();
                    session = CreateSession();
                }
                ResetState();
                identity.Clear();
                ClearAddressFields();
                status.Text = Resources.UiText.Ev();
                // mxLegacy changes before RefreshProfiles runs, so the refresh sees the new mode.
                mxLegacy = legacy;
                RefreshProfiles(family, EventArgs.Empty);
                AppendLog(Resources.UiText.Ih(), legacy ? Resources.UiText.HA() : Resources.UiText.gz());
                operation.Text = Resources.UiText.II();
            }
            catch (Exception ex)
            {
                // A failure sets hostLeaveFailed, which keeps MxMethodFree false so later switches
                // are refused, and also stops PromptMxCorrectedSave.
                hostLeaveFailed = true;
                ClearAddressFields();
                ResetState();
                ShowError(Resources.UiText.Ii(), ex);
            }
            finally
            {
                // Runs on both paths, so the method list and controls reflect the final mode.
                RefreshMethodList();
                UpdateControlStates();
            }
        }

        /// <summary>
        /// Returns the cached inspection only while file.Text names the inspected input, ignoring
        /// case; otherwise it clears the cache and returns null.
        /// </summary>
        private MelviRo.Maxxforce.Renrimex.MaxxFileInspection MaxxCurrent
        {
            get
            {
                if (maxxInspection != null && !string.Equals(file.Text, maxxInput, StringComparison.OrdinalIgnoreCase)) { maxxInspection = null; }
                return maxxInspection;
            }
        }

        /// <summary>
        /// Same pattern as LoadPreparedMxInspection: validate, analyze the extracted engine file,
        /// then record the full input path, lowercase payload hash and container hash that
        /// MaxxCurrent and SaveMaxxCopy rely on.
        /// </summary>
        private void LoadMaxxInspection(MelviRo.Standalone.Preflight.PreparedSession snapshot, string input)
        {
            snapshot.ValidateSnapshot();
            maxxInspection = MelviRo.Maxxforce.Renrimex.MaxxFileInspection.Analyze(MelviRo.Maxxforce.Renrimex.MaxxFileInspection.ReadRaw(snapshot.EngineFilePath));
            maxxInput = Path.GetFullPath(input);
            maxxPayloadHash = snapshot.Sha256.ToLowerInvariant();
            maxxContainerHash = MelviRo.Maxxforce.Renrimex.MaxxFileInspection.HashFile(input);
            SetSideTab(1);
        }

        /// <summary>
        /// Disables flashing when the inspection reports a blocker. Under Edc17RecoveryRequested
        /// the image validation error counts even in boot mode; otherwise a blocker is ignored in
        /// boot mode.
        /// </summary>
        private void RefreshMaxxFlashState()
        {
            MelviRo.Maxxforce.Renrimex.MaxxFileInspection maxx = MaxxCurrent;
            if (maxx == null || Selected == null) return;
            string blocker = Edc17RecoveryRequested
                ? ImageValidator.GetInspectionError(maxx)
                : maxx.Blocker(Selected.Module, session.Gate.QuerySucceeded ? session.LiveCalibration : null, RecoveryRequested);
            if (blocker != null && (Edc17RecoveryRequested || !session.BootMode))
            { flash.Enabled = false; confirmed.Enabled = false; }
        }

        /// <summary>
        /// Re-reads the payload from the input (zip entries capped at 33554432 bytes here),
        /// requires its hash to equal maxxPayloadHash, writes it to a uniquely named temporary file
        /// under preflightRoot and passes that file to MaxxChecksumExport.SaveCopy. The temporary
        /// file is deleted whether or not this succeeds.
        /// </summary>
        private void SaveMaxxCopy(string destination)
        {
            Directory.CreateDirectory(preflightRoot);
            string temp = Path.Combine(preflightRoot, Resources.UiText.IJ() + Guid.NewGuid().ToString(Resources.UiText.Cj()) + Resources.UiText.Ij());
            try
            {
                byte[] payload = maxxInput.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? MelviRo.Standalone.Preflight.PreflightValidator.ReadSingleZipImage(maxxInput, password.Text, 33554432L).Bytes
                    : MelviRo.Maxxforce.Renrimex.MaxxFileInspection.ReadRaw(maxxInput);
                if (MelviRo.Maxxforce.Renrimex.MaxxFileInspection.Hash(payload) != maxxPayloadHash) throw new InvalidDataException(Resources.UiText.IK());
                // CreateNew fails instead of overwriting an existing file, and Flush(true) writes
                // through to disk before SaveCopy reads it.
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(payload, 0, payload.Length); output.Flush(true); }
                MelviRo.Maxxforce.Renrimex.MaxxChecksumExport.SaveCopy(maxxInput, temp, password.Text, destination, maxxPayloadHash, maxxContainerHash);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Follows the same flow as PromptMxCorrectedSave, keyed on maxxInput and maxxPayloadHash;
        /// unlike it, this prompt does not check hostLeaveFailed.
        /// </summary>
        private void PromptMaxxCorrectedSave(bool manual)
        {
            MelviRo.Maxxforce.Renrimex.MaxxFileInspection maxx = MaxxCurrent;
            if (maxx == null || !maxx.CanCorrect || DangBan) return;
            string key = maxxInput + Resources.UiText.ah() + maxxPayloadHash;
            if (!manual && maxxOffered == key) return;
            maxxOffered = key;
            if (MessageBox.Show(ChuHopThoai, Resources.UiText.Ik(), Resources.UiText.IL(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            bool zip = maxxInput.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            SaveFileDialog save = new SaveFileDialog();
            save.Title = Resources.UiText.Ia();
            save.Filter = zip ? Resources.UiText.Ib() : Resources.UiText.IB();
            save.FileName = Path.GetFileNameWithoutExtension(maxxInput) + Resources.UiText.IC() + (zip ? ".zip" : Resources.UiText.en());
            save.OverwritePrompt = false;
            using (save)
            if (save.ShowDialog(ChuHopThoai) == DialogResult.OK)
            {
                try
                {
                    working = true; UpdateControlStates();
                    // A hash mismatch or I/O failure from SaveMaxxCopy goes to the catch below and
                    // leaves file.Text unchanged.
                    SaveMaxxCopy(save.FileName);
                    ResetState();
                    maxxInspection = null;
                    file.Text = save.FileName;
                    status.Text = Resources.UiText.Ie();
                    operation.Text = Resources.UiText.Il();
                    AppendLog(Resources.UiText.If(), Resources.UiText.IG());
                }
                catch (Exception ex) { ShowError(Resources.UiText.Ig(), ex); }
                finally { working = false; UpdateControlStates(); }
            }
        }

        /// <summary>
        /// Sizes the title and subtitle to the header width less 49 pixels, never below 10: a
        /// 300-pixel header gives 251, a 40-pixel one gives 10.
        /// </summary>
        private void OnHeaderResize(object sender, EventArgs e)
        {
            int width = Math.Max(10, headerPanel.ClientSize.Width - 49);
            headerTitle.Width = width;
            headerSubtitle.Width = width;
        }

        /// <summary>
        /// Clears addresses and state, then refreshes control states; OnAddressReset does the same
        /// without the refresh.
        /// </summary>
        private void OnClearClicked(object sender, EventArgs e)
        {
            ClearAddressFields();
            ResetState();
            UpdateControlStates();
        }

        private void OnAddressReset(object sender, EventArgs e)
        {
            ClearAddressFields();
            ResetState();
        }

        private void OnFileChanged(object sender, EventArgs e)
        {
            ResetState();
            UpdateControlStates();
        }

        /// <summary>
        /// This and the next two handlers call ResetState without UpdateControlStates.
        /// </summary>
        private void OnBackupRefresh(object sender, EventArgs e)
        {
            ResetState();
        }

        private void OnEndAddressChanged(object sender, EventArgs e)
        {
            ResetState();
        }

        private void OnVariantChanged(object sender, EventArgs e)
        {
            ResetState();
        }

        /// <summary>
        /// Enter runs preparation only when the prepare button exists, is enabled and nothing is
        /// running; the key press is suppressed so the focused box does not also act on it.
        /// </summary>
        private void OnEnterKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && prepare != null && prepare.Enabled && !working)
            {
                e.SuppressKeyPress = true;
                RunPreparation();
            }
        }

        private void OnRefreshRequested(object sender, EventArgs e)
        {
            UpdateControlStates();
        }

        private void ShowNotice(int step, string text)
        {
            UpdateProgress(step, text);
        }

        /// <summary>
        /// When MiroviaGui.XepHang returns true, the file is deleted and the name logged; any
        /// exception from the call or the delete is discarded.
        /// </summary>
        private void ApplyLicenseFile(string path, string key, string name)
        {
            try
            {
                if (MiroviaGui.XepHang(path, key, name))
                {
                    File.Delete(path);
                    AppendLog(Resources.UiText.aS(), Resources.UiText.Im() + name + Resources.UiText.IN());
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the layout once after rChoXepSauDanhSach is set, waiting while a drop-down is
        /// open and skipping a disposed control; the flag is cleared first so the layout runs once
        /// per request.
        /// </summary>
        private void ProcessPendingStart()
        {
            if (IsDisposed || AnyDropDownOpen() || !rChoXepSauDanhSach) return;
            rChoXepSauDanhSach = false;
            ApplyLayout();
        }

        /// <summary>
        /// A profile matches when its family equals the family box text. Only for the BY family
        /// does legacy mode filter further: legacy keeps variants equal to BZ, and the other mode
        /// excludes them.
        /// </summary>
        private bool MatchesProfile(ProfileChoice choice)
        {
            if (choice.Family != family.Text) return false;
            if (choice.Family != Resources.UiText.BY()) return true;
            return mxLegacy ? choice.PaccarVariant == Resources.UiText.BZ() : choice.PaccarVariant != Resources.UiText.BZ();
        }

        private void OnLegacyToggled(object sender, EventArgs e)
        {
            ShowRecoveryOptionsDialog();
        }

        private void OnPanelResize(object sender, EventArgs e)
        {
            QueueLayoutUpdate();
        }

        /// <summary>
        /// Draws the button flat: a background fill, a one-pixel border drawn one pixel short so
        /// the right and bottom edges stay inside, centered text in rMuted when disabled, without
        /// mnemonic prefixes and with an ellipsis when too long, and a focus rectangle inset 4
        /// pixels.
        /// </summary>
        private void PaintFlatButton(object sender, PaintEventArgs e)
        {
            Button button = (Button)sender;
            using (SolidBrush fill = new SolidBrush(button.BackColor))
                e.Graphics.FillRectangle(fill, button.ClientRectangle);
            using (Pen border = new Pen(button.FlatAppearance.BorderColor))
                e.Graphics.DrawRectangle(border, 0, 0, button.Width - 1, button.Height - 1);
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle, button.Enabled ? button.ForeColor : rMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            if (button.Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(button.ClientRectangle, -4, -4), rAccent, button.BackColor);
        }
    }
}
