/*
 * Runs a diagnostic session with an engine ECU to start, stop and watch a manual DPF regeneration.
 * Broadcast frames update VehicleData and Identity through HandleFrame, which is also handed to
 * IsoTpChannel as its frame callback; request/response traffic goes through that channel. Connect
 * reads the identity, opens an extended session and polls once. Start or Stop then send routine
 * requests, and repeated PollStatus calls move the state. MarkPhysicallyOff or a confirmed-off
 * poll clears the potentially-running flag, and Disconnect refuses while that flag is set.
 */
using System;
using System.Diagnostics;
using System.Text;
using Rendering;

namespace Views
{
    internal sealed class EngineController : DeviceBase
    {
        private readonly ICanBus bus;
        private readonly Action<string> log;
        private readonly Action<bool> critical;
        private readonly Func<DateTime> now;
        private readonly IsoTpChannel iso;
        /// <summary>
        /// potential means regeneration may be running. ownCycle marks a cycle started here, and
        /// sawRunning that an active report arrived after its start was sent. physicalOff, set by
        /// MarkPhysicallyOff, stops HandleFrame from raising potential again.
        /// </summary>
        private bool session, potential, ownCycle, sawRunning, stopRequested, physicalOff, startTransmitted;
        /// <summary>
        /// Time of the last start or stop; DPF reports must be newer than this to count toward that
        /// command's outcome.
        /// </summary>
        private DateTime controlAt;

        public SessionState State { get; private set; } = SessionState.Disconnected;
        public bool PotentiallyRunning => potential;
        public string Identity { get; private set; }
        public string Detail { get; private set; }
        public DateTime StatusAt { get; private set; }
        public VehicleData Data { get; } = new VehicleData();

        public EngineController(ICanBus bus, Action<string> log, Action<bool> critical, Func<DateTime> now = null)
        {
            this.bus = bus;
            this.log = log ?? (_ => { });
            this.critical = critical ?? (_ => { });
            this.now = now ?? (() => DateTime.UtcNow);
            iso = new IsoTpChannel(this.bus, HandleFrame, this.log, 0);
        }
        /// <summary>
        /// Logs only on a change, so repeated polls with the same result add no log lines.
        /// </summary>
        private void Set(SessionState s, string d)
        {
            bool changed = State != s || Detail != d;
            State = s;
            Detail = d;
            if (changed) log($"{s}: {d}");
        }
        /// <summary>
        /// Every change to potential passes through here so the critical callback always matches
        /// it.
        /// </summary>
        private void Check(bool v)
        {
            potential = v;
            critical(v);
        }

