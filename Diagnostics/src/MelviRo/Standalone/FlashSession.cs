using System.Text;
using MelviRo.FlashEngine;
using MelviRo.Standalone.Preflight;
using pro_tuning.rp1210;

namespace MelviRo.Standalone;

/// <summary>
/// One adapter connection of the Flash panel: identify the ECU, back up its memory into the session
/// folder, write a prepared image, stop, disconnect. Every step passes the SessionGate; the wire
/// traffic is UDS over ISO 15765 (29-bit, tester 0xF1) through an IRp1210Transport wrapped in a
/// TraceTransport that records it in the SessionLog.
/// </summary>
public sealed class FlashSession : IDisposable
{
    const int Block = 0x400;
    readonly IFlashHost host;
    IRp1210Transport? transport;
    TraceTransport? trace;
    string? key;
    byte target;
    volatile bool identifying, backingUp, flashing, identificationStop, backupStop, flashStop;

    public SessionGate Gate { get; } = new SessionGate();
    public SessionLog? Log { get; private set; }
    public event Action<int, string>? Progress;
    /// <summary>Gets the session's package from SessionSummary (path, VIN, folder name) when the session closes.</summary>
    public Action<string, string, string>? OnSessionClosed;
    public bool HasConnection => trace != null;
    public bool BootMode { get; private set; }
    public string Model { get; private set; } = "";
    public string Serial { get; private set; } = "";
    public string Vin { get; private set; } = "";
    public string? LiveCalibration { get; private set; }
    public string ConnectionIdentityText { get; private set; } = "";
    /// <summary>True while a Detroit ECU was reached but its identity is not confirmed.</summary>
    public bool DetroitIdentityUnsettled { get; private set; }
    public int Iso15765ForeignFrames { get; private set; }
    public string? Iso15765LastForeign { get; private set; }
    public bool IdentificationStopRequested => identificationStop;
    public bool IdentificationCloseFailed { get; private set; }
    public bool CanStopIdentification => identifying && !identificationStop;
    public bool CanBackup => HasConnection && Gate.QuerySucceeded && !Gate.Busy;
    public bool CanStopBackup => backingUp && !backupStop;
    public bool CanStopFlash => flashing && !flashStop;

    /// <summary>transport null: the adapter's own driver, named by the selection, is loaded at the query.</summary>
    public FlashSession(IFlashHost host, IRp1210Transport? transport)
    {
        this.host = host;
        this.transport = transport;
    }

    public bool RequestIdentificationStop() { if (!CanStopIdentification) return false; identificationStop = true; return true; }
    public bool RequestBackupStop() { if (!CanStopBackup) return false; backupStop = true; return true; }
    public bool RequestFlashStop() { if (!CanStopFlash) return false; flashStop = true; return true; }

