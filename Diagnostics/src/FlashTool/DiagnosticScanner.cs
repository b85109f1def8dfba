/*
 * Runs a timed diagnostic-code scan that handles one module at a time through a send callback, and
 * gathers the answers into per-address results and reports. Poll is called repeatedly with the
 * current time. At the start of each cycle it queues one session per module, then drives the
 * current session's step number. Even steps send a request through SendRequest and move to the
 * next odd step. Odd steps wait until ProcessResponse (fed with received frames) or HandleTimeout
 * moves them on. Multi-frame answers are reassembled ISO-TP style before HandleMessage or
 * HandleLegacyMessage reads them. Results go into three dictionaries guarded by _khoa, which the
 * summary, report and export methods read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FlashTool
{
    internal class DiagnosticScanner
    {
        /// <summary>
        /// Scan state for one module. Buoc is the step of the state machine in Poll: even values
        /// send, odd values wait, and 8, 16 or any unhandled value ends the session.
        /// </summary>
        private class ModuleSession
        {
            public int Address;
            public string Hang;
            public byte MatchId;
            public List<int> Kenh = new List<int>();
            public int KenhI;
            /// <summary>
            /// Set to the channel of the first answer received. While it stays -1, a timeout at
            /// step 1 may move on to the next entry in Kenh.
            /// </summary>
            public int KenhChot = -1;
            public int Buoc;
            public double DeadlineTime;
            public bool MoRong;
            /// <summary>
            /// Set at step 5 so that step 7, after the default session is restored, continues with
            /// the legacy reads at step 10 instead of finishing.
            /// </summary>
            public bool LegacyAfterClose;
            public List<DeviceRecord> Legacy = new List<DeviceRecord>();
            /// <summary>
            /// Position in Legacy for the per-entry detail reads at steps 14 and 15; it is capped
            /// at 64 entries.
            /// </summary>
            public int DetailIndex;
            public byte[] RxBuffer;
            /// <summary>
            /// Reassembly state for a multi-frame answer: bytes stored so far and the next expected
            /// sequence number. RxDang is true only while a reassembly is in progress.
            /// </summary>
            public int RxCount, RxSequence;
            public bool RxDang;
            /// <summary>
            /// Notes collected during the session and logged as one line by FinishSession.
            /// </summary>
            public List<string> LogLines = new List<string>();
            /// <summary>
            /// Channel for the next request: the locked channel if it is positive, otherwise the
            /// current candidate (index clamped to the list), otherwise 1.
            /// </summary>
            public int KenhDung
            {
                get
                {
                    if (KenhChot > 0) return KenhChot;
                    return Kenh.Count > 0 ? Kenh[Math.Min(KenhI, Kenh.Count - 1)] : 1;
                }
            }
        }

        /// <summary>
        /// Seconds before the first cycle may start and between cycle starts; Poll compares them
        /// against its own now argument.
        /// </summary>
        public const double StartDelaySeconds = 12;
        public const double CycleSeconds = 180;
        /// <summary>
        /// Minimum gap between any two sends, shared by all sessions, and the normal wait for an
        /// answer.
        /// </summary>
        private const double CACH_GUI_S = 0.03;
        private const double CHO_S = 1;
        /// <summary>
        /// Deadline after a 0x78 negative answer, which asks for more time instead of giving a
        /// result.
        /// </summary>
        private const double CHO_78_S = 6;

        /// <summary>
        /// Sessions waiting in the current cycle. _v is the session being driven, or null between
        /// sessions.
        /// </summary>
        private readonly Queue<ModuleSession> _hang = new Queue<ModuleSession>();
        private ModuleSession _v;
        /// <summary>
        /// Earliest time the next cycle may start. _guiCuoi starts at -10 so the first send is
        /// never held back by the gap.
        /// </summary>
        private double _lucToi = StartDelaySeconds;
        private double _guiCuoi = -10;
        /// <summary>
        /// Guards _ma, _ket and _hangCua. Session fields and _v are changed without it.
        /// </summary>
        private readonly object _khoa = new object();

        /// <summary>
        /// Number of cycles started and number of requests sent.
        /// </summary>
        public int SoLuot, RequestCount;
        /// <summary>
        /// Makes the no-modules message appear only once per instance, because it is never cleared.
        /// </summary>
        private bool _daBaoRong;
        /// <summary>
        /// With AutoMx alone (Enabled false), only the legacy maker at address 0 is scanned.
        /// Enabled is static, so it applies to every instance.
        /// </summary>
        public bool AutoMx;
        public static bool Enabled;

        /// <summary>
        /// Per address: the parsed codes, the result text, and the maker string. A new cycle clears
        /// the codes and sets the result to pending.
        /// </summary>
        private readonly Dictionary<int, List<DeviceRecord>> _ma = new Dictionary<int, List<DeviceRecord>>();
        private readonly Dictionary<int, string> _ket = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _hangCua = new Dictionary<int, string>();

        /// <summary>
        /// Defaults to a no-op, so logging calls need no null check.
        /// </summary>
        public Action<string> Log = m => { };

        /// <summary>
        /// Lets the next Poll start a cycle at once, but only when no session is active or queued.
        /// </summary>
        public void ResetCycleIfIdle()
        {
            if (_v == null && _hang.Count == 0)
            {
                _lucToi = 0;
            }
        }

        /// <summary>
        /// Adapts a DiagnosticsRecorder into the device list Poll expects. The lambda runs only
        /// when Poll starts a new cycle.
        /// </summary>
        public void PollWithSource(double now, DiagnosticsRecorder source, AdapterTools.ChannelTracker channels, TextSink send)
        {
            var giai = source;
            if ((!Enabled && !AutoMx) || giai == null || send == null) return;
            Poll(now, () =>
            {
                var devices = new List<KeyValuePair<int, string>>();
                foreach (int address in giai.GetSourceAddresses()) devices.Add(new KeyValuePair<int, string>(address, giai.GetDeviceName(address)));
                return devices;
            }, channels, send);
        }

        /// <summary>
        /// Called repeatedly. It starts a cycle when due, takes the next queued session, and
        /// performs at most one step for the current session per call.
        /// </summary>
        public void Poll(double now, Func<List<KeyValuePair<int, string>>> getDevices, AdapterTools.ChannelTracker channels, TextSink send)
        {
            if ((!Enabled && !AutoMx) || getDevices == null || send == null) return;
            if (_v == null)
            {
                if (_hang.Count == 0)
                {
                    // The cycle time moves forward before the device list is read, so a cycle that
                    // finds no modules still waits a full CycleSeconds before the next try.
                    if (now < _lucToi) return;
                    _lucToi = now + CycleSeconds;
                    var labels = new List<string>();
                    foreach (KeyValuePair<int, string> entry in getDevices())
                    {
                        int sa = entry.Key;
                        string hang = entry.Value;
                        // Without Enabled, every device except the legacy maker at address 0 is
                        // skipped.
                        if (!Enabled && !(hang == Resources.UiText.LegacyMaker() && sa == 0)) continue;
                        // Devices with no special code are not scanned. The code becomes MatchId,
                        // the last byte of both code-read requests.
                        byte? mat = RecordFormatter.GetSpecialCode(hang, sa);
                        if (!mat.HasValue) continue;
                        var newSession = new ModuleSession { Address = sa, Hang = hang, MatchId = mat.Value };
                        lock (_khoa) { _ma.Remove(sa); _ket[sa] = Resources.UiText.PendingResult(); _hangCua[sa] = hang; }
                        // Candidate channels are tried in order: the dominant channel first, then
                        // the others without duplicates, with channel 1 as the fallback when none
                        // are known.
                        if (channels != null)
                        {
                            int kenh = channels.GetDominantChannel(sa);
                            newSession.Kenh.Add(kenh);
                            foreach (int other in channels.GetChannelsForPgn(sa)) if (!newSession.Kenh.Contains(other)) newSession.Kenh.Add(other);
                        }
                        if (newSession.Kenh.Count == 0) newSession.Kenh.Add(1);
                        _hang.Enqueue(newSession);
                        labels.Add(Resources.UiText.AddressPrefix() + sa.ToString(Resources.UiText.HexFormat()) + Resources.UiText.Separator() + LevelCatalog.GetLevelLabel(hang));
                    }
                    // No module qualified, so nothing is logged as a cycle and SoLuot is not
                    // incremented.
                    if (_hang.Count == 0)
                    {
                        if (!_daBaoRong) Log(Resources.UiText.NoModulesMessage());
                        _daBaoRong = true;
                        return;
                    }
                    SoLuot++;
                    Log(Resources.UiText.CycleStartMessage() + SoLuot.ToString() + Resources.UiText.ColonSeparator() + string.Join(Resources.UiText.ListSeparator(), labels.ToArray()));
                }
                // The dequeued session's first request goes out in this same call.
                _v = _hang.Dequeue();
                _v.Buoc = 0;
            }

            var session = _v;
            switch (session.Buoc)
            {
                // Steps 0 and 4 send the same code read (0x19 0x02 with MatchId): step 0 in the
                // current session, step 4 after step 2 has requested the extended session (0x10
                // 0x03). Step 6 restores the default session (0x10 0x01).
                case 0: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x19, 0x02, session.MatchId }), Resources.UiText.ReadDtcPrefix() + session.MatchId.ToString(Resources.UiText.HexFormat()) + Resources.UiText.ReadDtcFirstSuffix()); break;
                case 2: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x10, 0x03 }), Resources.UiText.ExtendedSessionLabel()); break;
                case 4: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x19, 0x02, session.MatchId }), Resources.UiText.ReadDtcPrefix() + session.MatchId.ToString(Resources.UiText.HexFormat()) + Resources.UiText.ReadDtcExtendedSuffix()); break;
                case 6: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x10, 0x01 }), Resources.UiText.DefaultSessionLabel()); break;
                // Legacy path for the legacy maker at address 0: read all stored codes (0x17
                // 0xFF), then 0x17 0x03, whose results are merged into the same list.
                case 10: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x17, 0xFF }), Resources.UiText.ReadAllLegacyLabel()); break;
                case 12: SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x17, 0x03 }), Resources.UiText.ReadActiveLegacyLabel()); break;
                // Once DetailIndex reaches min(64, Legacy.Count), the legacy list is stored and
                // the session ends. Otherwise it reads details for the entry's two code bytes with
                // 0x22.
                case 14: if (session.DetailIndex >= Math.Min(64, session.Legacy.Count)) { StoreLegacyEntries(session); session.Buoc = 16; FinishSession(session); break; } { DeviceRecord entry = session.Legacy[session.DetailIndex]; SendRequest(session, now, send, RecordFormatter.BuildPacket(new byte[] { 0x22, entry.ByteOne, entry.ByteTwo }), Resources.UiText.ReadLegacyDetailLabel()); } break;
                // Waiting steps only check the deadline; answers arrive through ProcessResponse.
                case 1: case 3: case 5: case 7: case 11: case 13: case 15:
                    if (now > session.DeadlineTime) { HandleTimeout(session, now); break; }
                    break;
                // Steps 8, 9, 16 and any other value end the session, so the next Poll takes the
                // next queued one.
                default:
                    FinishSession(session);
                    break;
            }
        }

        /// <summary>
        /// Sends the request for the current even step and moves to the following odd step with a
        /// fresh deadline.
        /// </summary>
        private void SendRequest(ModuleSession session, double now, TextSink send, byte[] payload, string label)
        {
            // If sent too soon after the previous send, it returns without changing the step, so
            // the next Poll call retries.
            if (now - _guiCuoi < CACH_GUI_S) return;
            _guiCuoi = now;
            session.RxDang = false;
            int channel = session.KenhDung;
            // The step advances before sending, so a failed or throwing send is followed by the
            // normal timeout handling, not an immediate retry.
            session.Buoc++;
            session.DeadlineTime = now + CHO_S;
            RequestCount++;
            Log(Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.ChannelLabel() + channel.ToString() + Resources.UiText.DetailSeparator() + label);
            bool ok;
            try { ok = send((byte)session.Address, channel, payload); }
            catch (Exception ex) { ok = false; Log(Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.SendErrorText() + ex.Message); }
            if (!ok) Log(Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.SendFailedText());
        }

        /// <summary>
        /// Chooses the next step when a waiting step passes its deadline without a usable answer.
        /// Legacy steps are checked first.
        /// </summary>
        private void HandleTimeout(ModuleSession session, double now)
        {
            string tien = Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.Separator();
            // No answer to the full legacy read ends the session.
            if (session.Buoc == 11)
            {
                SetResult(session, Resources.UiText.LegacyTimeoutResult()); session.Buoc = 16; FinishSession(session); return;
            }
            // No answer to 0x17 0x03 keeps the codes from the first legacy read and goes on to the
            // detail reads.
            if (session.Buoc == 13)
            {
                StoreLegacyEntries(session); SetResult(session, Resources.UiText.LegacyPartialResult()); session.Buoc = 14; return;
            }
            // A missing detail answer skips that entry.
            if (session.Buoc == 15)
            {
                session.DetailIndex++; session.Buoc = 14; return;
            }
            switch (session.Buoc)
            {
                // Tries the next channel only while no channel is locked. For example, with Kenh
                // [3, 1], a timeout on 3 retries step 0 on 1, and a second timeout moves to the
                // extended-session request.
                case 1:
                    if (session.KenhChot < 0 && session.KenhI + 1 < session.Kenh.Count)
                    {
                        session.KenhI++;
                        Log(tien + Resources.UiText.NoAnswerAfterText() + CHO_S.ToString() + Resources.UiText.TryingChannelText() + session.KenhDung.ToString());
                        session.Buoc = 0;
                    }
                    else { Log(tien + Resources.UiText.NoAnswerAnyChannelText()); session.LogLines.Add(Resources.UiText.NoAnswerNote()); session.Buoc = 2; }
                    break;
                // The legacy read is reached only for the legacy maker at address 0. Every other
                // module finishes here.
                case 3:
                    session.LogLines.Add(Resources.UiText.ExtendedNoAnswerNote());
                    SetResult(session, Resources.UiText.ExtendedNoAnswerResult());
                    if (session.Hang == Resources.UiText.LegacyMaker() && session.Address == 0) session.Buoc = 10; else { session.Buoc = 8; FinishSession(session); }
                    break;
                // The default session is still restored at step 6 before the legacy reads.
                case 5:
                    session.LogLines.Add(Resources.UiText.SecondReadNoAnswerNote());
                    session.LegacyAfterClose = session.Hang == Resources.UiText.LegacyMaker() && session.Address == 0;
                    SetResult(session, Resources.UiText.SecondReadNoAnswerResult()); session.Buoc = 6; break;
                // Even without confirmation of the close, MoRong is cleared and the flow
                // continues.
                case 7:
                    Log(tien + Resources.UiText.CloseNoAnswerText()); session.MoRong = false;
                    if (session.LegacyAfterClose) { session.Buoc = 10; }
                    else { session.Buoc = 8; FinishSession(session); }
                    break;
            }
        }

        /// <summary>
        /// Accepts a received frame for the current session and either hands a complete message to
        /// HandleMessage or continues a reassembly.
        /// </summary>
        public void ProcessResponse(FrameRecord frame, byte[] data, Func<int, int> getOwnAddress, TextSink send, double now)
        {
            // Only frames with PGN 0xDA00 and at least one byte past the offset are considered.
            if ((!Enabled && !AutoMx) || _v == null || frame == null || frame.ParameterGroupNumber != 0xDA00 || frame.Len < 1) return;
            ModuleSession st = _v;
            if (frame.SourceAddress != st.Address) return;
            // When getOwnAddress is supplied, the frame must be addressed to this tool's address
            // on the frame's channel.
            if (getOwnAddress != null && frame.DestinationAddress != getOwnAddress(frame.Kenh)) return;
            // Frames arriving while a request is being prepared (even steps) are dropped.
            if (st.Buoc != 1 && st.Buoc != 3 && st.Buoc != 5 && st.Buoc != 7 && st.Buoc != 11 && st.Buoc != 13 && st.Buoc != 15) return;
            int off = frame.Off;
            // High nibble of the first byte selects the frame kind: 0 single frame, 1 first frame,
            // 2 consecutive frame.
            int t = data[off] >> 4;
            if (t == 0)
            {
                int co = data[off] & 0x0F;
                // Single frame: the low nibble is the payload length, from 1 to 7, and the frame
                // must hold that many bytes.
                if (co < 1 || co > 7 || frame.Len < 1 + co) return;
                byte[] tria = new byte[co];
                Buffer.BlockCopy(data, off + 1, tria, 0, co);
                HandleMessage(st, tria, frame.Kenh, now);
                return;
            }
            if (t == 1 && frame.Len >= 8)
            {
                // First frame: a 12-bit total length. Values below 8 would fit a single frame and
                // are ignored.
                int tong = ((data[off] & 0x0F) << 8) | data[off + 1];
                if (tong < 8 || tong > 4095) return;
                st.RxBuffer = new byte[tong];
                // The first frame carries the first 6 payload bytes. Sequence numbers for the
                // following frames start at 1.
                st.RxCount = Math.Min(6, tong);
                Buffer.BlockCopy(data, off + 2, st.RxBuffer, 0, st.RxCount);
                st.RxSequence = 1; st.RxDang = true; st.KenhChot = frame.Kenh;
                // A flow-control packet goes back on the same channel so the module sends the
                // rest. A send error is only logged.
                try { send((byte)st.Address, frame.Kenh, RecordFormatter.CreateEmptyPacket()); }
                catch (Exception ex) { Log(Resources.UiText.ScanLogPrefix() + st.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.FlowControlErrorText() + ex.Message); }
                // Each part pushes the deadline to at least now + 1 s, so long answers are not cut
                // off by the original request deadline.
                st.DeadlineTime = Math.Max(st.DeadlineTime, now + CHO_S);
                return;
            }
            if (t == 2 && st.RxDang)
            {
                int sn = data[off] & 0x0F;
                // Sequence numbers are compared modulo 16, so after 15 the expected value wraps to
                // 0. A mismatch abandons the reassembly, and the step then ends through its
                // timeout.
                if (sn != (st.RxSequence & 0x0F))
                {
                    Log(Resources.UiText.ScanLogPrefix() + st.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.SequenceMismatchText() + sn.ToString() + Resources.UiText.ExpectedText() + (st.RxSequence & 0x0F).ToString() + Resources.UiText.SequenceMismatchSuffix());
                    st.RxDang = false; return;
                }
                st.RxSequence++;
                // At most 7 bytes per frame, trimmed to what is still missing. For example, total
                // 20 arrives as 6 + 7 + 7 over three frames.
                int n = Math.Min(7, Math.Min(frame.Len - 1, st.RxBuffer.Length - st.RxCount));
                Buffer.BlockCopy(data, off + 1, st.RxBuffer, st.RxCount, n); st.RxCount += n;
                st.DeadlineTime = Math.Max(st.DeadlineTime, now + CHO_S);
                if (st.RxCount >= st.RxBuffer.Length) { st.RxDang = false; HandleMessage(st, st.RxBuffer, frame.Kenh, now); }
            }
        }

        /// <summary>
        /// Interprets one complete answer according to the waiting step and chooses the next step.
        /// </summary>
        private void HandleMessage(ModuleSession session, byte[] payload, int channel, double now)
        {
            string prefix = Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.Separator();
            // Any answer locks the session onto the channel it came from, which stops channel
            // rotation at step 1.
            session.KenhChot = channel;

            // Steps 11, 13 and 15 wait for legacy answers, which have their own formats.
            if (session.Buoc == 11 || session.Buoc == 13 || session.Buoc == 15) { HandleLegacyMessage(session, payload, now); return; }

            // 0x7F is a negative answer: byte 1 is the rejected service and byte 2 the reason.
            if (payload.Length >= 3 && payload[0] == 0x7F)
            {
                byte phu = payload[2];
                // 0x78 only extends the deadline to 6 s and keeps the step, so the real answer can
                // still arrive.
                if (phu == 0x78) { session.DeadlineTime = now + CHO_78_S; Log(prefix + Resources.UiText.NegativeResponseText() + payload[1].ToString(Resources.UiText.HexFormat()) + Resources.UiText.ResponsePendingText() + CHO_78_S.ToString() + Resources.UiText.SecondsSuffix()); return; }
                string myPhu = RecordFormatter.DescribeType(phu);
                Log(prefix + Resources.UiText.NegativeResponseText() + payload[1].ToString(Resources.UiText.HexFormat()) + Resources.UiText.Separator() + phu.ToString(Resources.UiText.HexFormat()) + Resources.UiText.DescriptionOpen() + myPhu + Resources.UiText.CloseParen());
                switch (session.Buoc)
                {
                    // At step 1, reason 0x33 ends the session. Any other reason goes on to the
                    // extended-session attempt.
                    case 1: session.LogLines.Add(Resources.UiText.FirstReadRejectedNote() + myPhu); if (phu == 0x33) { SetResult(session, Resources.UiText.NotSupportedResult()); session.Buoc = 8; FinishSession(session); } else session.Buoc = 2; break;
                    case 3: session.LogLines.Add(Resources.UiText.ExtendedRejectedNote() + myPhu); SetResult(session, Resources.UiText.ExtendedRejectedResult() + myPhu + Resources.UiText.CloseParen());
                        // Legacy reads follow only for the legacy maker at address 0, and only if
                        // the reason was not 0x33.
                        if (session.Hang == Resources.UiText.LegacyMaker() && session.Address == 0 && phu != 0x33) session.Buoc = 10; else { session.Buoc = 8; FinishSession(session); }
                        break;
                    case 5:
                        session.LogLines.Add(Resources.UiText.SecondReadRejectedNote() + myPhu);
                        // After a rejected second read, the default session is still restored at
                        // step 6. LegacyAfterClose decides what happens after step 7.
                        session.LegacyAfterClose = session.Hang == Resources.UiText.LegacyMaker() && session.Address == 0 && phu != 0x33;
                        SetResult(session, phu == 0x33 ? Resources.UiText.SecondReadNotSupportedResult() : Resources.UiText.SecondReadRejectedResult() + myPhu + Resources.UiText.CloseParen());
                        session.Buoc = 6; break;
                    case 7:
                        session.MoRong = false;
                        if (session.LegacyAfterClose) { session.Buoc = 10; }
                        else { session.Buoc = 8; FinishSession(session); }
                        break;
                }
                return;
            }

            // Positive answers by step. A payload that does not match leaves the step unchanged,
            // so the deadline still applies.
            switch (session.Buoc)
            {
                case 1:
                case 5:
                    // A code-read answer is 0x59 0x02, a mask byte, then 4 bytes per code. For
                    // example, 11 bytes hold 2 codes and 10 bytes are rejected.
                    if (payload.Length >= 3 && payload[0] == 0x59 && payload[1] == 2 && (payload.Length - 3) % 4 == 0)
                    {
                        List<DeviceRecord> ds = RecordFormatter.ParseRecords(payload, session.Address, session.Hang);
                        lock (_khoa) { _ma[session.Address] = ds; _hangCua[session.Address] = session.Hang; }
                        var tenMa = new List<string>();
                        foreach (DeviceRecord x in ds) tenMa.Add(x.Code + Resources.UiText.StatusSeparator() + x.Status.ToString(Resources.UiText.HexFormat()));
                        Log(prefix + Resources.UiText.DtcResponseText() + payload[2].ToString(Resources.UiText.HexFormat()) + Resources.UiText.ColonSeparator() + ds.Count.ToString() + Resources.UiText.CodesSuffix()
                            + (ds.Count > 0 ? Resources.UiText.ListOpen() + string.Join(Resources.UiText.Separator(), tenMa.ToArray()) + Resources.UiText.ListClose() : Resources.UiText.Empty2())
                            + Resources.UiText.ReadKindText() + (session.Buoc == 1 ? Resources.UiText.FirstReadName() : Resources.UiText.ExtendedReadName()) + Resources.UiText.OnChannelText() + channel.ToString() + Resources.UiText.CloseParen());
                        session.LogLines.Add(Resources.UiText.ReadNote() + (session.Buoc == 1 ? Resources.UiText.FirstReadName() : Resources.UiText.ExtendedReadName()) + Resources.UiText.ColonSeparator() + ds.Count.ToString() + Resources.UiText.CodesSuffix());
                        SetResult(session, Resources.UiText.FoundResultPrefix() + ds.Count.ToString() + Resources.UiText.FoundResultMiddle() + (session.Buoc == 1 ? Resources.UiText.FirstReadName() : Resources.UiText.ExtendedReadName()) + Resources.UiText.OnChannelText() + channel.ToString() + Resources.UiText.CloseParen());
                        // A successful first read ends the session. A successful second read first
                        // restores the default session.
                        if (session.Buoc == 1) { session.Buoc = 8; FinishSession(session); } else { session.Buoc = 6; }
                    }
                    else Log(prefix + Resources.UiText.UnexpectedResponseText() + RecordFormatter.FormatBytes(payload, 16));
                    break;
                // 0x50 0x03 confirms the extended session. MoRong marks it open so
                // StopExtendedSession can close it.
                case 3:
                    if (payload.Length >= 2 && payload[0] == 0x50 && payload[1] == 3) { session.MoRong = true; Log(prefix + Resources.UiText.ExtendedOpenedText()); session.Buoc = 4; }
                    else Log(prefix + Resources.UiText.UnexpectedExtendedText() + RecordFormatter.FormatBytes(payload, 16));
                    break;
                // Any answer other than 0x50 0x01 at step 7 is ignored without a log entry.
                case 7:
                    if (payload.Length >= 2 && payload[0] == 0x50 && payload[1] == 1)
                    {
                        session.MoRong = false;
                        if (session.LegacyAfterClose) { session.Buoc = 10; }
                        else { Log(prefix + Resources.UiText.SessionClosedText()); session.Buoc = 8; FinishSession(session); }
                    }
                    break;
            }
        }

        /// <summary>
        /// Parses a 0x57 answer: a leading 0x57 byte, a second byte that is not read, then 3-byte
        /// groups of a 16-bit code and a status byte. It returns null when the layout or any status
        /// is invalid.
        /// </summary>
        public static List<DeviceRecord> ParseLegacyEntries(byte[] data, int address)
        {
            if (data == null || data.Length < 2 || data[0] != 0x57 || (data.Length - 2) % 3 != 0) return null;
            var ds = new List<DeviceRecord>();
            // A 2-byte answer passes the checks and gives an empty list, not null.
            for (int i = 2; i < data.Length; i += 3)
            {
                int code = (data[i] << 8) | data[i + 1];
                if (code == 0) continue;
                // Codes of zero are skipped. Any status other than 0x20 or 0x40 rejects the whole
                // answer.
                if (data[i + 2] != 0x20 && data[i + 2] != 0x40) return null;
                // The top 2 bits select a letter from DtcLetters and the low 14 bits give the
                // number. For example, 0x4123 gives index 1 and the number 0x123 (291), formatted
                // with CodeNumberFormat.
                string ban = Resources.UiText.DtcLetters()[code >> 14] + (code & 0x3FFF).ToString(Resources.UiText.CodeNumberFormat(), System.Globalization.CultureInfo.InvariantCulture);
                // Status 0x20 is stored as 1 and 0x40 as 8. The code bytes are kept for the later
                // 0x22 detail read.
                var x = new DeviceRecord { Source = address, Hang = Resources.UiText.LegacyMaker(), ByteOne = data[i], ByteTwo = data[i + 1], Status = (byte)(data[i + 2] == 0x20 ? 1 : 8), LegacyMx = true, Code = ban };
                x.Description = LevelCatalog.DescribeCategory(x.Hang, x.Code); ds.Add(x);
            }
            return ds;
        }

        /// <summary>
        /// Publishes a copy of the legacy list, so later merging into session.Legacy does not
        /// change the list already stored.
        /// </summary>
        private void StoreLegacyEntries(ModuleSession session)
        {
            lock (_khoa) { _ma[session.Address] = new List<DeviceRecord>(session.Legacy); _hangCua[session.Address] = session.Hang; }
        }

        /// <summary>
        /// Handles answers at the legacy steps: 11 and 13 expect 0x57 code lists, and 15 expects a
        /// 0x62 detail answer.
        /// </summary>
        private void HandleLegacyMessage(ModuleSession session, byte[] payload, double now)
        {
            // Negative answers count only when they name the service just requested, 0x22 at step
            // 15 and 0x17 otherwise.
            byte kyVong = session.Buoc == 15 ? (byte)0x22 : (byte)0x17;
            if (payload.Length >= 3 && payload[0] == 0x7F)
            {
                if (payload[1] != kyVong) return;
                if (payload[2] == 0x78) { session.DeadlineTime = now + CHO_78_S; return; }
                // A rejected detail read skips that entry. A rejected 0x17 0x03 keeps the first
                // list. A rejected full read ends the session.
                if (session.Buoc == 15) { session.DetailIndex++; session.Buoc = 14; return; }
                if (session.Buoc == 13) { StoreLegacyEntries(session); SetResult(session, Resources.UiText.LegacyNoActiveResult()); session.Buoc = 14; return; }
                SetResult(session, Resources.UiText.LegacyRejectedResult() + payload[2].ToString(Resources.UiText.HexFormat()));
                session.Buoc = 16; FinishSession(session); return;
            }

            if (session.Buoc == 15)
            {
                DeviceRecord hg = session.Legacy[session.DetailIndex];
                // The detail answer must echo the requested code bytes. A mismatch is ignored and
                // the step ends through its timeout.
                if (payload.Length < 5 || payload[0] != 0x62 || payload[1] != hg.ByteOne || payload[2] != hg.ByteTwo) return;
                hg.Count = payload[4]; session.DetailIndex++; session.Buoc = 14; return;
            }

            // An invalid list is ignored and the step ends through its timeout.
            List<DeviceRecord> doc = ParseLegacyEntries(payload, session.Address);
            if (doc == null) return;
            foreach (DeviceRecord moi in doc)
            {
                // Codes are merged by text. A repeated code only takes the new status when that
                // status has the flag IsFlagSet checks.
                DeviceRecord cu = session.Legacy.Find(x => x.Code == moi.Code);
                if (cu == null) session.Legacy.Add(moi);
                else if (RecordFormatter.IsFlagSet(moi.Status)) cu.Status = moi.Status;
            }
            // After the full read, 0x17 0x03 follows. After that read, the merged list is stored
            // and the detail reads begin.
            if (session.Buoc == 11) session.Buoc = 12;
            else { StoreLegacyEntries(session); SetResult(session, Resources.UiText.LegacyFoundPrefix() + session.Legacy.Count.ToString() + Resources.UiText.LegacyFoundSuffix()); session.Buoc = 14; }
        }

        /// <summary>
        /// Adds the results to an existing HTML file and also writes them as a JSON file in the
        /// same folder.
        /// </summary>
        public void ExportReport(string path)
        {
            // Nothing is created when the file is missing, and nothing is written when there are
            // neither codes nor results.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            List<DeviceRecord> ds = CollectAllEntries();
            string tomTat = BuildStatusText();
            if (ds.Count == 0 && tomTat.Length == 0) return;

            // Escapes XML-special characters, with a null value treated as Empty2.
            Func<string, string> cao = m => System.Security.SecurityElement.Escape(m ?? Resources.UiText.Empty2());
            var sb = new StringBuilder(Resources.UiText.HtmlSectionStart()); sb.Append(cao(tomTat)).Append(Resources.UiText.HtmlTableStart());
            var jsonDong = new List<Dictionary<string, object>>();
            foreach (DeviceRecord x in ds)
            {
                string tinh = RecordFormatter.IsFlagSet(x.Status) ? Resources.UiText.ActiveState() : Resources.UiText.StoredState();
                sb.Append(Resources.UiText.HtmlRowStart()).Append(x.Source.ToString(Resources.UiText.HexFormat())).Append(Resources.UiText.HtmlCellSeparator()).Append(cao(x.Code)).Append(Resources.UiText.HtmlCellSeparator()).Append(tinh).Append(Resources.UiText.HtmlCellSeparator()).Append(x.Count < 0 ? Resources.UiText.NotAvailable() : x.Count.ToString()).Append(Resources.UiText.HtmlCellSeparator()).Append(cao(x.Description)).Append(Resources.UiText.HtmlRowEnd());
                jsonDong.Add(new Dictionary<string, object> {
                    { Resources.UiText.JsonSourceKey(), x.Source }, { Resources.UiText.JsonCodeKey(), x.Code }, { Resources.UiText.JsonStateKey(), tinh },
                    { Resources.UiText.JsonCountKey(), x.Count < 0 ? null : (object)x.Count }, { Resources.UiText.JsonProtocolKey(), x.LegacyMx ? Resources.UiText.LegacyProtocolName() : Resources.UiText.UdsProtocolName() }
                });
            }
            sb.Append(Resources.UiText.HtmlSectionEnd());

            string noi = System.IO.File.ReadAllText(path);
            // The section goes before the last body end tag (matched without regard to case), or
            // at the end if there is none.
            int viTri = noi.LastIndexOf(Resources.UiText.HtmlBodyEnd(), StringComparison.OrdinalIgnoreCase);
            noi = viTri >= 0 ? noi.Insert(viTri, sb.ToString()) : noi + sb.ToString();

            string jsonPhai = global::Rendering.PayloadSerializer.Serialize(new ResultPair<string, List<Dictionary<string, object>>>(tomTat, jsonDong));
            // The JSON copy goes in only where JsonAnchorPattern matches, right after the first
            // match.
            var khop = System.Text.RegularExpressions.Regex.Match(noi, Resources.UiText.JsonAnchorPattern());
            if (khop.Success) noi = noi.Insert(khop.Index + khop.Length, Resources.UiText.JsonPrefix() + jsonPhai + Resources.UiText.JsonSuffix());

            // Both files are written as UTF-8 with a byte-order mark. The JSON is serialized again
            // for the separate file from the same data.
            System.IO.File.WriteAllText(path, noi, new System.Text.UTF8Encoding(true));
            System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), Resources.UiText.JsonFileName()), global::Rendering.PayloadSerializer.Serialize(new ResultPair<string, List<Dictionary<string, object>>>(tomTat, jsonDong)), new System.Text.UTF8Encoding(true));
        }

        /// <summary>
        /// One entry per address with a result, in the dictionary's enumeration order.
        /// </summary>
        public string BuildStatusText()
        {
            lock (_khoa)
            {
                var ds = new List<string>();
                foreach (var kv in _ket) ds.Add(Resources.UiText.AddressPrefix() + kv.Key.ToString(Resources.UiText.HexFormat()) + Resources.UiText.ColonSeparator() + kv.Value);
                return string.Join(Resources.UiText.ResultSeparator(), ds.ToArray());
            }
        }

        private void SetResult(ModuleSession session, string result)
        {
            lock (_khoa) { _ket[session.Address] = result; _hangCua[session.Address] = session.Hang; }
        }

        /// <summary>
        /// Clears _v only if this session is still current, then logs the collected notes.
        /// </summary>
        private void FinishSession(ModuleSession session)
        {
            if (ReferenceEquals(_v, session)) _v = null;
            if (session.LogLines.Count > 0) Log(Resources.UiText.ScanLogPrefix() + session.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.NotesText() + string.Join(Resources.UiText.DetailSeparator(), session.LogLines.ToArray()));
        }

        /// <summary>
        /// If the current session left the extended session open, sends a request for the default
        /// session. Send errors are ignored and MoRong is cleared either way.
        /// </summary>
        public void StopExtendedSession(TextSink send)
        {
            ModuleSession st = _v;
            if (st == null || !st.MoRong || send == null) return;
            try { send((byte)st.Address, st.KenhDung, RecordFormatter.BuildPacket(new byte[] { 0x10, 0x01 })); Log(Resources.UiText.ScanLogPrefix() + st.Address.ToString(Resources.UiText.HexFormat()) + Resources.UiText.SessionClosedOnStopText()); }
            catch { }
            st.MoRong = false;
        }

        /// <summary>
        /// The list is new, but the records in it are the same objects the scanner keeps.
        /// </summary>
        public List<DeviceRecord> CollectAllEntries()
        {
            var ds = new List<DeviceRecord>();
            lock (_khoa) { foreach (var kv in _ma) ds.AddRange(kv.Value); }
            return ds;
        }

        /// <summary>
        /// One line with the cycle count, request count, number of addresses with a result, and
        /// total code count.
        /// </summary>
        public string BuildSummary()
        {
            lock (_khoa)
            {
                int tong = 0; foreach (var kv in _ma) tong += kv.Value.Count;
                return SoLuot + Resources.UiText.SummaryRequestsText() + RequestCount + Resources.UiText.SummaryModulesText() + _ket.Count.ToString() + Resources.UiText.SummaryCodesText() + tong.ToString() + Resources.UiText.CodesSuffix();
            }
        }

        /// <summary>
        /// Writes a fixed-width text report of all codes and per-address results to a file in the
        /// given folder. A write error is only logged.
        /// </summary>
        public void WriteDiagnosticsReport(string folder)
        {
            if ((!Enabled && !AutoMx) || string.IsNullOrEmpty(folder)) return;
            var sb = new StringBuilder();
            List<int> sas; int soMa = 0;
            // Addresses come from _hangCua, sorted, and are snapshotted once. Entries are never
            // removed from _hangCua in this class, so each snapshotted address still has a maker
            // in the later loops.
            lock (_khoa) { sas = new List<int>(_hangCua.Keys); }
            sas.Sort();
            lock (_khoa) { foreach (var kv in _ma) soMa += kv.Value.Count; }
            sb.AppendLine(Resources.UiText.ReportHeaderPrefix() + soMa.ToString() + Resources.UiText.ReportHeaderSuffix());
            sb.AppendLine(Resources.UiText.ReportColumnHeader());
            sb.AppendLine(Resources.UiText.ReportColumnRule());
            // Columns are padded to widths of 7, 16, 12 and 43. A record with an empty description
            // gets a placeholder built from its maker label.
            lock (_khoa)
            {
            foreach (int sa in sas)
            {
                List<DeviceRecord> ds;
                if (_ma.TryGetValue(sa, out ds))
                    foreach (DeviceRecord x in ds) sb.AppendLine((Resources.UiText.AddressPrefix() + sa.ToString(Resources.UiText.HexFormat())).PadRight(7) + LevelCatalog.GetLevelLabel(x.Hang).PadRight(16) + x.Code.PadRight(12) + RecordFormatter.DescribeFlags(x.Status).PadRight(43) + Resources.UiText.Separator() + (x.Description.Length > 0 ? x.Description : Resources.UiText.UnknownDescriptionPrefix() + (LevelCatalog.GetLevelLabel(x.Hang).Length > 0 ? LevelCatalog.GetLevelLabel(x.Hang) : Resources.UiText.UnknownMaker()) + Resources.UiText.UnknownDescriptionSuffix()));
            }

            }
            sb.AppendLine(); sb.AppendLine(Resources.UiText.ReportResultsPrefix() + SoLuot.ToString() + Resources.UiText.ReportResultsSuffix());
            lock (_khoa)
            {
            foreach (int sa in sas)
            {
                string loi; _ket.TryGetValue(sa, out loi);
                // Addresses without a result text show NotScannedText.
                sb.AppendLine(Resources.UiText.ReportModulePrefix() + sa.ToString(Resources.UiText.HexFormat()) + Resources.UiText.Separator() + LevelCatalog.GetLevelLabel(_hangCua[sa]).PadRight(14) + (loi ?? Resources.UiText.NotScannedText()));
            }
            }
            if (sas.Count == 0) sb.AppendLine(Resources.UiText.NoModulesScannedText());
            sb.AppendLine(); sb.AppendLine(Resources.UiText.ReportFooterLine1()); sb.AppendLine(Resources.UiText.ReportFooterLine2()); sb.AppendLine(Resources.UiText.ReportFooterLine3());
            sb.AppendLine(Resources.UiText.ReportFooterLine4()); sb.AppendLine(Resources.UiText.ReportFooterLine5());
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(folder, Resources.UiText.ReportFileName()), sb.ToString(), new System.Text.UTF8Encoding(true)); }
            catch (Exception ex) { Log(Resources.UiText.ReportWriteErrorText() + ex.Message); }
        }
    }
}
