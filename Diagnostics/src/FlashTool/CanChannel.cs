/*
 * CanChannel and SimpleChannel each wrap one client connection on the driver API held by a
 * DeviceConfig, opened by trying candidate protocol strings in order until ClientConnect succeeds.
 * CanChannel.OpenChannels builds one instance per channel number starting at 2 and logs every
 * attempt to NhatKy and the callback. After connecting, it picks a source address and sends claim
 * requests. SendToChannels fans one request out to the base client and the open channels.
 * ReadFrames on either class polls ReadMessage into a caller buffer, parses each frame and updates
 * the counters that BuildReport or BuildSummary later format. A ClientId below zero marks a
 * channel that never opened or has been disposed, and every instance method checks it first.
 */
namespace FlashTool
{
    using UiText = global::Resources.UiText;
    class CanChannel : System.IDisposable
    {
        /// <summary>
        /// Stays -1 unless a connect attempt succeeds, and Dispose sets it back to -1; negative
        /// means "no connection" everywhere in the class.
        /// </summary>
        public short ClientId = -1;
        public string GiaoThuc = UiText.Empty2();
        public int SoKenh;
        public byte SourceAddress;
        /// <summary>
        /// Distinct source addresses seen by ReadFrames; only non-negative parsed addresses are
        /// added.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<int> Sources = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Frame count per parameter group number, only for non-negative parsed values; its Count
        /// is the number of distinct groups shown in BuildReport.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<int, long> PgnCounts = new System.Collections.Generic.Dictionary<int, long>();
        /// <summary>
        /// Log of every connect attempt on this channel; BuildReport joins it when the channel
        /// never opened.
        /// </summary>
        public readonly System.Collections.Generic.List<string> NhatKy = new System.Collections.Generic.List<string>();
        public long Khung;
        global::App.Session.DriverLibrary _api;
        /// <summary>
        /// Per-instance unwrapper passed to every ParseFrameWithClock call on this channel, so its
        /// state follows this connection's frames only.
        /// </summary>
        readonly TimestampUnwrapper _dh = new TimestampUnwrapper();
        int _weight;
        public string Nhan { get { return UiText.aEG() + SoKenh.ToString() + UiText.bY(); } }
        /// <summary>
        /// Always returns a list, possibly empty, and never null; channels whose connect attempts
        /// all failed are still included with ClientId -1 so that the caller can report them.
        /// </summary>
        public static System.Collections.Generic.List<CanChannel> OpenChannels(DeviceConfig aa, System.Action<string> ab)
        {
            System.Collections.Generic.List<CanChannel> ac = new System.Collections.Generic.List<CanChannel>();
            // A missing config or API, or a protocol not starting with UiText.bJ(), yields the
            // empty list before any driver call.
            if (aa == null || aa.Api == null || !aa.ProtocolUsed.StartsWith(UiText.bJ(), System.StringComparison.OrdinalIgnoreCase)) return ac;
            // Clamps the last channel number to 2..3: SoKenhJ1939 of 0 or 1 still opens channel 2,
            // 3 opens channels 2 and 3, and 5 is cut to 3.
            int ad = System.Math.Max(2, System.Math.Min(aa.SoKenhJ1939, 3));
            ab.Invoke(UiText.aEg() + aa.SoKenhJ1939.ToString() + UiText.aEH() + aa.DeviceId.ToString() + UiText.aEh() + (ad >= 3 ? UiText.aEI() : UiText.Empty2()));
            for (int ae = 2; ae <= ad; ae++)
            {
                CanChannel af = new CanChannel { SoKenh = ae, _api = aa.Api, _weight = aa.Vendor.TimestampWeightUs };
                // Four candidate protocol names, each suffixed with the channel number, tried in
                // this order.
                string[] ag = { UiText.aEi() + ae.ToString(), UiText.aEJ() + ae.ToString(), UiText.aEj() + ae.ToString(), UiText.aEK() + ae.ToString() };
                foreach (string aj in ag)
                {
                    short ak;
                    // An exception from connecting is logged and the next candidate is tried.
                    try { ak = aa.Api.ClientConnect.Invoke(System.IntPtr.Zero, (short)aa.DeviceId, aj, 0, 0, 0); }
                    catch (System.Exception al) { af.NhatKy.Add(aj + UiText.aEk() + al.Message); ab.Invoke(UiText.PV() + aj + UiText.aEk() + al.Message); continue; }
                    // An out-of-range return code is treated like a failed connect: its error text
                    // is logged and the next candidate is tried.
                    if (global::App.Session.DriverLibrary.IsOutOfRange(ak)) { string am = aa.Api.GetErrorText(ak); af.NhatKy.Add(aj + UiText.OU() + am); ab.Invoke(UiText.PV() + aj + UiText.OU() + am); continue; }
                    af.ClientId = ak; af.GiaoThuc = aj;
                    af.NhatKy.Add(aj + UiText.aEL() + ak.ToString());
                    ab.Invoke(af.Nhan + aj + UiText.aEL() + ak.ToString());
                    if (aa.Api.SendCommand != null)
                    {
                        // Command 3 with an empty buffer is sent right after connecting; its
                        // result is only logged and never closes the channel.
                        short an = aa.Api.SendCommand.Invoke(3, ak, new byte[0], 0);
                        ab.Invoke(af.Nhan + UiText.aEl() + (global::App.Session.DriverLibrary.IsOutOfRange(an) ? aa.Api.GetErrorText(an) : UiText.aAk()));
                    }
                    // A claim failure is logged, but the channel stays connected with the address
                    // already chosen.
                    af.SourceAddress = AdapterTools.FindFreeAddress(aa.Api, ak, af.Nhan);
                    try { AdapterTools.SendAddressClaimRequests(aa.Api, ak, af.SourceAddress, af.Nhan); }
                    catch (System.Exception ao) { ab.Invoke(af.Nhan + UiText.aEM() + ao.Message); }
                    // Stops at the first candidate that connected, so later names are never tried.
                    break;
                }
                ac.Add(af);
                if (af.ClientId < 0) ab.Invoke(UiText.aEG() + ae.ToString() + UiText.aEm() + ag.Length.ToString() + UiText.aEN());
            }
            return ac;
        }
        public bool SendRequest(uint aa, byte ab)
        {
            if (ClientId < 0) return false;
            return AdapterTools.SendPgnRequestFrom(_api, ClientId, aa, ab, SourceAddress, Nhan);
        }
        public bool SendFrame(int aa, byte ab, byte[] ac)
        {
            if (ClientId < 0) return false;
            return AdapterTools.SendFrameData(_api, ClientId, aa, ab, SourceAddress, ac);
        }
        /// <summary>
        /// Returns true if any single send succeeded. A destination of 255, or no tracker, leaves
        /// the channel list null, meaning "send everywhere". For example, if the tracker returns
        /// [2], only the base client is skipped; an empty list sends on the base client alone.
        /// </summary>
        public static bool SendToChannels(AdapterTools.ChannelTracker aa, global::App.Session.DriverLibrary ab, short ac, System.Collections.Generic.IList<CanChannel> ad, uint ae, byte af)
        {
            bool ag = false;
            System.Collections.Generic.List<int> ah = af == 255 || aa == null ? null : aa.GetChannelsForPgn(af);
            // The base client ac counts as channel 1.
            if (ah == null || ah.Count == 0 || ah.Contains(1)) ag |= AdapterTools.SendPgnRequest(ab, ac, ae, af);
            if (ad != null)
                foreach (CanChannel aj in ad)
                    if (aj.ClientId >= 0 && (ah == null || ah.Contains(aj.SoKenh))) ag |= aj.SendRequest(ae, af);
            return ag;
        }
        /// <summary>
        /// Performs at most ab reads and stops early when ReadMessage returns 0 or less, or throws.
        /// The buffer aa is reused on each read, so the callback must copy any bytes it keeps.
        /// </summary>
        public void ReadFrames(byte[] aa, int ab, System.Action<FrameRecord, byte[], int> ac)
        {
            if (ClientId < 0) return;
            for (int ad = 0; ad < ab; ad++)
            {
                short ae;
                try { ae = _api.ReadMessage.Invoke(ClientId, aa, (short)aa.Length, 0); }
                catch { break; }
                if (ae <= 0) return;
                FrameRecord af = AdapterTools.ParseFrameWithClock(aa, ae, true, false, _weight, _dh);
                af.Kenh = SoKenh;
                Khung++;
                if (af.SourceAddress >= 0) Sources.Add(af.SourceAddress);
                // TryGetValue leaves ag at 0 for an unseen group, so the first frame stores 1.
                if (af.ParameterGroupNumber >= 0) { long ag; PgnCounts.TryGetValue(af.ParameterGroupNumber, out ag); PgnCounts[af.ParameterGroupNumber] = ag + 1; }
                if (ac != null) ac(af, aa, ae);
            }
        }
        /// <summary>
        /// aa is a reference set of sources; the final text picks "no frames" when Khung is 0,
        /// otherwise a match or mismatch text depending on whether this channel saw a non-empty
        /// source set equal to aa.
        /// </summary>
        public string BuildReport(System.Collections.Generic.HashSet<int> aa)
        {
            // A channel that never opened reports only its joined connect log.
            if (ClientId < 0) return UiText.aEn() + SoKenh.ToString() + UiText.aEO() + string.Join(UiText.aEo(), NhatKy.ToArray()) + UiText.w();
            System.Collections.Generic.List<int> ag = new System.Collections.Generic.List<int>(Sources); ag.Sort();
            System.Text.StringBuilder ab = new System.Text.StringBuilder();
            // Addresses are sorted and formatted with the UiText.ie() format string.
            foreach (int ae in ag) ab.Append(UiText.FA() + ae.ToString(UiText.ie()) + UiText.aL());
            bool ac = aa != null && Sources.Count > 0 && Sources.SetEquals(aa);
            return UiText.aEn() + SoKenh.ToString() + UiText.bY() + GiaoThuc + UiText.aEP() + SourceAddress.ToString(UiText.ie()) + UiText.aEp() + Khung.ToString() + UiText.aBd() + PgnCounts.Count.ToString() + UiText.aEQ() + Sources.Count.ToString() + UiText.aEq() + ab.ToString().TrimEnd() + UiText.bu() + (Khung == 0 ? UiText.aES() : (ac ? UiText.aEr() : UiText.aER()));
        }
        /// <summary>
        /// Safe to call twice; a disconnect exception is swallowed so ClientId is still reset.
        /// </summary>
        public void Dispose()
        {
            if (ClientId < 0) return;
            try { _api.ClientDisconnect.Invoke(ClientId); } catch { }
            ClientId = -1;
        }
    }