        /// <summary>
        /// Uppercases and splits on '*'. The first field must be one of the two accepted make
        /// names, and the second must begin D13 with no digit after it: D13F passes, D130 fails.
        /// </summary>
        public static bool IsCompatibleIdentity(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity)) return false;
            string[] p = identity.ToUpperInvariant().Split('*');
            if (p.Length < 2) return false;
            string a = p[0].Trim(), m = p[1].Trim();
            return (a == "VOLVO" || a == "MACK") && m.StartsWith("D13", StringComparison.Ordinal) && (m.Length == 3 || !char.IsDigit(m[3]));
        }
        public void HandleFrame(CanFrame r)
        {
            Data.Update(r, now());
            if (r.Pgn == 0xFEEB && r.Source == 0x00 && r.Data != null)
                Identity = Encoding.ASCII.GetString(r.Data).Trim('\0', '\u00FF', ' ');
            // An active DPF report from source 0 raises potential even without a poll. It counts
            // as the own cycle running only if the start was actually sent and the report is no
            // older than controlAt.
            if (!physicalOff && r.Pgn == 0xFD7C && r.Source == 0x00 && VehicleData.IsFresh(Data.DpfAt, now()) && Data.Active == 1)
            {
                if (ownCycle && startTransmitted && Data.DpfAt >= controlAt) sawRunning = true;
                Check(true);
                Set(stopRequested ? SessionState.Stopping : SessionState.Engine, stopRequested ? "stopping; regeneration still active" : "regeneration active");
            }
        }
        public void ReadFrame(int timeoutMs) { if (bus.TryReceive(out CanFrame r, timeoutMs)) HandleFrame(r); }
        public void RequestIdentity()
        {
            // Each PGN is requested as three little-endian bytes, e.g. 0xFEEB becomes EB FE 00.
            foreach (int p in new int[] { 0xFEEB, 0xFEDA, 0xF004, 0xFEF1, 0xFD7C, 0xFDB4, 0xFD20, 0xFDB3, 0xFDB2, 0xFD7B, 0xFEEE })
                bus.Send(0xEA00, 0, new[] { (byte)p, (byte)(p >> 8), (byte)(p >> 16) });
        }
        private static void RequireResponse(byte[] response, byte[] expected, string command)
        {
            if (response.Length != expected.Length) throw new InvalidOperationException(command + " response length changed");
            for (int i = 0; i < response.Length; i++) if (response[i] != expected[i]) throw new InvalidOperationException(command + " response changed");
        }
        public void Connect()
        {
            Set(SessionState.Checking, "reading live ECU state");
            RequestIdentity();
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 4000 && !IsCompatibleIdentity(Identity)) ReadFrame(20);
            if (!IsCompatibleIdentity(Identity)) throw new InvalidOperationException("Confirmed supported OEM identity not detected; 22 F186 untested");
            // 10 03 requests the extended session; only a reply beginning 50 03 is accepted.
            byte[] startAccepted = iso.ExchangeMessage(new byte[] { 0x10, 0x03 }, "start session", 2, null);
            if (startAccepted.Length < 2 || startAccepted[0] != 0x50 || startAccepted[1] != 0x03) throw new InvalidOperationException("extended session not accepted");
            session = true;
            PollStatus();
        }
        private bool FreshRegenOff() => VehicleData.IsFresh(Data.DpfAt, now()) && Data.DpfAt > controlAt && Data.Active == 0;
        public void Start(bool confirmed)
        {
            // Start needs an open session, a known identity and a fresh status poll. Nothing may
            // be potentially running, and the last state must be Ready, Stopped or Completed.
            if (!session || !IsCompatibleIdentity(Identity) || !VehicleData.IsFresh(StatusAt, now()) || potential || (State != SessionState.Ready && State != SessionState.Stopped && State != SessionState.Completed))
                throw new InvalidOperationException("manual start requires the last live unchanged-ECU status to say Ready or Stopped, not locked");
            if (!confirmed) throw new InvalidOperationException("regeneration not confirmed");
            string parkingBlock = Data.GetStartBlocker(now());
            if (parkingBlock != null) throw new InvalidOperationException(parkingBlock);
            // potential is raised before anything is sent, so a failure during the exchange still
            // leaves the engine treated as possibly regenerating.
            ownCycle = true; startTransmitted = false; sawRunning = false; stopRequested = false; physicalOff = false; controlAt = now(); Check(true);
            Set(SessionState.Starting, "starting manual regeneration");
            try
            {
                // Routine 04 00 with option 02. The callback rechecks blockers and identity and
                // sets startTransmitted only if they pass; the reply must be exactly 71 01 04 00
                // 02 00.
                RequireResponse(iso.ExchangeMessage(new byte[] { 0x31, 0x01, 0x04, 0x00, 0x02 }, "start manual regeneration",
                    5, () => { string reason = Data.GetStartBlocker(now()); if (reason != null || !IsCompatibleIdentity(Identity)) throw new InvalidOperationException(reason ?? "OEM identity no longer present"); startTransmitted = true; }), new byte[] { 0x71, 0x01, 0x04, 0x00, 0x02, 0x00 }, "manual start");
            }
            catch
            {
                // potential stays true here, so Disconnect keeps refusing until a poll or
                // MarkPhysicallyOff clears it.
                Set(SessionState.Unknown, "manual start state unknown");
                throw;
            }
        }
        public void Stop()
        {
            if (!session || !potential) throw new InvalidOperationException("stop available while upstream-supported DPF status is active");
            stopRequested = true; controlAt = now(); Set(SessionState.Stopping, "soft-stopping regeneration");
            // Requests stop of routine 04 00 and accepts only the exact echo 71 02 04 00.
            try { RequireResponse(iso.ExchangeMessage(new byte[] { 0x31, 0x02, 0x04, 0x00 }, "stop regeneration", 4, null), new byte[] { 0x71, 0x02, 0x04, 0x00 }, "manual stop"); }
            catch
            {
                Set(SessionState.Unknown, "stop state unknown");
                throw;
            }
        }
        /// <summary>
        /// Reads routine 04 00 results. 0x7F replies are matched by their NRC, 0x21 or 0x24,
        /// against fresh DPF data and the cycle flags. A positive reply must be 71 03 04 00 00 plus
        /// a known status byte. On any failure StatusAt is reset, so Start's freshness check fails
        /// until a later poll succeeds.
        /// </summary>
        public void PollStatus()
        {
            if (!session) return;
            try
            {
                byte[] r = iso.ExchangeMessage(new byte[] { 0x31, 0x03, 0x04, 0x00 }, "read regeneration status", 4, null);
                StatusAt = now();
                if (r[0] == 0x7F && r[2] == 0x21 && VehicleData.IsFresh(Data.DpfAt, now()) && Data.Active == 1)
                {
                    Check(true); Set(stopRequested ? SessionState.Stopping : SessionState.Engine, stopRequested ? "stopping; regeneration still active" : "regeneration active"); return;
                }
                if (r[0] == 0x7F && r[2] == 0x21 && potential) { Set(SessionState.Unknown, "engine ready but DPF status state unknown"); return; }
                // Ready only when nothing runs, this controller has no open cycle and no parking
                // blocker is reported.
                if (r[0] == 0x7F && r[2] == 0x24 && !potential && !ownCycle && Data.GetStartBlocker(now()) == null)
                { Set(SessionState.Ready, "Ready to start"); return; }
                if (r[0] == 0x7F && r[2] == 0x24 && stopRequested && FreshRegenOff())
                {
                    Check(false); ownCycle = false; Set(SessionState.Stopped, "Stopped"); return;
                }
                if (r[0] == 0x7F) throw new InvalidOperationException("RoutineControlStopped NRC expected, got " + r[2].ToString("X2"));
                if (r.Length != 6 || r[0] != 0x71 || r[1] != 0x03 || r[2] != 0x04 || r[3] != 0x00 || r[4] != 0x00)
                    throw new InvalidOperationException("unexpected regeneration status response");
                if (Array.IndexOf(new byte[] { 0, 1, 8, 9, 13, 14, 15, 16, 17, 18, 19, 21, 26, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48 }, r[5]) < 0)
                    throw new InvalidOperationException("unknown regeneration status " + r[5]);
                // potential clears only after a fresh report newer than controlAt says inactive. A
                // started cycle must also have been seen running, unless a stop was requested.
                if (potential)
                {
                    if (!FreshRegenOff()) { Set(SessionState.Unknown, "regeneration status not confirmed off"); return; }
                    if (!stopRequested && !sawRunning) { Set(SessionState.Starting, "waiting for regeneration to start"); return; }
                    Check(false); ownCycle = false;
                    // Completed needs a cycle seen running, no stop request and status 0; any
                    // other end reads as Stopped with its status.
                    if (!stopRequested && sawRunning && r[5] == 0) Set(SessionState.Completed, "regeneration completed");
                    else Set(SessionState.Stopped, "regeneration ended, status " + r[5]);
                    return;
                }
                // With nothing potentially running, Ready still needs a fresh DPF report saying
                // inactive.
                if (!VehicleData.IsFresh(Data.DpfAt, now()) || Data.Active != 0) throw new InvalidOperationException("fresh DPF-off status required");
                Set(SessionState.Ready, "Ready");
            }
#pragma warning disable ERP022 // Known occurrence
            catch
            { StatusAt = default; Set(SessionState.Unknown, "status read failed"); throw; }
#pragma warning restore ERP022 // Known occurrence
        }
        public void MarkPhysicallyOff()
        {
            // NaN and stale readings are rejected, so only a fresh 0 rpm clears potential here.
            if (!VehicleData.IsFresh(Data.RpmAt, now()) || double.IsNaN(Data.Rpm) || Data.Rpm != 0) throw new InvalidOperationException("fresh same-session 0 rpm required");
            physicalOff = true;
            Check(false);
            // The session is dropped without sending a default-session request, so Disconnect will
            // skip that exchange.
            session = false; ownCycle = false;
            Set(SessionState.Stopped, "engine off");
        }
        public void Disconnect()
        {
            if (potential) throw new InvalidOperationException("engine/regen indicated active; not closing or self-powering down");
            if (session)
            {
                // Cleanup failures are logged rather than thrown, so the bus can still be closed.
                try { if (iso.ExchangeMessage(new byte[] { 0x10, 0x01 }, "default session", 2, null)[0] != 0x50) log("default session not positively confirmed"); }
                catch (Exception x) { log("default-session cleanup unknown: " + x.Message); }
                // Frames handled during the exchange can raise potential again, so it is checked a
                // second time before the bus is closed.
                if (potential) throw new InvalidOperationException("engine/regen indicated active after default session; keeping bus");
            }
            bus.Close();
            session = false;
            Set(SessionState.Disconnected, "supported-family scope; BLOCK LOAD unchanged");
        }
    }
}