    /// <summary>Connects and reads the ECU identity; returns the identity text the gate accepted.</summary>
    public Task<string> Query(RunSelection selection) => Task.Run(() =>
    {
        string family = selection.Profile.Family;
        key = selection.ConnectionKey;
        Gate.BeginQuery(key);
        identifying = true; identificationStop = false; BootMode = false; IdentificationCloseFailed = false;
        try
        {
            Log ??= new SessionLog(selection.SessionRoot);
            Connect(selection);
            target = selection.Profile.IsAcm ? (byte)0x3D : family == Resources.UiText.Bz() ? (byte)0x01 : (byte)0x00;
            var capture = new DetroitIdentityCapture(selection.Profile.IsAcm);
            trace!.IdentityRx = capture.Observe;
            var live = new DetroitLiveIdentity();
            int[] dids = { 0xF18C, 0xF100, 0xF195, 0xF116, 0xF126, 0xF1A0 };
            for (int i = 0; i < dids.Length; i++)
            {
                Report(10 + i * 12, "identify 0x" + dids[i].ToString("X4"));
                capture.Expect(dids[i]);
                var reply = Request(new byte[] { 0x22, (byte)(dids[i] >> 8), (byte)dids[i] }, 0x62, out byte nrc);
                if (reply == null)
                {
                    // An ECU that answers but refuses identification is in its boot block.
                    if (i == 0 && nrc != 0) { BootMode = true; Gate.MarkBoot(key); Log.Record("boot_detected", new { nrc }); return "boot (NRC 0x" + nrc.ToString("X2") + ")"; }
                    continue;
                }
                string text = Encoding.ASCII.GetString(capture.Get(dids[i]) ?? reply.Skip(3).ToArray()).Trim('\0', ' ');
                switch (dids[i])
                {
                    case 0xF18C: live.Serial = text; break;
                    case 0xF100: live.Hardware = text; break;
                    case 0xF195: live.Software = text; break;
                    case 0xF116: live.Upgrade = text; break;
                    case 0xF126: live.SystemVersion = text; break;
                    case 0xF1A0: live.Vin = text; break;
                }
            }
            Serial = live.Serial ?? ""; Vin = live.Vin ?? ""; Model = live.Hardware ?? ""; LiveCalibration = live.Software;
            live.VerifiedVariant = !string.IsNullOrEmpty(live.Serial);
            DetroitIdentityUnsettled = family == Resources.UiText.Bz() && !live.VerifiedVariant;
            string fields = Resources.UiText.cG() + Resources.UiText.bY() + Serial + Resources.UiText.Br() + Resources.UiText.DG() + Resources.UiText.bY() + Model
                + Resources.UiText.Br() + Resources.UiText.Dg() + Resources.UiText.bY() + LiveCalibration;
            string result = !live.VerifiedVariant ? null
                : family == Resources.UiText.Bz() ? live.Display(selection.Profile.IsAcm)
                : family == Resources.UiText.ba() ? Resources.UiText.CA() + fields
                : fields + Resources.UiText.Ca();
            ConnectionIdentityText = result ?? "";
            Gate.FinishQuery(key, family, result, HasConnection);
            Log.UpdateMetadata(r =>
            {
                r.Family = family; r.Profile = selection.Profile.Name; r.Adapter = selection.Driver.ToString();
                r.Model = Model; r.Serial = Serial; r.Vin = Vin; r.Software = LiveCalibration;
                r.ForeignFrames = Iso15765ForeignFrames; r.LastForeignFrame = Iso15765LastForeign;
            });
            Log.Record("identified", new { family, serial = Serial.Length > 0 });
            Report(100, "identified");
            return result!;
        }
        catch
        {
            Gate.FailQuery();
            try { Disconnect(); } catch { IdentificationCloseFailed = true; }
            throw;
        }
        finally { identifying = false; }
    });

    /// <summary>Reads the selection's address range (or the profile plan's span) and saves it in the session folder.</summary>
    public Task<string> Backup(RunSelection selection) => Task.Run(() =>
    {
        Gate.BeginBackup(selection.ConnectionKey);
        backingUp = true; backupStop = false;
        bool ok = false;
        string? sha256 = null;
        try
        {
            var plan = selection.MakePlan();
            long start = selection.End > selection.Start ? selection.Start : plan.Ranges.Min(r => r.Offset);
            long end = selection.End > selection.Start ? selection.End : plan.Ranges.Max(r => r.EndExclusive);
            var image = new byte[end - start];
            for (long at = start; at < end; at += Block)
            {
                if (backupStop) throw new OperationCanceledException("backup stopped");
                int size = (int)Math.Min(Block, end - at);
                var reply = Request(new byte[] { 0x23, 0x44, (byte)(at >> 24), (byte)(at >> 16), (byte)(at >> 8), (byte)at, 0, 0, (byte)(size >> 8), (byte)size }, 0x63, out byte nrc)
                    ?? throw new IOException("ECU refused reading 0x" + at.ToString("X") + " (NRC 0x" + nrc.ToString("X2") + ")");
                if (reply.Length - 1 != size) throw new InvalidDataException("ECU returned " + (reply.Length - 1) + " bytes for 0x" + at.ToString("X"));
                Array.Copy(reply, 1, image, at - start, size);
                Report((int)(100 * (at - start + size) / image.Length), "backup 0x" + at.ToString("X"));
            }
            string path = Path.Combine(Log!.DirectoryPath, "backup_" + start.ToString("X") + "-" + end.ToString("X") + ".bin");
            File.WriteAllBytes(path, image);
            sha256 = EngineImage.Hash(image);
            Log.Record("backup_saved", new { start, end, sha256 });
            ok = true;
            return path;
        }
        finally { backingUp = false; Gate.FinishBackup(); RecordStep("backup", sha256, ok ? "backup_saved" : "backup_failed", ok); }
    });