    /// <summary>
    /// Single-connection variant that counts valid frames and collects the distinct first payload
    /// bytes in Mid.
    /// </summary>
    class SimpleChannel : System.IDisposable
    {
        public short ClientId = -1;
        public string GiaoThuc = UiText.Empty2();
        public readonly System.Collections.Generic.HashSet<int> Mid = new System.Collections.Generic.HashSet<int>();
        public long Khung;
        global::App.Session.DriverLibrary _api;
        readonly TimestampUnwrapper _dh = new TimestampUnwrapper();
        int _weight;
        public static SimpleChannel OpenFirstChannel(DeviceConfig aa, System.Action<string> ab)
        {
            // Returns null without connecting when there is no API, when the device already uses a
            // protocol starting with UiText.bi(), or when the vendor does not list that protocol.
            if (aa == null || aa.Api == null) return null;
            if (aa.ProtocolUsed.StartsWith(UiText.bi(), System.StringComparison.OrdinalIgnoreCase)) return null;
            if (!aa.Vendor.ListsProtocol(UiText.bi())) return null;
            SimpleChannel ac = new SimpleChannel { _api = aa.Api, _weight = aa.Vendor.TimestampWeightUs };
            string[] ad = { UiText.bi(), UiText.aEs() };
            foreach (string af in ad)
            {
                short ag;
                try { ag = aa.Api.ClientConnect.Invoke(System.IntPtr.Zero, (short)aa.DeviceId, af, 0, 0, 0); }
                catch (System.Exception ah) { ab.Invoke(UiText.OH() + af + UiText.aEk() + ah.Message); continue; }
                if (global::App.Session.DriverLibrary.IsOutOfRange(ag)) { ab.Invoke(UiText.OH() + af + UiText.OU() + aa.Api.GetErrorText(ag)); continue; }
                ac.ClientId = ag; ac.GiaoThuc = af;
                ab.Invoke(UiText.OH() + af + UiText.aEL() + ag.ToString() + UiText.aET());
                if (aa.Api.SendCommand != null)
                {
                    short aj = aa.Api.SendCommand.Invoke(3, ag, new byte[0], 0);
                    ab.Invoke(UiText.aEt() + (global::App.Session.DriverLibrary.IsOutOfRange(aj) ? aa.Api.GetErrorText(aj) : UiText.aAk()));
                }
                // Returns on the first candidate that connects.
                return ac;
            }
            ab.Invoke(UiText.aEU());
            // ClientId is set only just before the early return, so reaching this line means every
            // attempt failed and the result is null.
            return ac.ClientId < 0 ? null : ac;
        }
        public void ReadFrames(byte[] aa, int ab, System.Action<FrameRecord, byte[], int> ac)
        {
            if (ClientId < 0) return;
            for (int ad = 0; ad < ab; ad++)
            {
                short ae;
                try { ae = _api.ReadMessage.Invoke(ClientId, aa, (short)aa.Length, 0); }
                catch { break; }
                if (ae <= 0) return;
                FrameRecord af = AdapterTools.ParseFrameWithClock(aa, ae, false, true, _weight, _dh);
                // Only valid frames with at least one payload byte are counted, and the byte at
                // af.Off goes into Mid; invalid frames still reach the callback.
                if (af.IsValid && af.Len >= 1) { Khung++; Mid.Add(aa[af.Off]); }
                if (ac != null) ac(af, aa, ae);
            }
        }
        /// <summary>
        /// Returns false without sending while closed.
        /// </summary>
        public bool RequestPgn(int aa) { return ClientId >= 0 && AdapterTools.SendDiagnosticRequest(_api, ClientId, aa, UiText.OH()); }
        public string BuildSummary()
        {
            if (ClientId < 0) return UiText.aEu();
            System.Collections.Generic.List<int> ae = new System.Collections.Generic.List<int>(Mid); ae.Sort();
            System.Text.StringBuilder aa = new System.Text.StringBuilder();
            foreach (int ac in ae) aa.Append(ac).Append(UiText.aL());
            // The trailing note is added only when no frame was counted.
            return UiText.aEV() + Khung.ToString() + UiText.aax() + Mid.Count.ToString() + UiText.aEv() + aa.ToString().TrimEnd() + UiText.bu() + (Khung == 0 ? UiText.aEW() : UiText.Empty2());
        }
        public void Dispose()
        {
            if (ClientId < 0) return;
            try { _api.ClientDisconnect.Invoke(ClientId); } catch { }
            ClientId = -1;
        }
    }
}
