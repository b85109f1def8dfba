/*
 * Collects per-address statistics from J1939 frames and J1708/J1587 messages, can send
 * identification requests to each address in timed rounds, and outputs the results as snapshots, a
 * text report and a JSON file. Frames enter through ProcessFrame, ProcessFrameOnChannel or
 * ProcessTransportFrame, and each of these creates or updates one EcuRecord per address in a
 * shared dictionary. Every reporting method reads that dictionary later. Requests are driven by
 * repeated TrySendRequest calls with a rising time value; these calls start a round, fill a queue
 * and then drain it at most one frame per call. J1939 addresses 248–255 are stored like any other
 * but are left out of counts, snapshots and request lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Session;
using UiText = Resources.UiText;

namespace FlashTool
{
    /// <summary>
    /// Phân tích bus J1939 / J1708 (J1587): ghi nhận từng thiết bị theo địa chỉ nguồn,
    /// hỏi các PGN định danh theo từng vòng và xuất báo cáo văn bản cùng tệp JSON.
    /// </summary>
    internal class NetworkScanner
    {
        /// <summary>
        /// Minimum gap, in the same seconds as the time passed to TrySendRequest, between two
        /// queued requests. Requests closer together than this are held back until a later call.
        /// </summary>
        private const double CACH_GUI_S = 0.03;

        /// <summary>PGN cần hỏi mỗi thiết bị.</summary>
        public static readonly uint[] RequestPgns = new uint[]
        {
            60928,  // NAME
            65259,  // Component ID
            65242,  // Software ID
            65260,  // VIN
            65229,
            64950,
            54016,  // DM19
            64896,
            65231,
            65236,
            64949,
        };

        /// <summary>
        /// Only these three identification PGNs are checked by FindMissingAcks. The other requested
        /// PGNs are never reported as missing.
        /// </summary>
        private static readonly int[] PGN_HOI_LAI = new int[] { 65259, 65242, 65260 };

        // Mốc thời gian (giây) bắt đầu mỗi vòng hỏi.
        private static readonly double[] MOC_VONG = new double[] { 10d, 45d, 100d };

        /// <summary>
        /// Reassembles multi-part J1587 PID 192 payloads, with chunks grouped by the sending MID.
        /// One instance is kept for the scanner's lifetime, so partial data carries over between
        /// frames.
        /// </summary>
        private readonly PacketCodec.ChunkAssembler _ghep192 = new PacketCodec.ChunkAssembler();

        /// <summary>
        /// Defaults to a no-op, so callers that never assign a logger can still start request
        /// rounds and hit send errors without a null check.
        /// </summary>
        public Action<string> Log = _ => { };

        /// <summary>
        /// One record per source address, created on first sight by HopHoac. Reserved addresses are
        /// kept here too and filtered out by each reader.
        /// </summary>
        private readonly Dictionary<int, EcuRecord> _hop = new Dictionary<int, EcuRecord>();
        /// <summary>
        /// Pending (destination address, PGN) requests. A new round is only queued once this is
        /// empty.
        /// </summary>
        private readonly Queue<KeyValuePair<byte, uint>> _hangHoi = new Queue<KeyValuePair<byte, uint>>();
        /// <summary>
        /// Time of the last request that was sent. A value of -1 means nothing has been sent yet,
        /// so the first queued request is not delayed.
        /// </summary>
        private double _guiCuoi = -1d;

        /// <summary>
        /// Builds one EcuSummary per non-reserved address, sorted by ascending address. PgnCount
        /// adds J1939 PGN and J1587 PID counts. Dm1Source becomes -1 when no DM1 frame was seen.
        /// NAME-derived fields are copied only when a NAME was received.
        /// </summary>
        public List<EcuSummary> BuildSnapshots()
        {
            List<EcuSummary> ds = new List<EcuSummary>();
            foreach (EcuRecord d in _hop.Values)
            {
                if (IsReservedAddress(d.SourceAddress))
                {
                    continue;
                }

                EcuSummary r = new EcuSummary
                {
                    SourceAddress = d.SourceAddress,
                    DisplayName = DescribeNode(d),
                    CoName = d.CoName,
                    Comp = d.Comp,
                    Soft = d.Soft,
                    Cal = d.Cal,
                    Dm1Source = d.Dm1Khung > 0 ? d.Dm1Source : -1,
                    Khung = d.Khung,
                    Kenh = d.Kenh,
                    PgnCount = d.Pgn.Count + d.Pid1587.Count,
                    Uses1708 = d.Uses1708,
                    Source1587 = d.Source1587,
                };

                if (d.CoName)
                {
                    r.Name = d.Name;
                    r.ChucNang = d.ChucNang;
                    r.Mfr = d.Mfr;
                }

                foreach (KeyValuePair<int, int> a in d.Acknowledgements)
                {
                    r.Acknowledgements[a.Key] = a.Value;
                }

                // The device type is resolved from the component ID text before its first '*'. The
                // manufacturer is passed as -1 when no NAME arrived, so lookup relies on that text
                // alone.
                string PhanSa = d.Comp != null ? d.Comp.Split('*')[0] : null;
                r.Hang = TextCatalog.ResolveDeviceType(PhanSa, d.CoName ? d.Mfr : -1);
                foreach (Int32 pgn in d.Pgn.Keys)
                {
                    r.PgnSet.Add(pgn);
                }

                ds.Add(r);
            }
            ds.Sort((a, b) => a.SourceAddress.CompareTo(b.SourceAddress)); // sắp tăng theo Sa
            return ds;
        }

        /// <summary>Các cặp (Sa, PGN) mà thiết bị đã từ chối và chưa từng gửi.</summary>
        public List<KeyValuePair<int, int>> FindMissingAcks()
        {
            List<KeyValuePair<int, int>> r = new List<KeyValuePair<int, int>>();
            foreach (EcuRecord d in _hop.Values)
            {
                if (IsReservedAddress(d.SourceAddress))
                {
                    continue;
                }

                foreach (Int32 pgn in PGN_HOI_LAI)
                {
                    if (d.Acknowledgements.TryGetValue(pgn, out Int32 maXn) && maXn == 3 && !d.Pgn.ContainsKey(pgn))
                    {
                        r.Add(new KeyValuePair<int, int>(d.SourceAddress, pgn));
                    }
                }
            }
            return r;
        }

        public Int32 SoVongDaHoi => _vong;
        public Int32 FramesSent => _daGui;

        private int _vong;
        private int _daGui;

        private bool _nhieuKenh;                        // có khung nào trên kênh 2+
        public IEnumerable<Int32> NodeAddresses => _hop.Keys;           // các đơn vị trên bus

        /// <summary>
        /// J1939 addresses 248–255 are treated as not belonging to real nodes throughout this
        /// class.
        /// </summary>
        public static bool IsReservedAddress(Int32 sa) => sa >= 248 && sa <= 255;
        public int NodeCount        // số đơn vị thực tế
        {
            get { int n = 0; foreach (Int32 sa in _hop.Keys) if (!IsReservedAddress(sa)) n++; return n; }
        }

        /// <summary>
        /// Gets the record for an address, or creates and stores an empty one. As a result, any
        /// accepted frame adds the address to the node list.
        /// </summary>
        private EcuRecord HopHoac(Int32 sa)
        {
            if (!_hop.TryGetValue(sa, out EcuRecord d)) { d = new EcuRecord { SourceAddress = sa }; _hop[sa] = d; }
            return d;
        }

        /// <summary>
        /// Treats the frame as arriving on channel 1.
        /// </summary>
        public void ProcessFrame(Int32 pgn, Int32 sa, byte[] data, Int32 off, Int32 len, Int32 dich)
        {
            ProcessFrameOnChannel(pgn, sa, data, off, len, dich, 1);
        }

        /// <summary>
        /// Records one J1939 frame. Negative PGNs and addresses outside 0–255 are dropped. A
        /// negative destination is counted only in totals, not per destination. A channel outside
        /// 1–8 still counts in Khung but not in the per-channel tally. Any channel above 1 marks
        /// the bus as multi-channel for the report.
        /// </summary>
        public void ProcessFrameOnChannel(Int32 pgn, Int32 sa, byte[] data, Int32 off, Int32 len, Int32 dich, Int32 kenh)
        {
            if (pgn < 0 || sa < 0 || sa > 255)
                return;

            EcuRecord d = HopHoac(sa);
            d.Khung++;
            if (kenh >= 1 && kenh < 9) d.KhungKenh[kenh]++;
            if (kenh > 1) _nhieuKenh = true;

            // TryGetValue leaves n at 0 for a PGN seen for the first time, so the count starts at
            // 1.
            d.Pgn.TryGetValue(pgn, out Int64 n);
            d.Pgn[pgn] = n + 1;
            if (dich >= 0) { d.Dich.TryGetValue(dich, out n); d.Dich[dich] = n + 1; }

            // Khung PGN riêng của hãng (PDU1 0xEF00 và PDU2 0xFF00–0xFFFF).
            if (pgn >= 0xFF00 || (pgn >= 0xEF00 && pgn <= 0xEFFF))
                d.KhungRieng++;

            switch (pgn)
            {
                case 60928:                     // NAME
                    if (len >= 8)
                    {
                        ulong tieuDe = 0;
                        // The eight NAME bytes are packed little-endian into 64 bits. Byte 0
                        // becomes the lowest byte, so bytes 01 02 00 00 00 00 00 00 give 0x0201.
                        // Frames shorter than 8 bytes leave any earlier NAME in place.
                        for (int i = 0; i < 8; i++) tieuDe |= (UInt64)data[off + i] << (8 * i);
                        d.Name = tieuDe;
                        d.CoName = true;
                    }
                    break;
                // Identification text may arrive several times. Ghep keeps the longest non-empty
                // version seen so far.
                case 65259: d.Comp = Ghep(d.Comp, PrintableText(data, off, len)); break;
                case 65242: d.Soft = Ghep(d.Soft, PrintableText(data, off, len)); break;
                case 65260: d.Vin = Ghep(d.Vin, PrintableText(data, off, len)); break;
                // DM19 is stored as hex of at most its first 24 bytes, again keeping the longest
                // string.
                case 54016: d.Dm19 = Ghep(d.Dm19, AdapterTools.ToHexString(data, off, Math.Min(len, 24))); break;
                case 65229: d.Dm4Khung++; break;
                case 64950: d.Dm24Khung++; break;
                case 65226:                    // DM1
                    d.Dm1Khung++;
                    if (len >= 1) d.Dm1Source = data[off];
                    ThemMa(d.Dm1Codes, data, off, len);
                    break;
                case 65227:                    // DM2
                    d.Dm2Khung++;
                    ThemMa(d.Dm2Codes, data, off, len);
                    break;
                case 59392:                    // Acknowledgment
                    // An acknowledgement is kept only when it refers to one of the requested PGNs,
                    // DM1, DM2 or PGN 65253. A later acknowledgement for the same PGN overwrites
                    // the earlier one.
                    if (AdapterTools.TryParseFrameHeader(data, off, len, out Int32 ack, out Int32 pgnXn))
                    {
                        bool can = pgnXn == 65227 || pgnXn == 65226 || pgnXn == 65253;
                        foreach (uint g in RequestPgns)
                            if (g == pgnXn) can = true;
                        if (can)
                            d.Acknowledgements[pgnXn] = ack;
                    }
                    break;
            }
        }

        // ─── J1708 / J1587 ─────────────────────────────────────────────────────────
        public void ProcessTransportFrame(byte[] data, Int32 off, Int32 len)
        {
            if (len < 2) return;
            int mid = data[off];
            int sa = PacketCodec.ToSlotIndex(mid);
            if (IsReservedAddress(sa)) return;
            EcuRecord node = HopHoac(sa);
            node.Uses1708 = true;
            node.Khung++;
            node.Khung1587++;
            PacketCodec.ParseFrames(data, off + 1, len - 1, new PacketCodec.FrameCallback((pid, b, boff, blen) =>
            {
                // PID 254 is skipped unless EntryLog is enabled, so it is neither counted nor
                // processed.
                if (pid == 254 && !EntryLog.Enabled) return;
                XuLyPid(mid, node, pid, b, boff, blen);
            }));
        }

        /// <summary>Xử lý một PID J1587 đã đầy đủ.</summary>
        private void XuLyPid(Int32 mid, EcuRecord d, Int32 pid, byte[] data, Int32 off, Int32 len)
        {
            d.Pid1587.TryGetValue(pid, out Int64 n);
            d.Pid1587[pid] = n + 1;
            switch (pid)
            {
                case 44:
                    if (len >= 1)
                        d.Source1587 = PacketCodec.PackSlotBits(data[off]);
                    break;
                case 194:
                    // Each decoded entry becomes one string in Codes1587. The set removes repeats
                    // of the same code.
                    foreach (PacketCodec.FieldEntry b in PacketCodec.ParseFieldEntries(data, off, len))
                        d.Codes1587.Add((b.IsSidEntry ? UiText.tV() : UiText.tu()) + b.SlotNumber + UiText.bG() + b.SubType + (b.IsCounter ? UiText.aaK() : UiText.Empty2()));
                    break;
                case 192:
                    {
                        // Returns a payload only when the multi-part transfer for this MID is
                        // complete. The inner PID is then processed as if it arrived directly.
                        // Skipping an inner PID of 192 prevents endless recursion. The reassembled
                        // PID is counted as well.
                        byte[] mayGhep = _ghep192.ReassembleChunk(mid, data, off, len, out int pidGhep);
                        if (mayGhep != null && pidGhep >= 0 && pidGhep != 192)
                            XuLyPid(mid, d, pidGhep, mayGhep, 0, mayGhep.Length);
                        break;
                    }
                case 237: d.Vin = Ghep(d.Vin, PrintableText(data, off, len)); break;
                case 234: d.Soft = Ghep(d.Soft, PrintableText(data, off, len)); break;
                case 240: d.Cal = Ghep(d.Cal, PrintableText(data, off, len)); break;
                case 243:
                    // The first byte of PID 243 is skipped, and the rest is treated as component
                    // text.
                    if (len >= 2)
                        d.Comp = Ghep(d.Comp, PrintableText(data, off + 1, len - 1));
                    break;
            }
        }

        /// <summary>Đọc các bản ghi 4 byte SPN/FMI sau 2 byte đèn.</summary>
        private static void ThemMa(HashSet<string> ds, byte[] b, Int32 off, Int32 len)
        {
            if (len < 6) return;
            for (Int32 i = 2; i + 3 < len; i += 4)
            {
                byte x0 = b[off + i], x1 = b[off + i + 1], x2 = b[off + i + 2], x3 = b[off + i + 3];
                Int32 spn = x0 | (x1 << 8) | ((x2 >> 5 & 7) << 16);
                if (spn == 0) continue;
                if (x0 == 0xFF && x1 == 0xFF && x2 == 0xFF && x3 == 0xFF)
                    continue;
                ds.Add(spn + UiText.bG() + (x2 & 0x1F));
            }
        }

        /// <summary>
        /// Returns the new text only if it is non-empty and either nothing is stored or it is
        /// strictly longer. For example, "AB" then "ABC" keeps "ABC", and "ABC" then "XY" keeps
        /// "ABC".
        /// </summary>
        private static String Ghep(String cu, String moi) =>
            !string.IsNullOrEmpty(moi) && (cu == null || moi.Length > cu.Length) ? moi : cu;

        /// <summary>Chỉ giữ ký tự in được.</summary>
        private static string PrintableText(byte[] b, Int32 off, Int32 len)
        {
            StringBuilder s = new StringBuilder();
            for (Int32 i = 0; i < len && off + i < b.Length; i++) { byte c = b[off + i]; s.Append(c >= 0x20 && c < 0x7F ? (char)c : '.'); }
            return s.ToString().Trim().Trim('*', '.', ' ');
        }

        // ─── HỎI ─────────────────────────────────────────────────────────────────

        public void RequestFromBus(double luc, DriverLibrary api, short cid, IList<int> dsSa)
        {
            if (api == null || api.SendMessage == null)
                return;
            TrySendRequest(luc, new AdapterTools.FrameSender((pgn, dich) => AdapterTools.SendPgnRequest(api, cid, pgn, dich)), dsSa);
        }

        /// <summary>
        /// Must be called repeatedly with a rising time. A round starts only when the queue is
        /// empty, fewer than three rounds have run, and the time has reached that round's mark. For
        /// example, a call at 12 s starts round 1 and a call at 50 s can start round 2. Each call
        /// sends at most one queued request.
        /// </summary>
        public void TrySendRequest(double luc, AdapterTools.FrameSender gui, IList<int> dsSa)
        {
            // Requests are sent only while SessionConfig.NghienCuu is set.
            if (!SessionConfig.NghienCuu || gui == null)
                return;

            if (_hangHoi.Count == 0 && _vong < MOC_VONG.Length && luc >= MOC_VONG[_vong])
            {
                _vong++;
                int soMay = 0;
                foreach (int sa in dsSa)
                {
                    // Only addresses 0–247 get requests. Each one adds all 11 PGNs, so 4 addresses
                    // queue 44 requests. If no address qualifies, the round is still counted.
                    if (sa >= 0 && sa < 248)
                    {
                        soMay++;
                        foreach (uint pgn in RequestPgns)
                            _hangHoi.Enqueue(new KeyValuePair<byte, uint>((byte)sa, pgn));
                    }
                }
                Log(UiText.aak() + _vong + UiText.aaL() + (long)luc + UiText.aal() + soMay + UiText.aaM() + RequestPgns.Length + UiText.aam() + 30 + UiText.aaN());
            }

            if (_hangHoi.Count == 0)
                return;
            // Enforces the minimum gap. A call 0.02 s after the last send does nothing, and the
            // request stays queued.
            if (_guiCuoi >= 0d && luc - _guiCuoi < CACH_GUI_S)
                return;

            // The request is removed from the queue and counted before sending. A failed send is
            // logged and not retried.
            KeyValuePair<byte, uint> cau = _hangHoi.Dequeue();
            _guiCuoi = luc;
            _daGui++;
            try
            {
                gui(cau.Value, cau.Key);
            }
            catch (Exception ex)
            {
                Log(UiText.aan() + ex.Message);
            }
        }

        // ─── VIẾT RA ──────────────────────────────────────────────────────────────

        /// <summary>Xuất báo cáo văn bản và tệp JSON vào thư mục.</summary>
        public void WriteReport(String thuMuc, String luc, Byte dest, String ghiChu)
        {
            List<EcuRecord> ds = new List<EcuRecord>(_hop.Values);
            ds.Sort((a, b) => a.SourceAddress.CompareTo(b.SourceAddress));

            Int32 hop = 0, cohang = 0, coDm1 = 0, maDelt = 0;
            foreach (EcuRecord x in ds) if (!IsReservedAddress(x.SourceAddress))
                {
                    hop++;
                    if (x.Uses1708) maDelt++;
                    // A node counts as identified when it has component text, software text or a
                    // NAME.
                    if (x.Comp != null || x.Soft != null || x.CoName) cohang++;
                    if (x.Dm1Khung > 0) coDm1++;
                }

            using (StreamWriter w = new StreamWriter(Path.Combine(thuMuc, UiText.aaO()), false, new UTF8Encoding(true)))
            {
                w.WriteLine(UiText.aao());
                w.WriteLine(new String('-', 78));
                w.WriteLine(UiText.aaP() + luc);
                w.WriteLine(UiText.aap() + hop + UiText.aaQ() + cohang + UiText.aaq() + coDm1 + UiText.aaR() +
                    (maDelt > 0 ? UiText.nb() + maDelt + UiText.aar() : UiText.Empty2()) +
                    (!_nhieuKenh ? UiText.Empty2() : UiText.aaS() + SoKenh() + UiText.aas()));
                w.WriteLine(UiText.aaT() + dest.ToString(UiText.ie()) +
                    (SessionConfig.NghienCuu ? UiText.aaU() + _vong + UiText.pC() + _daGui + UiText.aau() : UiText.aat()));
                if (!String.IsNullOrEmpty(ghiChu))
                    w.WriteLine(ghiChu);
                w.WriteLine();

                w.WriteLine(UiText.aaV());
                w.WriteLine(UiText.aav());
                w.WriteLine();

                foreach (EcuRecord x in ds)
                {
                    // Shows the share of proprietary-PGN frames as a whole percent, truncated. For
                    // example, 37 of 200 frames gives 18.
                    Int32 tyle = x.Khung > 0 ? (Int32)(100.0 * x.KhungRieng / x.Khung) : 0;
                    w.WriteLine(UiText.aaW(), PacketCodec.DescribeSlot(x.SourceAddress), DescribeNode(x),
                        x.Khung.ToString(UiText.HG(), CultureInfo.InvariantCulture), x.Pgn.Count + x.Pid1587.Count, tyle,
                        !_nhieuKenh ? UiText.Empty2() : UiText.aaw() + x.Kenh + KenhKhac(x));
                    if (x.Uses1708)
                        w.WriteLine(UiText.aaX() + x.Khung1587 + UiText.aax() + x.Pid1587.Count + UiText.aaY() +
                                    (x.Source1587 >= 0 ? UiText.aay() + x.Source1587.ToString(UiText.ie()) : UiText.Empty2()) +
                                    (x.Codes1587.Count > 0 ? UiText.aaZ() + String.Join(UiText.aL(), SapXep(x.Codes1587)) + UiText.bu() : UiText.Empty2()));
                    if (x.CoName)
                        w.WriteLine(UiText.aaz(), x.Mfr, TextCatalog.GetStatusText(x.Mfr), x.ChucNang, TextCatalog.GetFunctionText(x.ChucNang),
                                    x.NhomNganh, x.HeThong, x.EcuInst, x.DinhDanh);
                    if (x.Comp != null) w.WriteLine(UiText.aBA() + x.Comp);
                    if (x.Soft != null) w.WriteLine(UiText.aBa() + x.Soft);
                    if (x.Cal  != null) w.WriteLine(UiText.aBB() + x.Cal + UiText.aBb());
                    if (x.Vin  != null) w.WriteLine(UiText.aBC() + x.Vin);
                    if (x.Dm19 != null) w.WriteLine(UiText.aBc() + x.Dm19);
                    if (x.Dm1Khung > 0 || x.Dm2Khung > 0 || x.Dm4Khung > 0 || x.Dm24Khung > 0)
                        w.WriteLine(UiText.aBD() + x.Dm1Khung + UiText.aBd() + x.Dm1Codes.Count + UiText.yy() +
                                    (x.Dm1Source >= 0 ? UiText.aBE() + x.Dm1Source.ToString(UiText.ie()) : UiText.Empty2()) +
                                    (x.Dm1Codes.Count > 0 ? UiText.bU() + String.Join(UiText.aL(), SapXep(x.Dm1Codes)) + UiText.bu() : UiText.Empty2()) +
                                    UiText.aBe() +
                                    (x.Dm2Khung <= 0 ? UiText.Be()
                                        : x.Dm2Khung + UiText.aBd() + x.Dm2Codes.Count + UiText.yy() +
                                          (x.Dm2Codes.Count > 0 ? UiText.bU() + String.Join(UiText.aL(), SapXep(x.Dm2Codes)) + UiText.bu() : UiText.Empty2())) +
                                    (x.Dm4Khung > 0 ? UiText.aBF() + x.Dm4Khung : UiText.Empty2()) +
                                    (x.Dm24Khung > 0 ? UiText.aBf() + x.Dm24Khung : UiText.Empty2()));

                    // The per-PGN request status appears only for non-reserved addresses, and is
                    // skipped for J1708 nodes that never sent a J1939 frame. For each requested
                    // PGN it shows whether a frame was received, the acknowledgement code text, or
                    // a third marker when neither happened.
                    if (x.SourceAddress < 248 && !(x.Uses1708 && x.Pgn.Count == 0))
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (UInt32 g in RequestPgns)
                            sb.Append(g).Append(x.Pgn.ContainsKey((Int32)g)
                                ? UiText.aBg() : x.Acknowledgements.TryGetValue((Int32)g, out Int32 maXn) ? UiText.aL() + Xac(maXn) : UiText.aBG()).Append(UiText.@as());
                        w.WriteLine(UiText.aBH() + sb.ToString().TrimEnd());
                    }
                    if (x.Pgn.Count > 0) w.WriteLine(UiText.aBh() + Top(x, 10));
                    if (x.Pid1587.Count > 0) w.WriteLine(UiText.aBI() + Top1587(x, 10));
                    StringBuilder cot = new StringBuilder();
                    // Destination 0xFF, the J1939 global address, is left out so that only
                    // directed traffic is listed.
                    foreach (KeyValuePair<int, long> y in x.Dich)
                        if (y.Key != 0xFF) cot.Append(UiText.FA()).Append(y.Key.ToString(UiText.ie())).Append(UiText.LT()).Append(y.Value).Append(UiText.aL());
                    if (cot.Length > 0) w.WriteLine(UiText.aBi() + cot.ToString().TrimEnd());
                    w.WriteLine();
                }
            }

            // The JSON is built by hand. A separator is written before every record except the
            // first, and the same pattern is used inside the acknowledgement and PGN maps.
            using (StreamWriter w = new StreamWriter(Path.Combine(thuMuc, UiText.aBJ()), false, new UTF8Encoding(false)))
            {
                w.Write(UiText.aBj() + Json(luc) + UiText.aBK() + dest + UiText.aBk() + (SessionConfig.NghienCuu ? UiText.vh() : UiText.vH()) + UiText.aBL() + _vong + UiText.aBl() + _daGui + UiText.aBM());
                Boolean dau = true;
                foreach (EcuRecord x in ds)
                {
                    if (!dau) w.Write(UiText.uJ());
                    dau = false;
                    // A fixed literal replaces the NAME object when no NAME was received.
                    // Otherwise the NAME fields and the 64-bit NAME value are written.
                    String ten = !x.CoName ? UiText.aBp()
                        : UiText.aBQ() + x.Mfr + UiText.Vb() + Json(TextCatalog.GetStatusText(x.Mfr)) + UiText.aBq() + x.ChucNang + UiText.aBR() + x.NhomNganh +
                          UiText.aBr() + x.HeThong + UiText.aBS() + x.EcuInst + UiText.aBs() + x.DinhDanh + UiText.aBT() + Json(x.Name.ToString(UiText.aBt())) + UiText.vI();
                    w.Write(UiText.aBm() + x.SourceAddress + UiText.aBN() + x.Kenh + UiText.aBn() + x.Khung + UiText.aBO() + x.KhungRieng + UiText.aBo() + Json(DescribeNode(x)) + UiText.aBP() + ten +
                        UiText.aBU() + Json(x.Comp) + UiText.aBu() + Json(x.Soft) + UiText.aBV() + Json(x.Cal) + UiText.aBv() + Json(x.Vin) + UiText.aBW() + Json(x.Dm19) +
                        UiText.aBw() + x.Dm1Khung + UiText.aBX() + x.Dm1Source + UiText.aBx() + JsonMang(x.Dm1Codes) +
                        UiText.aBY() + x.Dm2Khung + UiText.aBy() + JsonMang(x.Dm2Codes) +
                        UiText.aBZ() + x.Dm4Khung + UiText.aBz() + x.Dm24Khung +
                        UiText.abA() + (x.Uses1708 ? UiText.vh() : UiText.vH()) + UiText.aba() + x.Khung1587 + UiText.abB() + x.Source1587 +
                        UiText.abb() + JsonMang(x.Codes1587) + UiText.abC());
                    Boolean x0 = true;
                    foreach (KeyValuePair<int, Int32> n in x.Acknowledgements) { if (!x0) w.Write(UiText.uJ()); x0 = false; w.Write(UiText.ai() + n.Key + UiText.Bm() + n.Value); }
                    w.Write(UiText.abc());
                    x0 = true;
                    foreach (KeyValuePair<int, long> n in x.Pgn) { if (!x0) w.Write(UiText.uJ()); x0 = false; w.Write(UiText.ai() + n.Key + UiText.Bm() + n.Value); }
                    w.Write(UiText.abD());
                }
                w.Write(UiText.vf());
            }
        }

        /// <summary>Tóm tắt số đơn vị trên bus.</summary>
        public String GetSummary()
        {
            Int32 hop = 0, cohang = 0, maDelt = 0;
            foreach (EcuRecord x in _hop.Values) if (!IsReservedAddress(x.SourceAddress))
                {
                    hop++;
                    if (x.Uses1708) maDelt++;
                    if (x.Comp != null || x.Soft != null || x.CoName) cohang++;
                }
            return hop + UiText.abd() + cohang + UiText.abE() + (maDelt > 0 ? UiText.Ol() + maDelt + UiText.abe() : UiText.Empty2());
        }

        /// <summary>Các địa chỉ thực tế trên bus.</summary>
        public HashSet<Int32> GetActiveAddresses()
        {
            HashSet<Int32> r = new HashSet<Int32>();
            foreach (Int32 k in _hop.Keys) if (!IsReservedAddress(k)) r.Add(k);
            return r;
        }

        /// <summary>Các địa chỉ đã gửi khung trên kênh cho trước (1–8).</summary>
        public HashSet<Int32> GetAddressesOnChannel(Int32 kenh)
        {
            HashSet<Int32> r = new HashSet<Int32>();
            if (kenh < 1 || kenh > 8) return r;
            foreach (EcuRecord x in _hop.Values)
                if (x.SourceAddress < 248 && x.KhungKenh[kenh] > 0) r.Add(x.SourceAddress);
            return r;
        }

        /// <summary>
        /// Returns the highest channel, from 2 to 8, on which any node sent a frame, or 1 if no
        /// such frame exists.
        /// </summary>
        private Int32 SoKenh()
        {
            Int32 Kenh = 1;
            foreach (EcuRecord x in _hop.Values)
                for (Int32 c = 2; c < 9; c++)
                    if (x.KhungKenh[c] > 0 && c > Kenh) Kenh = c;
            return Kenh;
        }

        /// <summary>
        /// Lists each channel other than the node's main channel that carried frames, with its
        /// frame count. Returns an empty string when there are none.
        /// </summary>
        private static String KenhKhac(EcuRecord x)
        {
            StringBuilder s = new StringBuilder();
            Int32 kenh = x.Kenh;                       // kênh chính — không nhắc đến
            for (Int32 c = 1; c < 9; c++)
                if (c != kenh && x.KhungKenh[c] > 0)
                    s.Append(s.Length == 0 ? UiText.abf() : UiText.abF()).Append(c).Append(UiText.bY()).Append(x.KhungKenh[c].ToString(UiText.HG(), CultureInfo.InvariantCulture));
            return s.Length == 0 ? UiText.Empty2() : s.ToString() + UiText.w();
        }

        /// <summary>Tên hiển thị của thiết bị.</summary>
        public static String DescribeNode(EcuRecord x)
        {
            if (x.Comp != null)
            {
                String[] phan = x.Comp.Split('*');
                String hangComp = TextCatalog.NormalizeAlias(phan[0].Trim());
                String duoi = phan.Length > 1 ? phan[1].Trim().Trim('.') : UiText.Empty2();
                String ten = (hangComp + UiText.aL() + duoi).Trim();
                if (ten.Length > 0)
                    return ten;
            }

            if (x.CoName)
            {
                String hang = TextCatalog.GetStatusText(x.Mfr), chucnang = TextCatalog.GetFunctionText(x.ChucNang);
                if (hang.Length > 0 || chucnang.Length > 0)
                    return (hang + UiText.aL() + chucnang).Trim() + UiText.abG();
            }

            if (x.Uses1708 && PacketCodec.IsExtended(x.SourceAddress))
                return UiText.HP() + PacketCodec.GetSlotName(PacketCodec.GetExtendedIndex(x.SourceAddress)) + UiText.bu();
            String ngoai = TextCatalog.GetAddressText(x.SourceAddress);
            return ngoai.Length > 0 ? UiText.HP() + ngoai + UiText.bu() : UiText.abg() + x.SourceAddress.ToString(UiText.ie()) + UiText.bu();
        }

        // ─── THỐNG KÊ ─────────────────────────────────────────────────────────────

        private static String Top(EcuRecord x, Int32 soMa)
        {
            var list = new List<KeyValuePair<int, long>>(x.Pgn);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder s = new StringBuilder();
            for (Int32 i = 0; i < list.Count && i < soMa; i++)
                s.Append(list[i].Key).Append(UiText.LT()).Append(list[i].Value).Append(UiText.aL());
            if (list.Count > soMa) s.Append(UiText.abH() + (list.Count - soMa));
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Works the same way as Top, but over J1587 PID counts.
        /// </summary>
        private static String Top1587(EcuRecord x, Int32 soMa)
        {
            var list = new List<KeyValuePair<int, long>>(x.Pid1587);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            StringBuilder s = new StringBuilder();
            for (Int32 i = 0; i < list.Count && i < soMa; i++)
                s.Append(list[i].Key).Append(UiText.LT()).Append(list[i].Value).Append(UiText.aL());
            if (list.Count > soMa) s.Append(UiText.abH() + (list.Count - soMa));
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Codes 0–3 map to fixed texts. Any other code gets a generic text followed by the number.
        /// </summary>
        private static String Xac(Int32 m)
        {
            switch (m)
            {
                case 0: return UiText.aAo();
                case 1: return UiText.aAP();
                case 2: return UiText.abh();
                case 3: return UiText.abI();
                default: return UiText.aAr() + m;
            }
        }

        /// <summary>
        /// Returns a sorted copy, so code lists print in a repeatable order even though HashSet
        /// order is not defined.
        /// </summary>
        private static String[] SapXep(HashSet<String> t)
        {
            var v = new String[t.Count];
            t.CopyTo(v);
            Array.Sort(v);
            return v;
        }

        /// <summary>
        /// Builds a JSON array of the set's strings in sorted order, each one escaped by Json.
        /// </summary>
        private static String JsonMang(HashSet<String> t)
        {
            StringBuilder s = new StringBuilder(UiText.HP());
            Boolean dau = true;
            foreach (String x in SapXep(t))
            {
                if (!dau) s.Append(UiText.uJ());
                dau = false;
                s.Append(Json(x));
            }
            return s.Append(UiText.bu()).ToString();
        }

        /// <summary>
        /// A null string becomes a fixed literal rather than a quoted string. Quotes and
        /// backslashes get a backslash prefix. Control characters below space are written as an
        /// escape prefix followed by their numeric code.
        /// </summary>
        private static String Json(String s)
        {
            if (s == null) return UiText.aBp();
            StringBuilder b = new StringBuilder(UiText.ai());
            foreach (char c in s)
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append(UiText.abi()).Append(((Int32)c).ToString(UiText.abJ()));
                else b.Append(c);
            return b.Append(UiText.ai()).ToString();
        }
    }
}