    /// <summary>Writes each range of the prepared image at its own address; a stop or error leaves RecoveryRequired set.</summary>
    public Task Flash(RunSelection selection, PreparedSession prepared, bool confirmed) => Task.Run(() =>
    {
        bool valid;
        try { prepared.ValidateSnapshot(); valid = true; } catch (PreflightException) { valid = false; }
        Gate.BeginFlash(selection.ConnectionKey, valid, confirmed);
        flashing = true; flashStop = false;
        bool ok = false;
        try
        {
            var image = File.ReadAllBytes(prepared.EngineFilePath);
            long total = prepared.Profile.Ranges.Sum(r => r.Length), done = 0;
            Expect(new byte[] { 0x10, 0x02 }, 0x50, "programming session");
            foreach (var range in prepared.Profile.Ranges)
            {
                long at = selection.End > selection.Start ? selection.Start + range.Offset : range.Offset;
                Expect(new byte[] { 0x34, 0x00, 0x44, (byte)(at >> 24), (byte)(at >> 16), (byte)(at >> 8), (byte)at,
                    (byte)(range.Length >> 24), (byte)(range.Length >> 16), (byte)(range.Length >> 8), (byte)range.Length }, 0x74, "request download");
                byte sequence = 1;
                for (long offset = 0; offset < range.Length; offset += Block, sequence++)
                {
                    if (flashStop) throw new OperationCanceledException("flash stopped");
                    int size = (int)Math.Min(Block, range.Length - offset);
                    var message = new byte[2 + size];
                    message[0] = 0x36; message[1] = sequence;
                    Array.Copy(image, range.Offset + offset, message, 2, size);
                    Expect(message, 0x76, "transfer 0x" + (at + offset).ToString("X"));
                    done += size;
                    Report((int)(100 * done / total), range.Name);
                }
                Expect(new byte[] { 0x37 }, 0x77, "transfer exit");
            }
            Expect(new byte[] { 0x11, 0x01 }, 0x51, "ECU reset");
            Log?.Record("flash_done", new { prepared.Sha256 });
            ok = true;
        }
        finally
        {
            flashing = false;
            Gate.FinishFlash(ok);
            if (!ok) { Log?.Record("flash_failed", null); host?.SetRecoveryMode(true); }
            RecordStep("flash", prepared.Sha256, ok ? "flash_done" : "flash_failed", ok);
        }
    });

    /// <summary>A backup's or flash's outcome in the session record; a failure keeps the session marked failed.</summary>
    void RecordStep(string operation, string? sha256, string result, bool ok) => Log?.UpdateMetadata(r =>
    {
        r.Operation = operation; r.FileSha256 = sha256; r.EngineResult = result; r.Failed |= !ok;
        r.ForeignFrames = Iso15765ForeignFrames; r.LastForeignFrame = Iso15765LastForeign;
    });

    public void Disconnect()
    {
        var t = trace;
        trace = null; transport = null;
        BootMode = false; DetroitIdentityUnsettled = false;
        if (!Gate.Busy) Gate.FailQuery();
        if (t == null) return;
        try { t.RP1210_ClientDisconnect(); }
        finally { t.Dispose(); }
    }

    public void Dispose()
    {
        try { Disconnect(); }
        finally
        {
            var log = Log;
            Log = null;
            if (log != null)
            {
                log.Dispose();
                var package = SessionSummary.Write(log.DirectoryPath);
                if (package != null) OnSessionClosed?.Invoke(package.ZipPath, package.Vin, package.Name);
            }
        }
    }

    /// <summary>The first line of an error message, trimmed.</summary>
    public static string FormatNotice(string message)
        => (message ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";

    /// <summary>The notice, with the count of ISO 15765 frames from other ECUs when there were any.</summary>
    public static string FormatCodedNotice(string message, int foreignFrames, string? lastForeign)
        => FormatNotice(message) + (foreignFrames > 0 ? " [ISO 15765: " + foreignFrames + " foreign frame(s), last " + lastForeign + "]" : "");

    /// <summary>Device start address of the application image of a PACCAR ECU model.</summary>
    public static uint StartAddressFor(string model) => ProfileChoice.Uses161WriteButton(model) ? 0x200000u : 0x240000u;

    /// <summary>Refuses a file too short for the selection's plan.</summary>
    public static void ValidateCalibrationFile(RunSelection selection, string path)
        => PreflightValidator.ValidateLength(new FileInfo(path).Length, selection.MakePlan());

    void Connect(RunSelection selection)
    {
        if (trace != null) return;
        transport ??= new Rp1210DriverTransport(selection.Driver.Api);
        trace = new TraceTransport(transport, Log!)
        {
            IdentificationCancellationCheck = () => { if (identifying && identificationStop) throw new OperationCanceledException("identification stopped"); },
        };
        string protocol = selection.Driver.Device.SupportedProtocols.Select(p => p.ProtocolString)
            .FirstOrDefault(p => p.StartsWith("ISO15765", StringComparison.OrdinalIgnoreCase)) ?? "ISO15765";
        trace.RP1210_ClientConnect(selection.Driver.Device.DeviceId, new StringBuilder(protocol + (selection.Can500 ? ":Baud=500" : "")), 8192, 8192, 0);
        trace.RP1210_SendCommand(RP1210_Commands.Set_All_Filters_States_to_Pass, new byte[0], 0);
    }

    // Progress reaches the panel on the thread that created the session (its UI thread), in order,
    // once per step so a long transfer does not flood it.
    readonly SynchronizationContext? ui = SynchronizationContext.Current;
    int lastStep = -1;
    void Report(int step, string text) { if (ui == null) Progress?.Invoke(step, text); else if (step != lastStep) ui.Post(_ => Progress?.Invoke(step, text), null); lastStep = step; }

    void Expect(byte[] request, byte positive, string what)
    {
        if (Request(request, positive, out byte nrc) == null) throw new IOException(what + " refused by the ECU (NRC 0x" + nrc.ToString("X2") + ")");
    }

    /// <summary>
    /// Sends one UDS request to the target and returns its positive reply (from the service byte on),
    /// or null with the negative response code. Frames of other ECUs are counted and skipped.
    /// </summary>
    byte[]? Request(byte[] uds, byte positive, out byte nrc)
    {
        nrc = 0;
        if (trace == null) throw new InvalidOperationException("not connected");
        var message = Iso15765Message(target, uds);
        var result = trace.RP1210_SendMessage(message, (short)message.Length, 0, 1);
        if (result != RP1210_Returns.NO_ERRORS) throw new IOException("adapter refused the message: " + result);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            var frame = trace.RP1210_ReadMessage(0);
            if (frame == null || frame.Length < 12) { Thread.Sleep(2); continue; }
            if (!IsFromTarget(frame, target))
            {
                Iso15765ForeignFrames++;
                Iso15765LastForeign = BitConverter.ToString(frame, 6, 4).Replace("-", "");
                continue;
            }
            byte service = frame[11];
            if (service == positive) return frame.Skip(11).ToArray();
            if (service == 0x7F && frame.Length >= 14 && frame[12] == uds[0])
            {
                if (frame[13] == 0x78) { deadline = DateTime.UtcNow.AddSeconds(5); continue; }
                nrc = frame[13];
                return null;
            }
        }
        throw new TimeoutException("no reply from ECU 0x" + target.ToString("X2") + " to service 0x" + uds[0].ToString("X2"));
    }

    /// <summary>A UDS request in the RP1210 ISO 15765 send format: extended CAN, id 18 DA target F1, no extended address.</summary>
    internal static byte[] Iso15765Message(byte target, byte[] uds)
    {
        var message = new byte[6 + uds.Length];
        message[0] = 0x01; message[1] = 0x18; message[2] = 0xDA; message[3] = target; message[4] = 0xF1; message[5] = 0x00;
        uds.CopyTo(message, 6);
        return message;
    }

    /// <summary>Whether a frame read in the ISO 15765 format (timestamp 4, echo, type, CAN id 4, extended
    /// address, data) comes from the target to the tester: id 18 DA F1 target.</summary>
    internal static bool IsFromTarget(byte[] frame, byte target) => frame[6] == 0x18 && frame[7] == 0xDA && frame[8] == 0xF1 && frame[9] == target;
}
