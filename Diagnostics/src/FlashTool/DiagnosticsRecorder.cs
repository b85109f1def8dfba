using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using App.Session;

namespace FlashTool
{
    /// <summary>
    /// Keeps every decoded value in plain dictionaries that all methods share without any lock.
    /// Fault sets shrink only through the per-source replacement done for DM1, DM2 and PID 194, and
    /// through ClearFaults and ClearOldFaults; _loiVv and _tk are never emptied.
    /// </summary>
    internal class DiagnosticsRecorder
    {
        /// <summary>
        /// Bit-field names whose value changes are written to the event log by ProcessPgnFrame.
        /// Only fields from sources where flag counting is on are checked, and the first value seen
        /// for a name and source also counts as a change.
        /// </summary>
        private static readonly HashSet<string> CO_SU_KIEN = new HashSet<string>
        {
            Resources.UiText.sN(), Resources.UiText.sr(), Resources.UiText.sT(), Resources.UiText.so(),
            Resources.UiText.NF(), Resources.UiText.sP(), Resources.UiText.TG(), Resources.UiText.Ng(),
            Resources.UiText.Tf(), Resources.UiText.TH(), Resources.UiText.Tg(), Resources.UiText.NH(),
            Resources.UiText.sF(), Resources.UiText.Nh(), Resources.UiText.NG()
        };
        /// <summary>
        /// SPNs that get the ud() marker appended to their DM1 and DM2 event details; IsDerateSpn
        /// exposes the same set to callers. J1587 faults from PID 194 never consult it.
        /// </summary>
        private static readonly HashSet<int> SPN_DERATE = new HashSet<int>
        {
            1569, 5246, 3719, 3720, 4364, 3364, 1761, 3226, 3216, 5394, 5397, 3031, 4334, 4335, 3241, 3245, 3246, 4795, 3251
        };
        /// <summary>
        /// Only its Description is read in this class, by SaveReports when it writes the identity
        /// file.
        /// </summary>
        internal readonly DiagnosticTextReader Calibration = new DiagnosticTextReader();
        /// <summary>
        /// Statistics per signal and source. Most keys are name + Up() + source formatted with
        /// ie(). Each entry is created together with its first sample, so Count is at least 1 once
        /// a key exists. FindStat, the time series, the reports and SoThamSo all read it.
        /// </summary>
        private readonly Dictionary<string, SignalStats> _tk = new Dictionary<string, SignalStats>();
        /// <summary>
        /// Every active fault ever reported, keyed by FaultCode.Key. An entry stays after its fault
        /// clears, until ClearFaults runs; the cleared-event lookup in the PID 194 handling relies
        /// on that.
        /// </summary>
        private readonly Dictionary<string, FaultCode> _loi = new Dictionary<string, FaultCode>();
        /// <summary>
        /// Only the faults from each source's latest active list. Keys carry a UM() or Ul() prefix,
        /// so a J1587 fault and a PGN fault with the same Key stay apart.
        /// </summary>
        private readonly Dictionary<string, FaultCode> _loiHienTai = new Dictionary<string, FaultCode>();
        /// <summary>
        /// Previously active faults. Each DM2 of six bytes or more, and each PID 194 list, replaces
        /// all entries for its source and protocol.
        /// </summary>
        private readonly Dictionary<string, FaultCode> _loiCu = new Dictionary<string, FaultCode>();
        /// <summary>
        /// Faults from PGN 64896 frames; entries are added or overwritten but never removed.
        /// </summary>
        private readonly Dictionary<string, FaultCode> _loiVv = new Dictionary<string, FaultCode>();
        /// <summary>
        /// Sources that sent a DM2 of at least two bytes, even one without faults. GetDm2Sources
        /// copies it and ClearOldFaults empties it.
        /// </summary>
        private readonly HashSet<int> _hopTraDm2 = new HashSet<int>();
        /// <summary>
        /// Timestamp of the first frame of either protocol, -1 until one arrives; LogEvent measures
        /// elapsed seconds from it.
        /// </summary>
        private double _tMsDau = -1d;
        /// <summary>
        /// Active DM1 key set per source from that source's previous DM1, used to tell newly
        /// appeared faults from cleared ones.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> _dm1Truoc = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Last DM1 lamp byte per source; only a different byte produces a lamp event.
        /// </summary>
        private readonly Dictionary<int, int> _denTruoc = new Dictionary<int, int>();
        /// <summary>
        /// Last value per bit-field key for the CO_SU_KIEN change events.
        /// </summary>
        private readonly Dictionary<string, int> _coTruoc = new Dictionary<string, int>();
        /// <summary>
        /// Identity strings. Most keys are name + Up() + source, and GetIdentitiesBySource,
        /// GetSourceAddresses and GetRawIdentities split keys at '@' to recover the source. A few
        /// keys are built differently: DM1 lamp text under uc() with no source, PID 44 text under
        /// US() + source, and time and position under Uz() and ua().
        /// </summary>
        private readonly Dictionary<string, string> _dinhDanh = new Dictionary<string, string>();
        /// <summary>
        /// Last second handled by RecordSample, -1 before the first call; later calls with the same
        /// or an earlier second are ignored.
        /// </summary>
        private long _giayCuoi = -1L;
        /// <summary>
        /// Per bit-field name, a count of each value seen, summed over every source for which
        /// ProcessPgnFrame counts flags. DetailFlag and the flag section of BuildDiagnosticsReport
        /// turn these counts into ratios.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, long>> _co = new Dictionary<string, Dictionary<int, long>>();
        /// <summary>
        /// Used as a set of the sources that sent PGN 65249; the values are always true.
        /// IsBrakeController checks it, and the report's hasBrakeController becomes true once it
        /// holds any entry.
        /// </summary>
        private readonly Dictionary<int, bool> _hopPhanh = new Dictionary<int, bool>();
        /// <summary>
        /// Freeze frames keyed by EngineParameters.Key; a repeat replaces the stored frame without
        /// logging.
        /// </summary>
        private readonly Dictionary<string, EngineParameters> _ff = new Dictionary<string, EngineParameters>();
        /// <summary>
        /// Bits 40–47 of each source's 64-bit NAME from PGN 60928. IsBrakeController tests these
        /// for 9–11, and BuildDiagnosticsReport lists the sources holding 12 or 13.
        /// </summary>
        private readonly Dictionary<int, int> _chucNang = new Dictionary<int, int>();
        /// <summary>
        /// The 11 bits starting at bit 21 of the same NAME; GetDeviceName falls back to it when no
        /// uo() identity resolves.
        /// </summary>
        private readonly Dictionary<int, int> _maHang = new Dictionary<int, int>();
        /// <summary>
        /// Every source address seen in either protocol, including sources whose frames decode to
        /// nothing; GetSourceAddresses adds them last.
        /// </summary>
        private readonly HashSet<int> _saThay = new HashSet<int>();
        /// <summary>
        /// Lowest qualifying ratio from TrackOperatingPoint. double.MaxValue means none has
        /// qualified yet, and BuildDiagnosticsReport checks for that before reporting.
        /// </summary>
        private double _khiNhienLieuThapNhat = double.MaxValue;
        /// <summary>
        /// Lowest Ni() value seen while QI() was at most 2; it has a meaning only while
        /// _demKhongTai is above zero.
        /// </summary>
        private double _rpmKhongTaiMin = double.MaxValue;
        /// <summary>
        /// Source, 23 or 49, whose values feed the UP() statistic, or -1 when none. Source 23 takes
        /// over from 49, never the reverse.
        /// </summary>
        private int _odoDhSa = -1;
        /// <summary>
        /// Rebuilds PID 192 payloads that are split over several frames, kept apart per MID.
        /// </summary>
        private readonly PacketCodec.ChunkAssembler _ghep192 = new PacketCodec.ChunkAssembler();
        /// <summary>
        /// Collects the raw PID 254 payloads; the property below exposes it read-only.
        /// </summary>
        private readonly EntryLog _volvo = new EntryLog();
        /// <summary>
        /// Last packed PID 44 value per source, so an unchanged value logs no event; GetLastDen44
        /// returns it.
        /// </summary>
        private readonly Dictionary<int, int> _den44Truoc = new Dictionary<int, int>();
        /// <summary>
        /// Active J1587 fault keys per source from that source's previous PID 194 list.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> _ma1587Truoc = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Event-log writer. It is null before OpenLogFiles, when OpenLogFiles failed to create it,
        /// and after SaveReports; LogEvent then does nothing.
        /// </summary>
        private StreamWriter _sk;
        /// <summary>
        /// Timestamp of the latest frame. LogEvent stamps events with it, so an event carries the
        /// time of the frame that caused it.
        /// </summary>
        private double _tMsNay;
        /// <summary>
        /// Last IsOverheating result seen by RecordSample, starting false; a change logs uk() or
        /// uK().
        /// </summary>
        private bool _mayNoTruoc;
        /// <summary>
        /// Per-second CSV writer; RecordSample writes no row while it is null.
        /// </summary>
        private StreamWriter _ts;
        /// <summary>
        /// Number of values decoded through the PGN signal table and the PID table. Bit fields and
        /// the derived odometer and ratio values are not counted. The field is public and writable.
        /// </summary>
        public long SoOGiai;
        /// <summary>
        /// Largest product of positive torque percent and rpm seen in PGN 61444 from source 0;
        /// _pcTaiDinh and _rpmTaiDinh hold the pair that produced it. Zero means no peak yet, and
        /// the power reports check for that.
        /// </summary>
        private double _dinhTichPcRpm;
        private double _pcTaiDinh;
        private double _rpmTaiDinh;
        /// <summary>
        /// Ni() and Qi() values at the moment _khiNhienLieuThapNhat was last lowered.
        /// </summary>
        private double _rpmKhiThapNhat;
        private double _taiKhiThapNhat;
        /// <summary>
        /// Highest QU() value seen while Ni() was at least 300, together with the Ni() value at
        /// that moment.
        /// </summary>
        private double _boostDinh;
        private double _rpmBoostDinh;
        /// <summary>
        /// Count of per-second samples in which Ni() was at least 300 and QI() at most 2.
        /// </summary>
        private long _demKhongTai;
        /// <summary>
        /// True once a qT() value has been stored; from then on NB() values are ignored.
        /// </summary>
        private bool _odoDhHr;

        /// <summary>
        /// Drops from _loiHienTai every fault of one source and protocol and leaves _loi untouched.
        /// Keys are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private void RemoveCurrentFaults(int sourceAddress, bool isJ1587)
        {
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, FaultCode> entry in _loiHienTai)
            {
                if (entry.Value.SourceAddress == sourceAddress && entry.Value.IsJ1587 == isJ1587)
                {
                    keys.Add(entry.Key);
                }
            }
            foreach (string key in keys)
            {
                _loiHienTai.Remove(key);
            }
        }

        /// <summary>
        /// Stores a fault under a protocol prefix plus its Key; a repeat of the same fault
        /// overwrites the earlier entry.
        /// </summary>
        private void TrackCurrentFault(FaultCode fault)
        {
            _loiHienTai[(fault.IsJ1587 ? Resources.UiText.UM() : Resources.UiText.Ul()) + fault.Key] = fault;
        }

        /// <summary>
        /// Returns a copied list, so the caller can keep it while later frames change _loiHienTai.
        /// </summary>
        public List<FaultCode> GetCurrentFaults()
        {
            return new List<FaultCode>(_loiHienTai.Values);
        }

        /// <summary>
        /// Increments the count of one value for one bit-field name and creates the inner
        /// dictionary on first use. TryGetValue leaves count at 0 for an unseen value, so the first
        /// call stores 1.
        /// </summary>
        private void CountFlagValue(string name, int value)
        {
            Dictionary<int, long> counts;
            if (!_co.TryGetValue(name, out counts))
            {
                counts = new Dictionary<int, long>();
                _co[name] = counts;
            }
            long count;
            counts.TryGetValue(value, out count);
            counts[value] = count + 1L;
        }

        /// <summary>
        /// Returns 0 when the name or the value was never counted.
        /// </summary>
        private long GetFlagCount(string name, int value)
        {
            Dictionary<int, long> counts;
            long count;
            if (!_co.TryGetValue(name, out counts) || !counts.TryGetValue(value, out count))
            {
                return 0L;
            }
            return count;
        }

        /// <summary>
        /// Total samples counted for a name across all values. DetailFlag compares it with the
        /// count of value 3 to tell whether every sample had that value.
        /// </summary>
        private long GetFlagTotal(string name)
        {
            Dictionary<int, long> counts;
            if (!_co.TryGetValue(name, out counts))
            {
                return 0L;
            }
            long total = 0L;
            foreach (long count in counts.Values)
            {
                total += count;
            }
            return total;
        }

        /// <summary>
        /// Creates the event log and the per-second series in folder, overwriting both and writing
        /// a UTF-8 byte order mark. A failure on the event log only leaves _sk null. Creating the
        /// series file is not guarded, so its exception reaches the caller, possibly with the event
        /// log already open.
        /// </summary>
        public void OpenLogFiles(string folder)
        {
            try
            {
                _sk = new StreamWriter(Path.Combine(folder, Resources.UiText.Um()), false, new UTF8Encoding(true));
                _sk.WriteLine(Resources.UiText.UN());
                _sk.Flush();
            }
            catch
            {
                _sk = null;
            }
            _ts = new StreamWriter(Path.Combine(folder, Resources.UiText.Un()), false, new UTF8Encoding(true));
            // RecordSample walks the same ParameterNames in the same order, so each value lands
            // under its header column.
            StringBuilder header = new StringBuilder(Resources.UiText.UO());
            foreach (string name in ParameterTables.ParameterNames)
            {
                header.Append(',').Append(name);
            }
            _ts.WriteLine(header.ToString());
        }

        /// <summary>
        /// Reads size bytes little-endian from data at offset + start. It returns false when those
        /// bytes run past length or exceed the valid range for their width; start and size count
        /// bytes, not bits. Example: bytes 0x10 0x27 with size 2 give 0x2710 = 10000, which is
        /// under 64255, so value becomes 10000. Bytes 0xFF 0xFF give 65535 and fail.
        /// </summary>
        private static bool TryReadRaw(byte[] data, int offset, int length, int start, int size, out double value)
        {
            value = 0d;
            // length is counted from offset, so this checks against the frame's own bytes, not the
            // whole array.
            if (start + size > length)
            {
                return false;
            }
            ulong raw = 0ul;
            ulong limit;
            for (int index = 0; index < size; index++)
            {
                raw |= (ulong)data[offset + start + index] << 8 * index;
            }
            // The limits 250, 64255 and 4211081215 are 0xFA, 0xFAFF and 0xFAFFFFFF; anything above
            // them is rejected. Other widths accept any value.
            if (size == 1)
            {
                limit = 250ul;
            }
            else if (size == 2)
            {
                limit = 64255ul;
            }
            else if (size == 4)
            {
                limit = 4211081215ul;
            }
            else
            {
                limit = ulong.MaxValue;
            }
            if (raw > limit)
            {
                return false;
            }
            value = raw;
            return true;
        }

        /// <summary>
        /// Copies the qT() or NB() signal from source 23 or 49 into one UP() statistic per source,
        /// preferring source 23 and the qT() name. Call order matters. A 49 value after a 23 value
        /// is dropped. A 23 value after a 49 value first removes the Uo() entry and resets the
        /// choice. Trace: NB() from 49 is stored; qT() from 23 then resets, creates a fresh entry
        /// for 23 and sets _odoDhHr, so later NB() values from either source are skipped.
        /// </summary>
        private void UpdateOdometer(string name, int sourceAddress, double value)
        {
            if (sourceAddress != 23 && sourceAddress != 49)
            {
                return;
            }
            bool highResolution = name == Resources.UiText.qT();
            if (!highResolution && name != Resources.UiText.NB())
            {
                return;
            }
            if (sourceAddress == 49 && _odoDhSa == 23)
            {
                return;
            }
            if (sourceAddress == 23 && _odoDhSa == 49)
            {
                _tk.Remove(Resources.UiText.Uo());
                _odoDhSa = -1;
                _odoDhHr = false;
            }
            if (!highResolution && _odoDhHr)
            {
                return;
            }
            string key = Resources.UiText.UP() + sourceAddress.ToString(Resources.UiText.ie());
            SignalStats stats;
            // A fresh entry is also made on the first qT() value, so earlier NB() samples in that
            // statistic are discarded rather than mixed with the other resolution.
            if (!_tk.TryGetValue(key, out stats) || (highResolution && !_odoDhHr))
            {
                stats = new SignalStats();
                stats.Unit = Resources.UiText.qR();
                stats.Name = Resources.UiText.Nb();
                stats.SourceAddress = sourceAddress;
                _tk[key] = stats;
            }
            if (highResolution)
            {
                _odoDhHr = true;
            }
            _odoDhSa = sourceAddress;
            stats.SuspectParameterNumber = highResolution ? 917 : 245;
            stats.Last = value;
            stats.Tong += value;
            stats.Count++;
            if (value < stats.Min)
            {
                stats.Min = value;
            }
            if (value > stats.Max)
            {
                stats.Max = value;
            }
        }

        /// <summary>
        /// After any qO(), NB() or qT() sample, divides the latest qT() value of the same source
        /// (or NB() when no qT() entry exists) by the latest qO() value and records the result
        /// under UQ() + suffix. Both values must be positive; for example 1200 over 400 gives 3. It
        /// reads the Up()-suffixed keys made by the table decoders, not the UP() entries from
        /// UpdateOdometer.
        /// </summary>
        private void UpdateRatio(string name, int sourceAddress)
        {
            if (name != Resources.UiText.qO() && name != Resources.UiText.NB() && name != Resources.UiText.qT())
            {
                return;
            }
            string suffix = Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie());
            SignalStats divisor;
            if (!_tk.TryGetValue(Resources.UiText.qO() + suffix, out divisor) || divisor.Last <= 0d)
            {
                return;
            }
            SignalStats dividend;
            // The && means NB() is tried only when no qT() entry exists. An existing qT() entry
            // therefore wins even when its last value is not positive, and the update is then
            // skipped.
            if (!_tk.TryGetValue(Resources.UiText.qT() + suffix, out dividend) && !_tk.TryGetValue(Resources.UiText.NB() + suffix, out dividend))
            {
                return;
            }
            if (dividend.Last <= 0d)
            {
                return;
            }
            double ratio = dividend.Last / divisor.Last;
            string key = Resources.UiText.UQ() + suffix;
            SignalStats stats;
            if (!_tk.TryGetValue(key, out stats))
            {
                stats = new SignalStats();
                stats.Unit = Resources.UiText.qc();
                stats.Name = Resources.UiText.UQ();
                stats.SourceAddress = sourceAddress;
                _tk[key] = stats;
            }
            stats.Last = ratio;
            stats.Tong += ratio;
            stats.Count++;
            if (ratio < stats.Min)
            {
                stats.Min = ratio;
            }
            if (ratio > stats.Max)
            {
                stats.Max = ratio;
            }
        }

        /// <summary>
        /// Handles one PGN frame in this order: table-driven signals, the torque-rpm peak, bit
        /// fields, address claims, fault and freeze-frame messages, then identity text. length
        /// counts bytes from offset. The source is added to _saThay and _tMsNay is updated first,
        /// so events logged from this frame carry its time.
        /// </summary>
        public void ProcessPgnFrame(int pgn, int sourceAddress, byte[] data, int offset, int length, double timeMs)
        {
            _saThay.Add(sourceAddress);
            if (_tMsDau < 0d)
            {
                _tMsDau = timeMs;
            }
            _tMsNay = timeMs;
            SignalDefinition[] signals;
            if (ParameterTables.ParameterGroups.TryGetValue(pgn, out signals))
            {
                // For PGN 65243, when bytes 0–1 repeat in bytes 2–3, 4–5 and 6–7 (e.g. 12 34 12 34
                // 12 34 12 34), only the signal with SPN 157 is decoded and every other signal in
                // the frame is skipped.
                bool repeatedPattern = pgn == 65243 && length >= 8 && data[offset] == data[offset + 2] && data[offset + 1] == data[offset + 3] && data[offset] == data[offset + 4] && data[offset + 1] == data[offset + 5] && data[offset] == data[offset + 6] && data[offset + 1] == data[offset + 7];
                foreach (SignalDefinition signal in signals)
                {
                    if (!repeatedPattern || signal.SpnNumber == 157)
                    {
                        double raw;
                        // Signals whose bytes fall outside the frame, or whose raw value is out of
                        // range, are skipped without touching their statistics.
                        if (TryReadRaw(data, offset, length, signal.StartBit, signal.BitLength, out raw))
                        {
                            // Example: raw 100 with Scale 0.5 and Offset -40 gives 10.
                            double value = raw * signal.Scale + signal.Offset;
                            string key = signal.Name + Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie());
                            SignalStats stats;
                            if (!_tk.TryGetValue(key, out stats))
                            {
                                stats = new SignalStats();
                                stats.Unit = signal.Unit;
                                stats.SuspectParameterNumber = signal.SpnNumber;
                                stats.Name = signal.Name;
                                stats.SourceAddress = sourceAddress;
                                _tk[key] = stats;
                            }
                            stats.Last = value;
                            stats.Tong += value;
                            stats.Count++;
                            if (value < stats.Min)
                            {
                                stats.Min = value;
                            }
                            if (value > stats.Max)
                            {
                                stats.Max = value;
                            }
                            // A value outside the table's MinValue..MaxValue is still recorded;
                            // NgoaiDai only marks it, and SaveReports flags such rows.
                            if (value < signal.MinValue || value > signal.MaxValue)
                            {
                                stats.NgoaiDai = true;
                            }
                            SoOGiai++;
                            // Both helpers run after the statistic is updated, because UpdateRatio
                            // reads the Last values that were just stored.
                            UpdateOdometer(signal.Name, sourceAddress, value);
                            UpdateRatio(signal.Name, sourceAddress);
                        }
                    }
                }
            }
            double torqueRaw, speedRaw;
            // Byte 2 minus 125 gives a percent and bytes 3–4 times 0.125 give rpm. Example: raw
            // 205 and 12000 give 80 % at 1500 rpm, a product of 120000, which is kept if it beats
            // the current peak. Only source 0 and values above zero qualify.
            if (pgn == 61444 && sourceAddress == 0 && TryReadRaw(data, offset, length, 2, 1, out torqueRaw) && TryReadRaw(data, offset, length, 3, 2, out speedRaw))
            {
                double torquePercent = torqueRaw - 125d;
                double rpm = speedRaw * 0.125;
                if (torquePercent > 0d && rpm > 0d && torquePercent * rpm > _dinhTichPcRpm)
                {
                    _dinhTichPcRpm = torquePercent * rpm;
                    _pcTaiDinh = torquePercent;
                    _rpmTaiDinh = rpm;
                }
            }
            // For PGN 61441, flags are counted only from sources that IsBrakeController accepts;
            // for every other PGN, only from source 0. Statistics are kept for all sources below
            // 248 either way.
            bool countFlags = pgn == 61441 ? IsBrakeController(sourceAddress) : sourceAddress == 0;
            ParameterTables.BitField[] fields;
            // PGN 64892 bit fields are taken only from source 0. Within that PGN, fields with SPN
            // 0 are decoded only once IsRecognizedEngine holds, which needs the Og() identity from
            // source 0 to have arrived earlier.
            if (sourceAddress < 248 && (pgn != 64892 || sourceAddress == 0) && ParameterTables.Bit.TryGetValue(pgn, out fields))
            {
                foreach (ParameterTables.BitField field in fields)
                {
                    if (field.Position < length)
                    {
                        if (pgn != 64892 || field.SuspectParameterNumber != 0 || IsRecognizedEngine())
                        {
                            // Shifts right by Dich and keeps SoBit bits; e.g. byte 0x34 with Dich
                            // 4 and SoBit 2 gives 3.
                            int value = data[offset + field.Position] >> field.Dich & (1 << field.SoBit) - 1;
                            if (countFlags)
                            {
                                CountFlagValue(field.Name, value);
                            }
                            string key = field.Name + Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie());
                            SignalStats stats;
                            if (!_tk.TryGetValue(key, out stats))
                            {
                                stats = new SignalStats();
                                stats.Unit = Resources.UiText.Empty2();
                                stats.SuspectParameterNumber = field.SuspectParameterNumber;
                                stats.Name = field.Name;
                                stats.SourceAddress = sourceAddress;
                                // Index holds the all-ones value for the field width (3 for two
                                // bits). FindStat treats a Last equal to it as unavailable when
                                // choosing between sources.
                                stats.Index = (1 << field.SoBit) - 1;
                                _tk[key] = stats;
                            }
                            stats.Last = value;
                            stats.Tong += value;
                            stats.Count++;
                            if (value < stats.Min)
                            {
                                stats.Min = value;
                            }
                            if (value > stats.Max)
                            {
                                stats.Max = value;
                            }
                            if (countFlags && CO_SU_KIEN.Contains(field.Name))
                            {
                                int previous;
                                // The first value seen for a key also logs, because no previous
                                // value exists. The detail shows the number and, when Nghia has an
                                // entry at that index, its text.
                                if (!_coTruoc.TryGetValue(key, out previous) || previous != value)
                                {
                                    _coTruoc[key] = value;
                                    LogEvent(Resources.UiText.mL(), sourceAddress, field.Name, value.ToString() + Resources.UiText.Uq() + (field.Nghia != null && value < field.Nghia.Length ? field.Nghia[value] : value.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            if (pgn == 65249)
            {
                // Only records that the source sent this PGN; the frame's content is not decoded
                // here.
                _hopPhanh[sourceAddress] = true;
            }
            if (pgn == 60928 && length >= 8)
            {
                // Builds the 64-bit NAME little-endian from bytes 0–7.
                ulong name = 0ul;
                for (int index = 0; index < 8; index++)
                {
                    name |= (ulong)data[offset + index] << 8 * index;
                }
                // Byte 5 of the frame is bits 40–47, so a byte 5 of 0x0B gives function 11.
                _chucNang[sourceAddress] = (int)(name >> 40 & 255ul);
                _maHang[sourceAddress] = (int)(name >> 21 & 2047ul);
            }
            if (pgn == 65226)
            {
                ParseDm1(data, offset, length, sourceAddress);
            }
            else if (pgn == 65227)
            {
                ParseDm2(data, offset, length, sourceAddress);
            }
            else if (pgn == 64896)
            {
                ParseVvFaults(data, offset, length, sourceAddress);
            }
            else if (pgn == 65229)
            {
                ParseFreezeFrames(data, offset, length, sourceAddress);
            }
            else if (pgn == 65260)
            {
                StoreIdentity(Resources.UiText.nh(), data, offset, length, sourceAddress);
            }
            else if (pgn == 65259)
            {
                StoreIdentity(Resources.UiText.Og(), data, offset, length, sourceAddress);
            }
            else if (pgn == 65242)
            {
                // A first byte below 32 (not printable) is skipped when at least two bytes exist,
                // so the text starts at byte 1.
                int skip = length < 2 || data[offset] >= 32 ? 0 : 1;
                StoreIdentity(Resources.UiText.OG(), data, offset + skip, length - skip, sourceAddress, true);
            }
            else if (pgn == 65254)
            {
                ParseTimeDate(data, offset, length, sourceAddress);
            }
            else if (pgn == 65267)
            {
                ParseVehiclePosition(data, offset, length, sourceAddress);
            }
            // PGN 61445 bytes 6–7 and bytes 4–5 are each stored as two-character text unless their
            // first byte is 255.
            if (pgn == 61445 && length >= 8)
            {
                if (data[offset + 6] != 255)
                {
                    StoreIdentity(Resources.UiText.UR(), data, offset + 6, 2, sourceAddress);
                }
                if (data[offset + 4] != 255)
                {
                    StoreIdentity(Resources.UiText.Ur(), data, offset + 4, 2, sourceAddress);
                }
            }
        }

        public EntryLog Volvo
        {
            get { return _volvo; }
        }

        /// <summary>
        /// Handles one J1587-style frame. Byte 0 is the MID, which PacketCodec.ToSlotIndex maps to
        /// a source, and the remaining bytes go to PacketCodec.ParseFrames, which calls back once
        /// per parameter. Frames shorter than two bytes, or mapping to sources 248–255, are dropped
        /// before the source is recorded or the time updated.
        /// </summary>
        public void ProcessFrame(byte[] data, int offset, int length, double timeMs)
        {
            // FrameContext carries the MID, the source and this recorder into the callback, whose
            // signature carries only the PID and bytes.
            FrameContext context = new FrameContext();
            context.Owner = this;
            if (length < 2)
            {
                return;
            }
            context.mid = data[offset];
            context.SourceAddress = PacketCodec.ToSlotIndex(context.mid);
            if (context.SourceAddress >= 248 && context.SourceAddress <= 255)
            {
                return;
            }
            _saThay.Add(context.SourceAddress);
            if (_tMsDau < 0d)
            {
                _tMsDau = timeMs;
            }
            _tMsNay = timeMs;
            PacketCodec.ParseFrames(data, offset + 1, length - 1, new PacketCodec.FrameCallback(context.Forward));
        }

        /// <summary>
        /// Decodes one J1587 parameter. PIDs listed in PacketCodec.Pid go through the same
        /// statistics update as table-driven PGN signals; the switch handles a few others, and any
        /// other PID is ignored.
        /// </summary>
        private void ProcessJ1587Parameter(int mid, int sourceAddress, int pid, byte[] data, int offset, int length)
        {
            ParameterDefinition definition;
            if (PacketCodec.Pid.TryGetValue(pid, out definition))
            {
                double raw;
                if (!PacketCodec.TryReadValue(data, offset, length, definition.IsEnabled, out raw))
                {
                    return;
                }
                // The value is raw × definition.DefaultValue + definition.Step; e.g. raw 80 with
                // DefaultValue 0.5 and Step 0 gives 40.
                double value = raw * definition.DefaultValue + definition.Step;
                string key = definition.Name + Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie());
                SignalStats stats;
                if (!_tk.TryGetValue(key, out stats))
                {
                    stats = new SignalStats();
                    stats.Unit = definition.Unit;
                    stats.SuspectParameterNumber = pid;
                    stats.Name = definition.Name;
                    stats.SourceAddress = sourceAddress;
                    _tk[key] = stats;
                }
                stats.Last = value;
                stats.Tong += value;
                stats.Count++;
                if (value < stats.Min)
                {
                    stats.Min = value;
                }
                if (value > stats.Max)
                {
                    stats.Max = value;
                }
                if (value < definition.MinValue || value > definition.MaxValue)
                {
                    stats.NgoaiDai = true;
                }
                SoOGiai++;
                UpdateOdometer(definition.Name, sourceAddress, value);
                UpdateRatio(definition.Name, sourceAddress);
                return;
            }
            switch (pid)
            {
                case 44:
                    {
                        if (length < 1)
                        {
                            return;
                        }
                        // The byte is repacked by PacketCodec.PackSlotBits. The text shows three
                        // 2-bit fields at bits 4, 2 and 0 of the result, and it is stored as this
                        // source's US() identity even when unchanged.
                        int lamps = PacketCodec.PackSlotBits(data[offset]);
                        string lampText = Resources.UiText.Us() + (lamps >> 4 & 3).ToString() + Resources.UiText.UT() + (lamps >> 2 & 3).ToString() + Resources.UiText.Ut() + (lamps & 3).ToString();
                        _dinhDanh[Resources.UiText.US() + sourceAddress.ToString(Resources.UiText.ie())] = lampText;
                        int previous;
                        if (_den44Truoc.TryGetValue(sourceAddress, out previous) && previous == lamps)
                        {
                            return;
                        }
                        _den44Truoc[sourceAddress] = lamps;
                        LogEvent(Resources.UiText.UU(), sourceAddress, Resources.UiText.Uu(), lampText);
                        return;
                    }
                case 194:
                    {
                        // Checks the layout before trusting the list. Each entry is 2 bytes, or 3
                        // when bit 7 of its second byte is set, and the walk must end exactly at
                        // length. Example: 5 bytes holding a 2-byte entry then a 3-byte one end at
                        // 5 and pass. 4 bytes with the same flags end at 5, and the whole list is
                        // dropped with the earlier faults kept.
                        int position = 0;
                        while (position + 1 < length)
                        {
                            int entryByte = data[offset + position + 1];
                            position += (entryByte & 128) != 0 ? 3 : 2;
                        }
                        if (position != length)
                        {
                            return;
                        }
                        List<PacketCodec.FieldEntry> entries = PacketCodec.ParseFieldEntries(data, offset, length);
                        // The list replaces everything known for this source. Current J1587 faults
                        // are cleared and the old ones removed, and the removed keys are kept to
                        // tell which counter entries are new.
                        RemoveCurrentFaults(sourceAddress, true);
                        HashSet<string> previousOld = RemoveOldFaults(sourceAddress, true);
                        HashSet<string> activeKeys = new HashSet<string>();
                        foreach (PacketCodec.FieldEntry entry in entries)
                        {
                            // A negative RepeatCount means no count was sent; the fault then gets
                            // 0 with KhongCoSoLan set.
                            FaultCode fault = new FaultCode
                            {
                                SuspectParameterNumber = entry.SlotNumber,
                                FailureModeIdentifier = entry.SubType,
                                OccurrenceCount = entry.RepeatCount < 0 ? 0 : entry.RepeatCount,
                                KhongCoSoLan = entry.RepeatCount < 0,
                                SourceAddress = sourceAddress,
                                IsJ1587 = true,
                                IsSidBased = entry.IsSidEntry
                            };
                            // Counter entries go only to _loiCu; all other entries become active
                            // faults in _loi and _loiHienTai.
                            if (entry.IsCounter)
                            {
                                bool isNew = !previousOld.Contains(fault.Key);
                                _loiCu[fault.Key] = fault;
                                if (isNew)
                                {
                                    // A counter entry logs UV() only when its key was not among
                                    // this source's old faults before the list arrived.
                                    LogEvent(Resources.UiText.UV(), sourceAddress, fault.NhanSo + Resources.UiText.Uv() + fault.FailureModeIdentifier.ToString(), Resources.UiText.UW() + fault.NhanSoLan + Resources.UiText.Uw());
                                }
                            }
                            else
                            {
                                _loi[fault.Key] = fault;
                                TrackCurrentFault(fault);
                                activeKeys.Add(fault.Key);
                            }
                        }
                        // New active keys log UX(). Keys active last time but missing now log
                        // Ux(), with their text read back from _loi, which still holds them.
                        HashSet<string> previousActive;
                        if (!_ma1587Truoc.TryGetValue(sourceAddress, out previousActive))
                        {
                            previousActive = new HashSet<string>();
                        }
                        foreach (string key in activeKeys)
                        {
                            if (!previousActive.Contains(key))
                            {
                                FaultCode fault = _loi[key];
                                LogEvent(Resources.UiText.UX(), sourceAddress, fault.NhanSo + Resources.UiText.Uv() + fault.FailureModeIdentifier.ToString(), Resources.UiText.UW() + fault.NhanSoLan + Resources.UiText.Uw());
                            }
                        }
                        foreach (string key in previousActive)
                        {
                            // The ContainsKey check covers ClearFaults having emptied _loi since
                            // the previous list; in that case no cleared event is logged.
                            if (!activeKeys.Contains(key) && _loi.ContainsKey(key))
                            {
                                LogEvent(Resources.UiText.Ux(), sourceAddress, _loi[key].NhanSo + Resources.UiText.Uv() + _loi[key].FailureModeIdentifier.ToString(), Resources.UiText.bi());
                            }
                        }
                        // The new set becomes the baseline even when empty, so a list with no
                        // active entries logs every previous one as cleared.
                        _ma1587Truoc[sourceAddress] = activeKeys;
                        return;
                    }
                case 192:
                    {
                        int innerPid;
                        // Returns null until all pieces for this MID have arrived; innerPid is the
                        // PID named in the assembled data. A result naming 192 again is dropped,
                        // so the recursive call below never reassembles a second time.
                        byte[] assembled = _ghep192.ReassembleChunk(mid, data, offset, length, out innerPid);
                        if (assembled == null || innerPid < 0 || innerPid == 192)
                        {
                            return;
                        }
                        ProcessJ1587Parameter(mid, sourceAddress, innerPid, assembled, 0, assembled.Length);
                        return;
                    }
                case 254:
                    _volvo.Record(mid, sourceAddress, data, offset, length);
                    return;
                case 237:
                    StoreIdentity(Resources.UiText.nh(), data, offset, length, sourceAddress);
                    return;
                case 234:
                    // Text from PIDs 234 and 240 also loses trailing dots, spaces and asterisks.
                    StoreIdentity(Resources.UiText.OG(), data, offset, length, sourceAddress, true);
                    return;
                case 240:
                    StoreIdentity(Resources.UiText.@or(), data, offset, length, sourceAddress, true);
                    return;
                case 243:
                    if (length >= 2)
                    {
                        // PID 243 text starts after its first byte.
                        StoreIdentity(Resources.UiText.Og(), data, offset + 1, length - 1, sourceAddress);
                    }
                    return;
            }
        }

        /// <summary>
        /// Returns the packed PID 44 value last logged for the source, or -1 when none arrived.
        /// </summary>
        public int GetLastDen44(int sourceAddress)
        {
            int lamps;
            if (!_den44Truoc.TryGetValue(sourceAddress, out lamps))
            {
                return -1;
            }
            return lamps;
        }

        /// <summary>
        /// Overload that keeps trailing dots.
        /// </summary>
        private void StoreIdentity(string name, byte[] data, int offset, int length, int sourceAddress)
        {
            StoreIdentity(name, data, offset, length, sourceAddress, false);
        }

        /// <summary>
        /// Turns bytes into text, replacing anything outside printable ASCII 32–126 with '.', trims
        /// whitespace and trailing '*', and stores the result under name + Up() + source. Example:
        /// 'A','B','C','*',0,0 becomes "ABC*.."; that stays as is without trimDots and becomes
        /// "ABC" with it. An empty result is not stored, so a blank frame keeps the earlier value.
        /// </summary>
        private void StoreIdentity(string name, byte[] data, int offset, int length, int sourceAddress, bool trimDots)
        {
            StringBuilder text = new StringBuilder();
            for (int index = 0; index < length; index++)
            {
                byte value = data[offset + index];
                text.Append(value < 32 || value >= 127 ? '.' : (char)value);
            }
            string result = text.ToString().Trim().TrimEnd('*');
            if (trimDots)
            {
                result = result.TrimEnd('.', ' ', '*');
            }
            if (result.Length > 0)
            {
                _dinhDanh[name + Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie())] = result;
            }
        }

        public bool HasIdentity(string name, int sourceAddress)
        {
            return _dinhDanh.ContainsKey(name + Resources.UiText.Up() + sourceAddress.ToString(Resources.UiText.ie()));
        }

        /// <summary>
        /// Looks up name under the engine's source address (0), the key StoreIdentity writes for it; HasIdentity
        /// takes any source.
        /// </summary>
        private string GetIdentity(string name)
        {
            string value;
            if (!_dinhDanh.TryGetValue(name + Resources.UiText.Up() + 0.ToString(Resources.UiText.ie()), out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// True when the Og() identity from source 0 starts with Uy() or UZ(), ignoring case. It
        /// stays false until that identity has arrived, and it gates the SPN 0 fields of PGN 64892
        /// and the whole of BuildStatusSummary.
        /// </summary>
        private bool IsRecognizedEngine()
        {
            string component = GetIdentity(Resources.UiText.Og());
            return component != null && (component.StartsWith(Resources.UiText.Uy(), StringComparison.OrdinalIgnoreCase) || component.StartsWith(Resources.UiText.UZ(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a six-byte time and date: byte 0 is quarter-seconds, 1 minutes, 2 hours, 3 month,
        /// 4 quarter-days and 5 years counted from 1985. Any field out of range drops the frame and
        /// keeps the previous value. Example: byte 0 = 120 gives 30 s and byte 4 = 60 gives day 15;
        /// a byte 4 below 4 gives a day under 1 and is rejected.
        /// </summary>
        private void ParseTimeDate(byte[] data, int offset, int length, int sourceAddress)
        {
            if (length < 6)
            {
                return;
            }
            int hours = data[offset + 2];
            int month = data[offset + 3];
            int year = data[offset + 5];
            double seconds = data[offset] * 0.25;
            double day = data[offset + 4] * 0.25;
            if (month < 1 || month > 12 || day < 1d || day > 31.9 || hours > 23 || data[offset + 1] > 59 || data[offset] > 250 || year > 250)
            {
                return;
            }
            // Stored under Uz() + source rather than the Up() shape, and formatted with uA() in
            // the invariant culture; fractional days and seconds are truncated.
            _dinhDanh[Resources.UiText.Uz() + sourceAddress.ToString(Resources.UiText.ie())] = string.Format(CultureInfo.InvariantCulture, Resources.UiText.uA(), year + 1985, month, (int)day, hours, data[offset + 1], (int)seconds);
        }

        /// <summary>
        /// Reads latitude from bytes 0–3 and longitude from bytes 4–7, little-endian, each as raw ×
        /// 1e-7 − 210 degrees. Example: raw 2,500,000,000 gives 40.0. A raw value above 0xFAFFFFFF,
        /// or a result outside ±90 / ±180, drops the frame.
        /// </summary>
        private void ParseVehiclePosition(byte[] data, int offset, int length, int sourceAddress)
        {
            if (length < 8)
            {
                return;
            }
            ulong latitudeRaw = 0ul;
            ulong longitudeRaw = 0ul;
            for (int index = 0; index < 4; index++)
            {
                latitudeRaw |= (ulong)data[offset + index] << 8 * index;
            }
            for (int index = 0; index < 4; index++)
            {
                longitudeRaw |= (ulong)data[offset + 4 + index] << 8 * index;
            }
            if (latitudeRaw > 4211081215ul || longitudeRaw > 4211081215ul)
            {
                return;
            }
            double latitude = latitudeRaw * 1e-07 - 210d;
            double longitude = longitudeRaw * 1e-07 - 210d;
            if (latitude < -90d || latitude > 90d || longitude < -180d || longitude > 180d)
            {
                return;
            }
            _dinhDanh[Resources.UiText.ua() + sourceAddress.ToString(Resources.UiText.ie())] = string.Format(CultureInfo.InvariantCulture, Resources.UiText.uB(), latitude, longitude);
        }

        /// <summary>
        /// Applies one DM1. It replaces the source's current faults with the listed ones, logs lamp
        /// changes, and logs faults that appeared or disappeared since the source's previous DM1.
        /// Frames under six bytes are ignored entirely, leaving the current list unchanged.
        /// </summary>
        private void ParseDm1(byte[] data, int offset, int length, int sourceAddress)
        {
            if (length < 6)
            {
                return;
            }
            // Current faults are cleared before anything is read, so a DM1 whose groups are all
            // empty leaves the source with none.
            RemoveCurrentFaults(sourceAddress, false);
            byte lamps = data[offset];
            // Four 2-bit lamp fields come from bits 6, 4, 2 and 0 of byte 0. The text goes to the
            // single uc() key with no source, so the last DM1 from any source wins there;
            // GetSerialNumber returns that key.
            string lampText = Resources.UiText.ub() + (lamps >> 6 & 3).ToString() + Resources.UiText.uC() + (lamps >> 4 & 3).ToString() + Resources.UiText.UT() + (lamps >> 2 & 3).ToString() + Resources.UiText.Ut() + (lamps & 3).ToString();
            _dinhDanh[Resources.UiText.uc()] = lampText;
            int previousLamps;
            if (!_denTruoc.TryGetValue(sourceAddress, out previousLamps) || previousLamps != lamps)
            {
                _denTruoc[sourceAddress] = lamps;
                LogEvent(Resources.UiText.UU(), sourceAddress, Resources.UiText.uD(), lampText);
            }
            HashSet<string> activeKeys = new HashSet<string>();
            // Faults start at byte 2 in 4-byte groups, and a trailing partial group is ignored.
            // Example: 6E 00 03 05 gives SPN 110 (low | middle << 8 | top three bits of the third
            // byte << 16), FMI 3 (its low five bits), conversion method 0 (bit 7 of the count
            // byte) and count 5. Groups of FF FF FF and SPN 0 are skipped.
            for (int position = 2; position + 3 < length; position += 4)
            {
                int low = data[offset + position];
                int middle = data[offset + position + 1];
                int high = data[offset + position + 2];
                int countByte = data[offset + position + 3];
                if (low != 255 || middle != 255 || high != 255)
                {
                    int spn = low | middle << 8 | high >> 5 << 16;
                    int fmi = high & 31;
                    if (spn != 0)
                    {
                        FaultCode fault = new FaultCode { SuspectParameterNumber = spn, FailureModeIdentifier = fmi, ConversionMethod = countByte >> 7, OccurrenceCount = countByte & 127, SourceAddress = sourceAddress };
                        // _loi keeps the fault after it clears; only _loiHienTai and _dm1Truoc
                        // follow the current set.
                        _loi[fault.Key] = fault;
                        TrackCurrentFault(fault);
                        activeKeys.Add(fault.Key);
                    }
                }
            }
            HashSet<string> previousKeys;
            if (!_dm1Truoc.TryGetValue(sourceAddress, out previousKeys))
            {
                previousKeys = new HashSet<string>();
            }
            foreach (string key in activeKeys)
            {
                if (!previousKeys.Contains(key))
                {
                    FaultCode fault = _loi[key];
                    LogEvent(Resources.UiText.UX(), sourceAddress, Resources.UiText.tU() + fault.SuspectParameterNumber.ToString() + Resources.UiText.Uv() + fault.FailureModeIdentifier.ToString(), Resources.UiText.UW() + fault.NhanSoLan + (SPN_DERATE.Contains(fault.SuspectParameterNumber) ? Resources.UiText.ud() : Resources.UiText.Empty2()));
                }
            }
            foreach (string key in previousKeys)
            {
                if (!activeKeys.Contains(key))
                {
                    // The cleared-fault event takes the SPN and FMI back out of the key. This
                    // requires FaultCode.Key to split on '-' with the SPN at index 1 and the FMI
                    // at index 2.
                    string[] parts = key.Split('-');
                    LogEvent(Resources.UiText.Ux(), sourceAddress, Resources.UiText.tU() + parts[1] + Resources.UiText.Uv() + parts[2], Resources.UiText.Empty2());
                }
            }
            // Stored even when empty, so the next DM1 compares against an empty set.
            _dm1Truoc[sourceAddress] = activeKeys;
        }

        /// <summary>
        /// Applies one DM2. Any frame of two bytes or more marks the source in _hopTraDm2, but the
        /// source's old faults are replaced only from six bytes up, so a shorter DM2 leaves them
        /// unchanged. Groups decode as in ParseDm1.
        /// </summary>
        private void ParseDm2(byte[] data, int offset, int length, int sourceAddress)
        {
            if (length < 2)
            {
                return;
            }
            _hopTraDm2.Add(sourceAddress);
            if (length < 6)
            {
                return;
            }
            HashSet<string> previousKeys = RemoveOldFaults(sourceAddress, false);
            for (int position = 2; position + 3 < length; position += 4)
            {
                int low = data[offset + position];
                int middle = data[offset + position + 1];
                int high = data[offset + position + 2];
                int countByte = data[offset + position + 3];
                if (low != 255 || middle != 255 || high != 255)
                {
                    int spn = low | middle << 8 | high >> 5 << 16;
                    int fmi = high & 31;
                    if (spn != 0)
                    {
                        FaultCode fault = new FaultCode { SuspectParameterNumber = spn, FailureModeIdentifier = fmi, ConversionMethod = countByte >> 7, OccurrenceCount = countByte & 127, SourceAddress = sourceAddress };
                        // A key that was already old before this DM2 does not log again.
                        bool isNew = !previousKeys.Contains(fault.Key);
                        _loiCu[fault.Key] = fault;
                        if (isNew)
                        {
                            LogEvent(Resources.UiText.UV(), sourceAddress, Resources.UiText.tU() + spn.ToString() + Resources.UiText.Uv() + fmi.ToString(), Resources.UiText.UW() + fault.NhanSoLan + (SPN_DERATE.Contains(spn) ? Resources.UiText.ud() : Resources.UiText.Empty2()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes one source and protocol from _loiCu and returns the removed keys, which callers
        /// use as the previous set when deciding which entries are new.
        /// </summary>
        private HashSet<string> RemoveOldFaults(int sourceAddress, bool isJ1587)
        {
            HashSet<string> keys = new HashSet<string>();
            foreach (KeyValuePair<string, FaultCode> entry in _loiCu)
            {
                if (entry.Value.SourceAddress == sourceAddress && entry.Value.IsJ1587 == isJ1587)
                {
                    keys.Add(entry.Key);
                }
            }
            foreach (string key in keys)
            {
                _loiCu.Remove(key);
            }
            return keys;
        }

        /// <summary>
        /// Copies the values, so _loiCu can change while the caller holds the list.
        /// </summary>
        public List<FaultCode> GetOldFaults()
        {
            return new List<FaultCode>(_loiCu.Values);
        }

        public int SoLoiCu
        {
            get { return _loiCu.Count; }
        }

        /// <summary>
        /// Reads 4-byte fault groups from byte 2, decoded as in ParseDm1, and adds them to _loiVv.
        /// Nothing is removed, so a fault stays listed after it stops being sent. Only the first
        /// sighting of a key logs uE(); later sightings update the count silently.
        /// </summary>
        private void ParseVvFaults(byte[] data, int offset, int length, int sourceAddress)
        {
            if (length < 2)
            {
                return;
            }
            for (int position = 2; position + 3 < length; position += 4)
            {
                int low = data[offset + position];
                int middle = data[offset + position + 1];
                int high = data[offset + position + 2];
                int countByte = data[offset + position + 3];
                if (low != 255 || middle != 255 || high != 255)
                {
                    int spn = low | middle << 8 | high >> 5 << 16;
                    int fmi = high & 31;
                    if (spn != 0)
                    {
                        FaultCode fault = new FaultCode { SuspectParameterNumber = spn, FailureModeIdentifier = fmi, ConversionMethod = countByte >> 7, OccurrenceCount = countByte & 127, SourceAddress = sourceAddress };
                        bool isNew = !_loiVv.ContainsKey(fault.Key);
                        _loiVv[fault.Key] = fault;
                        if (isNew)
                        {
                            LogEvent(Resources.UiText.uE(), sourceAddress, Resources.UiText.tU() + spn.ToString() + Resources.UiText.Uv() + fmi.ToString(), Resources.UiText.UW() + fault.NhanSoLan);
                        }
                    }
                }
            }
        }

        public List<FaultCode> GetVvFaults()
        {
            return new List<FaultCode>(_loiVv.Values);
        }

        public int SoLoiVv
        {
            get { return _loiVv.Count; }
        }

        /// <summary>
        /// Walks records made of one size byte followed by size bytes. A size under 4, or a record
        /// running past length, stops the walk, and the records before it are kept. The first four
        /// payload bytes decode like a DM1 fault group.
        /// </summary>
        private void ParseFreezeFrames(byte[] data, int offset, int length, int sourceAddress)
        {
            int position = 0;
            while (position < length)
            {
                int size = data[offset + position];
                if (size < 4 || position + 1 + size > length)
                {
                    break;
                }
                int start = offset + position + 1;
                int low = data[start];
                int middle = data[start + 1];
                int high = data[start + 2];
                int countByte = data[start + 3];
                int spn = low | middle << 8 | high >> 5 << 16;
                int fmi = high & 31;
                if (spn != 0)
                {
                    if (low != 255 || middle != 255 || high != 255)
                    {
                        EngineParameters frame = new EngineParameters { SourceAddress = sourceAddress, SuspectParameterNumber = spn, FailureModeIdentifier = fmi, OccurrenceCount = countByte & 127 };
                        if (size >= 12)
                        {
                            frame.CheDoMomen = data[start + 4] & 15;
                            int value = data[start + 5];
                            if (value <= 250)
                            {
                                // Example: byte 5 = 100 gives 200.
                                frame.TangAp = value * 2d;
                                frame.CoTangAp = true;
                            }
                            // Example: bytes E0 2E give 0x2EE0 = 12000, and × 0.125 gives 1500.
                            int rpmRaw = data[start + 6] | data[start + 7] << 8;
                            if (rpmRaw <= 64255)
                            {
                                frame.VongQuay = rpmRaw * 0.125;
                                frame.CoVongQuay = true;
                            }
                            value = data[start + 8];
                            if (value <= 250)
                            {
                                frame.EngineLoad = value;
                                frame.HasEngineLoad = true;
                            }
                            value = data[start + 9];
                            if (value <= 250)
                            {
                                // Example: 130 − 40 = 90.
                                frame.CoolantTemperature = value - 40d;
                                frame.CoNhietNuoc = true;
                            }
                            int speedRaw = data[start + 10] | data[start + 11] << 8;
                            if (speedRaw <= 64255)
                            {
                                // Example: 0x5000 = 20480, and / 256 gives 80.
                                frame.VehicleSpeed = speedRaw / 256d;
                                frame.HasVehicleSpeed = true;
                            }
                        }
                        // Only a new key logs; a later record with the same key replaces the
                        // stored values silently.
                        bool isNew = !_ff.ContainsKey(frame.Key);
                        _ff[frame.Key] = frame;
                        if (isNew)
                        {
                            LogEvent(Resources.UiText.ue(), sourceAddress, Resources.UiText.tU() + spn.ToString() + Resources.UiText.Uv() + fmi.ToString(),
                                (frame.CoVongQuay ? frame.VongQuay.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) + Resources.UiText.uF() : Resources.UiText.Be())
                                + Resources.UiText.uf() + (frame.HasEngineLoad ? frame.EngineLoad.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) + Resources.UiText.uG() : Resources.UiText.Be())
                                + Resources.UiText.ug() + (frame.CoNhietNuoc ? frame.CoolantTemperature.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) + Resources.UiText.uH() : Resources.UiText.Be())
                                + Resources.UiText.uh() + (frame.HasVehicleSpeed ? frame.VehicleSpeed.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) + Resources.UiText.uI() : Resources.UiText.Be())
                                + Resources.UiText.ui() + frame.OccurrenceCount.ToString());
                        }
                    }
                }
                // Moves past the size byte and its payload to the next record.
                position += 1 + size;
            }
        }

        public List<EngineParameters> GetOperatingPoints()
        {
            return new List<EngineParameters>(_ff.Values);
        }

        /// <summary>
        /// Returns a copy, so ClearOldFaults does not change the caller's set.
        /// </summary>
        public HashSet<int> GetDm2Sources()
        {
            return new HashSet<int>(_hopTraDm2);
        }

        /// <summary>
        /// Builds new FaultCode objects with the listed fields copied, so callers can change them
        /// without touching _loiCu. Any FaultCode member not listed here keeps its default in the
        /// copy.
        /// </summary>
        public Dictionary<string, FaultCode> CloneOldFaults()
        {
            Dictionary<string, FaultCode> copy = new Dictionary<string, FaultCode>();
            foreach (KeyValuePair<string, FaultCode> entry in _loiCu)
            {
                copy[entry.Key] = new FaultCode
                {
                    SuspectParameterNumber = entry.Value.SuspectParameterNumber,
                    FailureModeIdentifier = entry.Value.FailureModeIdentifier,
                    OccurrenceCount = entry.Value.OccurrenceCount,
                    ConversionMethod = entry.Value.ConversionMethod,
                    SourceAddress = entry.Value.SourceAddress,
                    IsJ1587 = entry.Value.IsJ1587,
                    IsSidBased = entry.Value.IsSidBased,
                    KhongCoSoLan = entry.Value.KhongCoSoLan
                };
            }
            return copy;
        }

        /// <summary>
        /// Also forgets which sources sent a DM2, so GetDm2Sources starts empty again.
        /// </summary>
        public void ClearOldFaults()
        {
            _loiCu.Clear();
            _hopTraDm2.Clear();
        }

        /// <summary>
        /// Appends one event row. The fields are: elapsed seconds since the first frame (never
        /// negative, and 0 before any frame), the kind, FA() + source or nothing when source is
        /// negative, then the CSV-escaped item and detail, all joined by uJ(). Example: first frame
        /// at 1000 ms and latest at 3500 ms gives 2.5. Each row is flushed so rows written so far
        /// are on disk, and write errors are swallowed.
        /// </summary>
        private void LogEvent(string kind, int sourceAddress, string item, string detail)
        {
            if (_sk == null)
            {
                return;
            }
            try
            {
                double seconds = _tMsDau >= 0d ? Math.Max(0d, (_tMsNay - _tMsDau) / 1000d) : 0d;
                _sk.WriteLine(seconds.ToString(Resources.UiText.HO(), CultureInfo.InvariantCulture) + Resources.UiText.uJ() + kind + Resources.UiText.uJ() + (sourceAddress >= 0 ? Resources.UiText.FA() + sourceAddress.ToString(Resources.UiText.ie()) : Resources.UiText.Empty2()) + Resources.UiText.uJ() + CsvEscape(item) + Resources.UiText.uJ() + CsvEscape(detail));
                _sk.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes an event row with no source and an empty item.
        /// </summary>
        public void WriteStatusRow(string kind, string detail)
        {
            LogEvent(kind, -1, Resources.UiText.Empty2(), detail);
        }

        /// <summary>
        /// Null becomes Empty2(). Text without a comma, quote or line break is returned unchanged;
        /// otherwise it is wrapped in ai(), with every ai() inside replaced by uj().
        /// </summary>
        private static string CsvEscape(string text)
        {
            if (text == null)
            {
                return Resources.UiText.Empty2();
            }
            if (text.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) < 0)
            {
                return text;
            }
            return Resources.UiText.ai() + text.Replace(Resources.UiText.ai(), Resources.UiText.uj()) + Resources.UiText.ai();
        }

        /// <summary>
        /// Samples the current Last values once per RecordSample call and does nothing unless Ni()
        /// is at least 300. The checks below are independent, so a missing signal skips only its
        /// own part.
        /// </summary>
        private void TrackOperatingPoint()
        {
            double speed;
            if (!TryGetStat(Resources.UiText.Ni(), out speed) || speed < 300d)
            {
                return;
            }
            double load, pedal;
            if (TryGetStat(Resources.UiText.QI(), out pedal) && pedal <= 2d)
            {
                if (speed < _rpmKhongTaiMin)
                {
                    _rpmKhongTaiMin = speed;
                }
                _demKhongTai++;
            }
            double boost;
            if (TryGetStat(Resources.UiText.QU(), out boost) && boost > _boostDinh)
            {
                _boostDinh = boost;
                _rpmBoostDinh = speed;
            }
            double airFlow, fuelRate;
            // Ratio = Ri() / (qB() × 0.84), which needs Qi() ≥ 40, Ri() > 0 and qB() > 0.5; e.g.
            // 600 and 20 give 600 / 16.8 ≈ 35.7. Only ratios strictly between 3 and 200 count, and
            // only a new minimum replaces the stored one together with its Ni() and Qi().
            if (TryGetStat(Resources.UiText.Qi(), out load) && load >= 40d && TryGetStat(Resources.UiText.Ri(), out airFlow) && airFlow > 0d && TryGetStat(Resources.UiText.qB(), out fuelRate) && fuelRate > 0.5)
            {
                double ratio = airFlow / (fuelRate * 0.84);
                if (ratio > 3d && ratio < 200d && ratio < _khiNhienLieuThapNhat)
                {
                    _khiNhienLieuThapNhat = ratio;
                    _rpmKhiThapNhat = speed;
                    _taiKhiThapNhat = load;
                }
            }
        }

        /// <summary>
        /// Acts at most once per whole second. It logs a change in IsOverheating, updates the
        /// operating-point extremes, then writes one row of Last values. Calls with the same or an
        /// earlier second do nothing at all, not even TrackOperatingPoint.
        /// </summary>
        public void RecordSample(long second)
        {
            if (second <= _giayCuoi)
            {
                return;
            }
            _giayCuoi = second;
            bool running = IsOverheating();
            if (running != _mayNoTruoc)
            {
                _mayNoTruoc = running;
                LogEvent(running ? Resources.UiText.uk() : Resources.UiText.uK(), -1, Resources.UiText.Empty2(), Resources.UiText.Empty2());
            }
            TrackOperatingPoint();
            if (_ts == null)
            {
                return;
            }
            // A name with no statistic gives an empty cell. A row where every cell would be empty
            // is not written, although _giayCuoi has already moved on.
            StringBuilder line = new StringBuilder(second.ToString(CultureInfo.InvariantCulture));
            bool hasValue = false;
            foreach (string name in ParameterTables.ParameterNames)
            {
                line.Append(',');
                // Each column goes through FindStat, so from one second to the next its value may
                // come from a different source as sample counts change.
                SignalStats stats = FindStat(name);
                if (stats != null && stats.Count > 0L)
                {
                    line.Append(stats.Last.ToString(Resources.UiText.uL(), CultureInfo.InvariantCulture));
                    hasValue = true;
                }
            }
            if (!hasValue)
            {
                return;
            }
            _ts.WriteLine(line.ToString());
            _ts.Flush();
        }

        /// <summary>
        /// Concatenates six current values; a missing one shows as Be().
        /// </summary>
        public string BuildCurrentStatusLine()
        {
            return Resources.UiText.ul() + FormatStat(Resources.UiText.Ni(), Resources.UiText.nP())
                + Resources.UiText.uM() + FormatStat(Resources.UiText.Qi(), Resources.UiText.nP())
                + Resources.UiText.um() + FormatStat(Resources.UiText.QM(), Resources.UiText.nP())
                + Resources.UiText.uN() + FormatStat(Resources.UiText.Qr(), Resources.UiText.nP())
                + Resources.UiText.un() + FormatStat(Resources.UiText.QU(), Resources.UiText.nP())
                + Resources.UiText.uO() + FormatStat(Resources.UiText.QZ(), Resources.UiText.HO())
                + Resources.UiText.Qy();
        }

        /// <summary>
        /// Accepts source 11, any source that sent PGN 65249, or a source whose NAME function from
        /// PGN 60928 is 9, 10 or 11. The last two tests depend on frames that arrived earlier, so a
        /// source's frames before those arrive are not counted.
        /// </summary>
        private bool IsBrakeController(int sourceAddress)
        {
            if (sourceAddress == 11)
            {
                return true;
            }
            if (_hopPhanh.ContainsKey(sourceAddress))
            {
                return true;
            }
            int function;
            return _chucNang.TryGetValue(sourceAddress, out function) && (function == 9 || function == 10 || function == 11);
        }

        public static bool IsDerateSpn(int spn)
        {
            return SPN_DERATE.Contains(spn);
        }

        /// <summary>
        /// True only for SPN 1569 with FMI 31 and for SPN 5246 with FMI 16 or 0; both SPNs are also
        /// in SPN_DERATE.
        /// </summary>
        public static bool IsSpecialFault(int spn, int fmi)
        {
            return spn == 1569 && fmi == 31 || spn == 5246 && (fmi == 16 || fmi == 0);
        }

        /// <summary>
        /// Picks one statistic for a name across sources. An entry from source 0 wins at once.
        /// Among the others, an entry whose Last equals its all-ones Index (a bit field reading as
        /// unavailable) loses to one that does not; otherwise the entry with more samples wins, and
        /// on a tie the first found stays. Example: source 3 with 50 samples stuck at Index 3
        /// against source 5 with 10 samples at 1 gives source 5. Returns null when no source has a
        /// sample.
        /// </summary>
        private SignalStats FindStat(string name)
        {
            SignalStats best = null;
            foreach (KeyValuePair<string, SignalStats> entry in _tk)
            {
                SignalStats stats = entry.Value;
                if (stats.Name == name && stats.Count != 0L)
                {
                    // Only one key per name can exist for source 0, so this returns that source's
                    // entry whatever the counts elsewhere.
                    if (stats.SourceAddress == 0)
                    {
                        return stats;
                    }
                    // An entry with a negative Index is never treated as unavailable.
                    bool unavailable = stats.Index >= 0 && (int)stats.Last == stats.Index;
                    bool bestUnavailable = best != null && best.Index >= 0 && (int)best.Last == best.Index;
                    if (best == null || (bestUnavailable && !unavailable) || (bestUnavailable == unavailable && stats.Count > best.Count))
                    {
                        best = stats;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Formats the chosen statistic's Last with format in the invariant culture, or returns
        /// Be() when no statistic exists.
        /// </summary>
        private string FormatStat(string name, string format)
        {
            SignalStats stats = FindStat(name);
            if (stats == null)
            {
                return Resources.UiText.Be();
            }
            return stats.Last.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True once the Ni() statistic picked by FindStat has ever exceeded 300; it uses Max, not
        /// Last.
        /// </summary>
        public bool IsOverheating()
        {
            SignalStats stats = FindStat(Resources.UiText.Ni());
            return stats != null && stats.Max > 300d;
        }

        public int SoLoi
        {
            get { return _loi.Count; }
        }

        public int SoThamSo
        {
            get { return _tk.Count; }
        }

        /// <summary>
        /// Gives the Last value of the statistic FindStat picks, or false with value 0 when none
        /// has samples.
        /// </summary>
        public bool TryGetStat(string name, out double value)
        {
            SignalStats stats = FindStat(name);
            if (stats == null || stats.Count == 0L)
            {
                value = 0d;
                return false;
            }
            value = stats.Last;
            return true;
        }

        /// <summary>
        /// Names without data are left out of the result rather than mapped to 0.
        /// </summary>
        public Dictionary<string, double> GetStatValues(IEnumerable<string> names)
        {
            Dictionary<string, double> values = new Dictionary<string, double>();
            foreach (string name in names)
            {
                double value;
                if (TryGetStat(name, out value))
                {
                    values[name] = value;
                }
            }
            return values;
        }

        /// <summary>
        /// Groups every statistic's Last value by source and name and skips sources 248 and up.
        /// Unlike FindStat, it keeps every source.
        /// </summary>
        public Dictionary<int, Dictionary<string, double>> GetStatsBySource()
        {
            Dictionary<int, Dictionary<string, double>> result = new Dictionary<int, Dictionary<string, double>>();
            foreach (SignalStats stats in _tk.Values)
            {
                if (stats.Count != 0L && stats.SourceAddress < 248)
                {
                    Dictionary<string, double> values;
                    if (!result.TryGetValue(stats.SourceAddress, out values))
                    {
                        values = new Dictionary<string, double>();
                        result[stats.SourceAddress] = values;
                    }
                    values[stats.Name] = stats.Last;
                }
            }
            return result;
        }

        /// <summary>
        /// Splits each _dinhDanh key at its first '@' and parses the tail as hex. Keys with no '@'
        /// after the first character, or with a tail that is not hex, are skipped.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> GetIdentitiesBySource()
        {
            Dictionary<int, Dictionary<string, string>> result = new Dictionary<int, Dictionary<string, string>>();
            foreach (KeyValuePair<string, string> entry in _dinhDanh)
            {
                int separator = entry.Key.IndexOf('@');
                int sourceAddress;
                if (separator > 0 && int.TryParse(entry.Key.Substring(separator + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out sourceAddress))
                {
                    Dictionary<string, string> values;
                    if (!result.TryGetValue(sourceAddress, out values))
                    {
                        values = new Dictionary<string, string>();
                        result[sourceAddress] = values;
                    }
                    values[entry.Key.Substring(0, separator)] = entry.Value;
                }
            }
            return result;
        }

        public List<FaultCode> GetFaults()
        {
            return new List<FaultCode>(_loi.Values);
        }

        public void ClearFaults()
        {
            _loi.Clear();
            _loiHienTai.Clear();
        }

        /// <summary>
        /// Collects distinct sources below 248 in a fixed order: 0 first, then fault sources, NAME
        /// claimants, identity owners, and finally every source seen.
        /// </summary>
        public List<int> GetSourceAddresses()
        {
            SourceAddressCollector collector = new SourceAddressCollector();
            collector.Sources = new List<int>();
            // The collector's Add is used as the delegate; it skips duplicates and sources outside
            // 0–247.
            Action<int> add = collector.Add;
            add(0);
            foreach (FaultCode fault in _loi.Values)
            {
                add(fault.SourceAddress);
            }
            foreach (int sourceAddress in _chucNang.Keys)
            {
                add(sourceAddress);
            }
            foreach (string key in _dinhDanh.Keys)
            {
                int separator = key.IndexOf('@');
                int sourceAddress;
                if (separator > 0 && int.TryParse(key.Substring(separator + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out sourceAddress))
                {
                    add(sourceAddress);
                }
            }
            foreach (int sourceAddress in _saThay)
            {
                add(sourceAddress);
            }
            // The cut happens after every group has been added, so insertion order decides which
            // sources survive; with 20 distinct sources in total, the last 4 added are dropped.
            if (collector.Sources.Count > 16)
            {
                collector.Sources.RemoveRange(16, collector.Sources.Count - 16);
            }
            return collector.Sources;
        }

        /// <summary>
        /// Tries three sources in turn. First the uo() identity: its text before the first '*' is
        /// resolved to a device type and, with the second part, to a setting. Then the maker code
        /// from the source's NAME. Finally a function name built from GetEcuName and the source.
        /// Each of the first two steps applies only when ResolveDeviceType returns non-empty text.
        /// </summary>
        public string GetDeviceName(int sourceAddress)
        {
            string identity;
            int makerCode;
            if (_dinhDanh.TryGetValue(Resources.UiText.uo() + sourceAddress.ToString(Resources.UiText.ie()), out identity))
            {
                string[] parts = identity.Split('*');
                string deviceType = TextCatalog.ResolveDeviceType(parts[0], -1);
                if (deviceType.Length > 0)
                {
                    return TextCatalog.ResolveSetting(deviceType, parts.Length > 1 ? parts[1] : Resources.UiText.Empty2(), sourceAddress);
                }
            }
            if (_maHang.TryGetValue(sourceAddress, out makerCode))
            {
                string deviceType = TextCatalog.ResolveDeviceType((string)null, makerCode);
                if (deviceType.Length > 0)
                {
                    return TextCatalog.ResolveSetting(deviceType, Resources.UiText.Empty2(), sourceAddress);
                }
            }
            return TextCatalog.ResolveFunction(GetEcuName(), sourceAddress);
        }

        /// <summary>
        /// Only sources with at least one fault in _loi, _loiCu or _loiVv appear, and each source
        /// is resolved once, by the first fault that names it.
        /// </summary>
        public Dictionary<int, string> GetDeviceNames()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (FaultCode fault in _loi.Values)
            {
                if (!names.ContainsKey(fault.SourceAddress))
                {
                    names[fault.SourceAddress] = GetDeviceName(fault.SourceAddress);
                }
            }
            foreach (FaultCode fault in _loiCu.Values)
            {
                if (!names.ContainsKey(fault.SourceAddress))
                {
                    names[fault.SourceAddress] = GetDeviceName(fault.SourceAddress);
                }
            }
            foreach (FaultCode fault in _loiVv.Values)
            {
                if (!names.ContainsKey(fault.SourceAddress))
                {
                    names[fault.SourceAddress] = GetDeviceName(fault.SourceAddress);
                }
            }
            return names;
        }

        /// <summary>
        /// SID-based faults show the group label for the source (or tV() plus the number when there
        /// is none) followed by the slot text for the FMI. Other faults use
        /// LevelCatalog.BuildSummary with the device name. PGN faults return that summary as is;
        /// J1587 faults get the uP() prefix and fall back to the slot text when the summary is
        /// empty.
        /// </summary>
        public string FormatFault(FaultCode fault)
        {
            if (fault == null)
            {
                return Resources.UiText.Empty2();
            }
            if (fault.IsSidBased)
            {
                string label = PacketCodec.GetGroupLabel(PacketCodec.ToWireId(fault.SourceAddress), fault.SuspectParameterNumber);
                return Resources.UiText.uP() + (label ?? (Resources.UiText.tV() + fault.SuspectParameterNumber.ToString())) + Resources.UiText.up() + LevelCatalog.GetSlotText(fault.FailureModeIdentifier);
            }
            string summary = LevelCatalog.BuildSummary(fault.SuspectParameterNumber, fault.FailureModeIdentifier, GetDeviceName(fault.SourceAddress));
            if (!fault.IsJ1587)
            {
                return summary;
            }
            return Resources.UiText.uP() + (summary.Length > 0 ? summary : LevelCatalog.GetSlotText(fault.FailureModeIdentifier));
        }

        /// <summary>
        /// Same deep copy as CloneOldFaults, taken over _loi.
        /// </summary>
        public Dictionary<string, FaultCode> CloneFaults()
        {
            Dictionary<string, FaultCode> copy = new Dictionary<string, FaultCode>();
            foreach (KeyValuePair<string, FaultCode> entry in _loi)
            {
                copy[entry.Key] = new FaultCode
                {
                    SuspectParameterNumber = entry.Value.SuspectParameterNumber,
                    FailureModeIdentifier = entry.Value.FailureModeIdentifier,
                    OccurrenceCount = entry.Value.OccurrenceCount,
                    ConversionMethod = entry.Value.ConversionMethod,
                    SourceAddress = entry.Value.SourceAddress,
                    IsJ1587 = entry.Value.IsJ1587,
                    IsSidBased = entry.Value.IsSidBased,
                    KhongCoSoLan = entry.Value.KhongCoSoLan
                };
            }
            return copy;
        }

        /// <summary>
        /// Returns the text stored under uc(), which ParseDm1 writes from the lamp byte, or null
        /// before any DM1 of six bytes or more.
        /// </summary>
        public string GetSerialNumber()
        {
            string value;
            if (!_dinhDanh.TryGetValue(Resources.UiText.uc(), out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Looks for the nh() identity from source 0, then the uR() key with each fixed suffix in
        /// order, then any key starting with uR(), taking the first found while enumerating the
        /// dictionary. Returns null when none match.
        /// </summary>
        public string GetEcuName()
        {
            string name = GetIdentity(Resources.UiText.nh());
            if (name != null)
            {
                return name;
            }
            foreach (string suffix in new string[] { Resources.UiText.SS(), Resources.UiText.SU(), Resources.UiText.uQ(), Resources.UiText.uq() })
            {
                if (_dinhDanh.TryGetValue(Resources.UiText.uR() + suffix, out name))
                {
                    return name;
                }
            }
            foreach (KeyValuePair<string, string> entry in _dinhDanh)
            {
                if (entry.Key.StartsWith(Resources.UiText.uR()))
                {
                    return entry.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Routes nh() through GetEcuName so its fallbacks apply; any other name is read from
        /// source 0 only.
        /// </summary>
        public string GetIdentityOrDefault(string name)
        {
            if (name != Resources.UiText.nh())
            {
                return GetIdentity(name);
            }
            return GetEcuName();
        }

        /// <summary>
        /// Splits the Og() text from source 0 on '*' and returns the third part through CleanText,
        /// or null when there are fewer than three parts. GetHardwareId and GetDescription read the
        /// first and second parts of the same text.
        /// </summary>
        public string GetPartNumber()
        {
            string component = GetIdentity(Resources.UiText.Og());
            if (component == null)
            {
                return null;
            }
            string[] parts = component.Split('*');
            if (parts.Length < 3)
            {
                return null;
            }
            return CleanText(parts[2]);
        }

        public string GetHardwareId()
        {
            string component = GetIdentity(Resources.UiText.Og());
            if (component == null)
            {
                return null;
            }
            string[] parts = component.Split('*');
            if (parts.Length < 1)
            {
                return null;
            }
            return CleanText(parts[0]);
        }

        /// <summary>
        /// Returns the trimmed text if it contains at least one letter or digit, otherwise null;
        /// e.g. " AB12 " gives "AB12" and "..  " gives null.
        /// </summary>
        private static string CleanText(string text)
        {
            if (text == null)
            {
                return null;
            }
            foreach (char character in text)
            {
                if (char.IsLetterOrDigit(character))
                {
                    return text.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces matches of the ur() pattern with aL(), then trims spaces and dots; returns null
        /// when nothing remains.
        /// </summary>
        public string GetDescription()
        {
            string component = GetIdentity(Resources.UiText.Og());
            if (component == null)
            {
                return null;
            }
            string[] parts = component.Split('*');
            if (parts.Length < 2)
            {
                return null;
            }
            string description = Regex.Replace(parts[1], Resources.UiText.ur(), Resources.UiText.aL()).Trim(' ', '.');
            if (description.Length <= 0)
            {
                return null;
            }
            return description;
        }

        /// <summary>
        /// Reads the uS() entry. A first part equal to us() (ignoring case) is swapped for uT(),
        /// and the first two '*' parts are joined with aL(). Returns null when the entry is missing
        /// or the result is blank.
        /// </summary>
        public string GetOwnerInfo()
        {
            string value;
            if (!_dinhDanh.TryGetValue(Resources.UiText.uS(), out value))
            {
                return null;
            }
            string[] parts = value.Split('*');
            string first = parts[0].Trim();
            if (first.Equals(Resources.UiText.us(), StringComparison.OrdinalIgnoreCase))
            {
                first = Resources.UiText.uT();
            }
            string second = parts.Length >= 2 ? parts[1].Trim() : Resources.UiText.Empty2();
            string result = (first + Resources.UiText.aL() + second).Trim();
            if (result.Length <= 0)
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Lists every Og() identity with its source text as stored, except the ut() source. It
        /// splits at the last '@', unlike GetIdentitiesBySource, so the name part may itself
        /// contain '@'.
        /// </summary>
        public List<KeyValuePair<string, string>> GetRawIdentities()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> entry in _dinhDanh)
            {
                int separator = entry.Key.LastIndexOf('@');
                if (separator >= 0)
                {
                    string source = entry.Key.Substring(separator + 1);
                    if (source != Resources.UiText.ut() && entry.Key.Substring(0, separator) == Resources.UiText.Og())
                    {
                        result.Add(new KeyValuePair<string, string>(source, entry.Value));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a JSON object for one signal. Name and label are always present. The rest is
        /// either the uV() tail when there is no data, or the source, unit, min, mean (Tong /
        /// Count), max and sample count of the statistic FindStat picks.
        /// </summary>
        public string BuildParameterSummary(string name, string label)
        {
            SignalStats stats = FindStat(name);
            StringBuilder json = new StringBuilder(Resources.UiText.uU()).Append(LicenseReport.QuoteText(name)).Append(Resources.UiText.uu()).Append(LicenseReport.QuoteText(label));
            if (stats == null || stats.Count == 0L)
            {
                return json.Append(Resources.UiText.uV()).ToString();
            }
            return json.Append(Resources.UiText.uv()).Append(LicenseReport.QuoteText(stats.SourceAddress.ToString(Resources.UiText.ie())))
                .Append(Resources.UiText.uW()).Append(LicenseReport.QuoteText(stats.Unit))
                .Append(Resources.UiText.uw()).Append(LicenseReport.FormatNumber(stats.Min))
                .Append(Resources.UiText.uX()).Append(LicenseReport.FormatNumber(stats.Tong / stats.Count))
                .Append(Resources.UiText.ux()).Append(LicenseReport.FormatNumber(stats.Max))
                .Append(Resources.UiText.uY()).Append(stats.Count.ToString(CultureInfo.InvariantCulture))
                .Append('}').ToString();
        }

        public string BuildFaultList()
        {
            return BuildFaultJson(_loi.Values);
        }

        public string BuildOldFaultList()
        {
            return BuildFaultJson(_loiCu.Values);
        }

        /// <summary>
        /// Builds a JSON array with one object per fault and resolves the device name once per
        /// fault. SID-based faults skip the catalog rows and take their name from the group label.
        /// The codes field joins the distinct row codes with aC() and adds Vc() when there is more
        /// than one. The description is the first row's text, with VE() added when its Nguon starts
        /// with Vd(), or the name when there are no rows.
        /// </summary>
        private string BuildFaultJson(IEnumerable<FaultCode> faults)
        {
            StringBuilder json = new StringBuilder(Resources.UiText.HP());
            bool first = true;
            foreach (FaultCode fault in faults)
            {
                if (!first)
                {
                    json.Append(',');
                }
                first = false;
                string device = GetDeviceName(fault.SourceAddress);
                List<LookupRow> rows = fault.IsSidBased ? new List<LookupRow>() : LevelCatalog.GetRows(fault.SuspectParameterNumber, fault.FailureModeIdentifier, device);
                List<string> codes = new List<string>();
                foreach (LookupRow row in rows)
                {
                    if (!codes.Contains(row.Code))
                    {
                        codes.Add(row.Code);
                    }
                }
                string name = fault.IsSidBased ? PacketCodec.GetGroupLabel(PacketCodec.ToWireId(fault.SourceAddress), fault.SuspectParameterNumber) : LevelCatalog.GetSpellName(fault.SuspectParameterNumber, device);
                // A fault without a count gets the quoted tT() text in place of a number.
                json.Append(Resources.UiText.uy()).Append(fault.SuspectParameterNumber)
                    .Append(Resources.UiText.uZ()).Append(fault.FailureModeIdentifier)
                    .Append(Resources.UiText.uz()).Append(fault.HasOccurrenceCount ? fault.OccurrenceCount.ToString(CultureInfo.InvariantCulture) : LicenseReport.QuoteText(Resources.UiText.tT()))
                    .Append(Resources.UiText.VA()).Append(LicenseReport.QuoteText(fault.SourceAddress.ToString(Resources.UiText.ie())));
                if (fault.IsJ1587)
                {
                    json.Append(Resources.UiText.Va());
                }
                if (fault.IsSidBased)
                {
                    json.Append(Resources.UiText.VB());
                }
                json.Append(Resources.UiText.Vb()).Append(LicenseReport.QuoteText(LevelCatalog.GetLevelLabel(device)))
                    .Append(Resources.UiText.VC()).Append(LicenseReport.QuoteText(codes.Count > 0 ? string.Join(Resources.UiText.aC(), codes.ToArray()) + (codes.Count > 1 ? Resources.UiText.Vc() : Resources.UiText.Empty2()) : Resources.UiText.Empty2()))
                    .Append(Resources.UiText.VD());
                string description;
                if (rows.Count <= 0)
                {
                    description = name ?? Resources.UiText.Empty2();
                }
                else
                {
                    description = rows[0].Description + (rows[0].Nguon.StartsWith(Resources.UiText.Vd()) ? Resources.UiText.VE() : Resources.UiText.Empty2());
                }
                json.Append(LicenseReport.QuoteText(description)).Append('}');
            }
            return json.Append(']').ToString();
        }

        /// <summary>
        /// Returns a fixed not-applicable object unless IsRecognizedEngine holds. Otherwise it
        /// checks whether some signals held fixed values, which marks placeholders, or varied,
        /// which marks live data. It then picks status, tone and message from those two flags.
        /// </summary>
        public string BuildStatusSummary()
        {
            if (!IsRecognizedEngine())
            {
                return Resources.UiText.Ve() + LicenseReport.QuoteText(Localization.Translate(Resources.UiText.VF(), Resources.UiText.Vf())) + Resources.UiText.VG();
            }
            List<string> items = new List<string>();
            bool hasPlaceholder = false;
            bool hasLive = false;
            bool hasFixedValue = false;
            SignalStats modeStat = FindStat(Resources.UiText.sT());
            if (modeStat != null && modeStat.Count > 0L)
            {
                // Constant means Max and Min differ by less than 1e-9. Samples 7, 7, 7 give Max =
                // Min = 7 and count as a placeholder; samples 7 and 8 count as live and show as a
                // range.
                bool constant = Math.Abs(modeStat.Max - modeStat.Min) < 1e-09;
                if (constant && Math.Abs(modeStat.Max - 7d) < 1e-09)
                {
                    hasPlaceholder = true;
                    hasFixedValue = true;
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.Vg(), Resources.UiText.VH()), Localization.Translate(Resources.UiText.Vh(), Resources.UiText.VI()), true));
                }
                else
                {
                    hasLive = true;
                    string range = constant ? FormatLocal(modeStat.Last, Resources.UiText.nP()) : FormatLocal(modeStat.Min, Resources.UiText.nP()) + Resources.UiText.Vi() + FormatLocal(modeStat.Max, Resources.UiText.nP());
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.Vg(), Resources.UiText.VH()), range + Localization.Translate(Resources.UiText.VJ(), Resources.UiText.Vj()), false));
                }
            }
            SignalStats firstStat = FindStat(Resources.UiText.Re());
            SignalStats secondStat = FindStat(Resources.UiText.RF());
            if (firstStat != null && firstStat.Count > 0L && secondStat != null && secondStat.Count > 0L)
            {
                // A placeholder here needs both signals constant, with Re() at 100 and RF() at
                // -40, each within 1e-9.
                if (Math.Abs(firstStat.Max - firstStat.Min) < 1e-09 && Math.Abs(firstStat.Max - 100d) < 1e-09 && Math.Abs(secondStat.Max - secondStat.Min) < 1e-09 && Math.Abs(secondStat.Max + 40d) < 1e-09)
                {
                    hasPlaceholder = true;
                    hasFixedValue = true;
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.VK(), Resources.UiText.Vk()), Localization.Translate(Resources.UiText.VL(), Resources.UiText.Vl()), true));
                }
                else
                {
                    hasLive = true;
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.VK(), Resources.UiText.Vk()),
                        Localization.Translate(Resources.UiText.VM() + FormatRange(firstStat) + Resources.UiText.Vm() + FormatRange(secondStat) + Resources.UiText.VN(),
                            Resources.UiText.Vn() + FormatRange(firstStat) + Resources.UiText.VO() + FormatRange(secondStat) + Resources.UiText.Vo()), false));
                }
            }
            SignalStats thirdStat = FindStat(Resources.UiText.RZ());
            SignalStats fourthStat = FindStat(Resources.UiText.Ry());
            // Without placeholders, the RZ() and Ry() maxima get their own items; with any
            // placeholder they are merged into one item joined by Ol().
            if (!hasPlaceholder)
            {
                if (thirdStat != null && thirdStat.Count > 0L)
                {
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.VP(), Resources.UiText.Vp()), FormatLocal(thirdStat.Max, Resources.UiText.nP()) + Localization.Translate(Resources.UiText.VQ(), Resources.UiText.Vq()), false));
                }
                if (fourthStat != null && fourthStat.Count > 0L)
                {
                    items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.VR(), Resources.UiText.Vr()), FormatLocal(fourthStat.Max, Resources.UiText.nP()) + Resources.UiText.uG(), false));
                }
            }
            else if (thirdStat != null && thirdStat.Count > 0L || fourthStat != null && fourthStat.Count > 0L)
            {
                List<string> parts = new List<string>();
                if (thirdStat != null && thirdStat.Count > 0L)
                {
                    parts.Add(Localization.Translate(Resources.UiText.VS(), Resources.UiText.Vs()) + FormatLocal(thirdStat.Max, Resources.UiText.nP()) + Resources.UiText.uG());
                }
                if (fourthStat != null && fourthStat.Count > 0L)
                {
                    parts.Add(Localization.Translate(Resources.UiText.VT(), Resources.UiText.Vt()) + FormatLocal(fourthStat.Max, Resources.UiText.nP()) + Resources.UiText.uG());
                }
                items.Add(BuildCheckItem(Localization.Translate(Resources.UiText.VU(), Resources.UiText.Vu()), string.Join(Resources.UiText.Ol(), parts.ToArray()) + Localization.Translate(Resources.UiText.VV(), Resources.UiText.Vv()), false));
            }
            string status, tone, message;
            // Both flags true selects Vy(), placeholder only selects VW(), and live only selects
            // va(). Neither, meaning no sT(), Re() or RF() data, selects vC() with tone sf().
            if (hasPlaceholder && !hasLive)
            {
                status = Resources.UiText.VW();
                tone = hasFixedValue ? Resources.UiText.VX() : Resources.UiText.Vw();
                message = Localization.Translate(Resources.UiText.Vx(), Resources.UiText.VY());
            }
            else if (hasPlaceholder & hasLive)
            {
                status = Resources.UiText.Vy();
                tone = Resources.UiText.VZ();
                message = Localization.Translate(Resources.UiText.Vz(), Resources.UiText.vA());
            }
            else if (hasLive)
            {
                status = Resources.UiText.va();
                tone = Resources.UiText.VX();
                message = Localization.Translate(Resources.UiText.vB(), Resources.UiText.vb());
            }
            else
            {
                status = Resources.UiText.vC();
                tone = Resources.UiText.sf();
                message = Localization.Translate(Resources.UiText.vc(), Resources.UiText.vD());
            }
            return Resources.UiText.vd() + LicenseReport.QuoteText(status) + Resources.UiText.vE() + LicenseReport.QuoteText(tone) + Resources.UiText.ve() + LicenseReport.QuoteText(message) + Resources.UiText.vF() + string.Join(Resources.UiText.uJ(), items.ToArray()) + Resources.UiText.vf();
        }

        /// <summary>
        /// Builds one JSON check item; warning picks vh() over vH() for its flag.
        /// </summary>
        private static string BuildCheckItem(string label, string value, bool warning)
        {
            return Resources.UiText.uU() + LicenseReport.QuoteText(label) + Resources.UiText.vG() + LicenseReport.QuoteText(value) + Resources.UiText.vg() + (warning ? Resources.UiText.vh() : Resources.UiText.vH()) + Resources.UiText.vI();
        }

        /// <summary>
        /// Shows Last when Max and Min agree within 1e-9, otherwise Min, Vi(), Max, all through
        /// FormatLocal.
        /// </summary>
        private static string FormatRange(SignalStats stats)
        {
            if (!(Math.Abs(stats.Max - stats.Min) < 1e-09))
            {
                return FormatLocal(stats.Min, Resources.UiText.nP()) + Resources.UiText.Vi() + FormatLocal(stats.Max, Resources.UiText.nP());
            }
            return FormatLocal(stats.Last, Resources.UiText.nP());
        }

        /// <summary>
        /// Estimates power at the recorded torque-rpm peak from the NA() reference value. kW =
        /// product × reference / 100 / 9549, which is power = torque × rpm / 9549, and hp = kW ×
        /// 1.341. Example: 80 % at 1500 rpm with reference 2000 gives 120000 × 20 / 9549 ≈ 251.3
        /// kW, about 337 hp. Returns vi() when there is no reference statistic or no peak.
        /// </summary>
        public string BuildPowerReport()
        {
            SignalStats referenceStat = FindStat(Resources.UiText.NA());
            if (referenceStat == null || _dinhTichPcRpm <= 0d)
            {
                return Resources.UiText.vi();
            }
            double referenceTorque = referenceStat.Last;
            double kilowatts = _dinhTichPcRpm * referenceTorque / 100d / 9549d;
            return Resources.UiText.vJ() + LicenseReport.FormatNumber(referenceTorque)
                + Resources.UiText.vj() + LicenseReport.FormatNumber(_pcTaiDinh * referenceTorque / 100d)
                + Resources.UiText.vK() + LicenseReport.FormatNumber(_pcTaiDinh)
                + Resources.UiText.vk() + LicenseReport.FormatNumber(_rpmTaiDinh)
                + Resources.UiText.vL() + LicenseReport.FormatNumber(kilowatts)
                + Resources.UiText.vl() + LicenseReport.FormatNumber(kilowatts * 1.341)
                + Resources.UiText.vI();
        }

        /// <summary>
        /// Serialises one report item. A null number is passed on to FormatNumber, and null details
        /// become vo(). details is inserted without quoting, so callers pass BuildDetails output.
        /// </summary>
        private static string BuildReportItem(string id, string title, string status, string value, string unit, string note, double? number, string details)
        {
            return Resources.UiText.vM() + LicenseReport.QuoteText(id)
                + Resources.UiText.vm() + LicenseReport.QuoteText(title)
                + Resources.UiText.vN() + LicenseReport.QuoteText(status)
                + Resources.UiText.vn() + LicenseReport.QuoteText(value)
                + Resources.UiText.uW() + LicenseReport.QuoteText(unit)
                + Resources.UiText.uY() + LicenseReport.FormatNumber(number)
                + Resources.UiText.vO() + (details ?? Resources.UiText.vo())
                + Resources.UiText.ve() + LicenseReport.QuoteText(note)
                + Resources.UiText.vI();
        }

        /// <summary>
        /// Formats in the invariant culture, then swaps every '.' for ',' unless
        /// Localization.Bilingual is set; e.g. 12.5 becomes "12,5". Any '.' produced by the format
        /// string itself is swapped too.
        /// </summary>
        private static string FormatLocal(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture).Replace('.', Localization.Bilingual ? '.' : ',');
        }

        /// <summary>
        /// Returns label + ah() + value, plus aL() and the normalised unit when there is one, or
        /// null when there is no data. Each number is converted with UnitConverter.ConvertUnit, and
        /// a Min–Max range is shown unless the signal never changed.
        /// </summary>
        private string DetailStat(string label, string name, string format, string unit)
        {
            SignalStats stats = FindStat(name);
            if (stats == null || stats.Count == 0L)
            {
                return null;
            }
            string text = Math.Abs(stats.Max - stats.Min) < 1e-09
                ? FormatLocal(UnitConverter.ConvertUnit(stats.Last, unit), format)
                : FormatLocal(UnitConverter.ConvertUnit(stats.Min, unit), format) + Resources.UiText.Vi() + FormatLocal(UnitConverter.ConvertUnit(stats.Max, unit), format);
            string unitText = UnitConverter.NormalizeUnit(unit);
            return label + Resources.UiText.ah() + text + (string.IsNullOrEmpty(unitText) ? Resources.UiText.Empty2() : Resources.UiText.aL() + unitText);
        }

        /// <summary>
        /// NaN or infinity gives null, and BuildDetails then leaves the line out.
        /// </summary>
        private static string DetailValue(string label, double value, string format, string unit)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }
            string unitText = UnitConverter.NormalizeUnit(unit);
            return label + Resources.UiText.ah() + FormatLocal(UnitConverter.ConvertUnit(value, unit), format) + (string.IsNullOrEmpty(unitText) ? Resources.UiText.Empty2() : Resources.UiText.aL() + unitText);
        }

        /// <summary>
        /// Returns null when the flag was never counted, and the vP() text when every sample was 3.
        /// Otherwise it shows the count for value over the total with the vQ() suffix; e.g. 12 of
        /// 40 samples at 1 gives 12, bG(), 40.
        /// </summary>
        private string DetailFlag(string label, string name, int value)
        {
            long total = GetFlagTotal(name);
            if (total == 0L)
            {
                return null;
            }
            if (GetFlagCount(name, 3) == total)
            {
                return label + Resources.UiText.ah() + Localization.Translate(Resources.UiText.vP(), Resources.UiText.vp());
            }
            return label + Resources.UiText.ah() + GetFlagCount(name, value).ToString() + Resources.UiText.bG() + total.ToString() + Localization.Translate(Resources.UiText.vQ(), Resources.UiText.vq());
        }

        /// <summary>
        /// Turns detail lines into a JSON array of label/value objects and skips nulls. Each
        /// non-null line must contain '|': the label is the text before the first one and the value
        /// is everything after it.
        /// </summary>
        private static string BuildDetails(params string[] lines)
        {
            List<string> items = new List<string>();
            foreach (string line in lines)
            {
                if (line != null)
                {
                    int separator = line.IndexOf('|');
                    items.Add(Resources.UiText.uU() + LicenseReport.QuoteText(line.Substring(0, separator)) + Resources.UiText.vG() + LicenseReport.QuoteText(line.Substring(separator + 1)) + Resources.UiText.vI());
                }
            }
            return Resources.UiText.HP() + string.Join(Resources.UiText.uJ(), items.ToArray()) + Resources.UiText.bu();
        }

        /// <summary>
        /// Builds a JSON array of report items in a fixed order, one per area. Each item uses the
        /// statistic FindStat picks for the area's key signal, plus the extremes tracked by
        /// ProcessPgnFrame and TrackOperatingPoint. Every area yields exactly one item: a detailed
        /// one when its data exists, otherwise a shorter fallback with whatever detail lines still
        /// have data.
        /// </summary>
        public string BuildDiagnosticsReport()
        {
            List<string> items = new List<string>();
            SignalStats idleStat = FindStat(Resources.UiText.RB());
            SignalStats idleTargetStat = FindStat(Resources.UiText.Rb());
            // Three cases: idleStat has samples; only TrackOperatingPoint saw qualifying samples,
            // reported with status Wg(); or nothing, giving a bare item.
            if (idleStat != null && idleStat.Count > 0L)
            {
                // The minimum is quoted only when a qualifying sample exists; otherwise
                // _rpmKhongTaiMin is still double.MaxValue.
                string noLoadText = _demKhongTai > 0L ? Resources.UiText.vr() + FormatLocal(_rpmKhongTaiMin, Resources.UiText.nP()) + Resources.UiText.vS() : Resources.UiText.vR();
                items.Add(BuildReportItem(Resources.UiText.vs(), Localization.Translate(Resources.UiText.vT(), Resources.UiText.vt()), Resources.UiText.vU(), FormatLocal(idleStat.Last, Resources.UiText.nP()), Localization.Translate(Resources.UiText.vu(), Resources.UiText.vV()),
                    Localization.Translate(
                        Resources.UiText.vv() + FormatLocal(idleStat.Last, Resources.UiText.nP()) + Resources.UiText.vS() + noLoadText + (idleTargetStat != null && idleTargetStat.Count > 0L ? Resources.UiText.vW() + FormatLocal(idleTargetStat.Last, Resources.UiText.nP()) + Resources.UiText.vS() : Resources.UiText.Empty2()) + Resources.UiText.vw(),
                        Resources.UiText.vX() + FormatLocal(idleStat.Last, Resources.UiText.nP()) + Resources.UiText.vx() + (_demKhongTai > 0L ? Resources.UiText.vy() + FormatLocal(_rpmKhongTaiMin, Resources.UiText.nP()) + Resources.UiText.vx() : Resources.UiText.vY()) + (idleTargetStat != null && idleTargetStat.Count > 0L ? Resources.UiText.vZ() + FormatLocal(idleTargetStat.Last, Resources.UiText.nP()) + Resources.UiText.vx() : Resources.UiText.Empty2()) + Resources.UiText.vz()),
                    idleStat.Last,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.WA(), Resources.UiText.Wa()), Resources.UiText.RB(), Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailStat(Localization.Translate(Resources.UiText.WB(), Resources.UiText.Wb()), Resources.UiText.Rb(), Resources.UiText.nP(), Resources.UiText.vu()),
                        _demKhongTai > 0L ? DetailValue(Localization.Translate(Resources.UiText.WC(), Resources.UiText.Wc()), _rpmKhongTaiMin, Resources.UiText.nP(), Resources.UiText.vu()) : null,
                        DetailStat(Localization.Translate(Resources.UiText.WD(), Resources.UiText.Wd()), Resources.UiText.Ni(), Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailStat(Localization.Translate(Resources.UiText.WE(), Resources.UiText.We()), Resources.UiText.QI(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.WF(), Resources.UiText.Wf()), Resources.UiText.QM(), Resources.UiText.nP(), Resources.UiText.WG()))));
            }
            else if (_demKhongTai > 0L)
            {
                items.Add(BuildReportItem(Resources.UiText.vs(), Localization.Translate(Resources.UiText.vT(), Resources.UiText.vt()), Resources.UiText.Wg(), FormatLocal(_rpmKhongTaiMin, Resources.UiText.nP()), Localization.Translate(Resources.UiText.vu(), Resources.UiText.vV()), Resources.UiText.WH(), _rpmKhongTaiMin,
                    BuildDetails(
                        DetailValue(Localization.Translate(Resources.UiText.WC(), Resources.UiText.Wc()), _rpmKhongTaiMin, Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailStat(Localization.Translate(Resources.UiText.WD(), Resources.UiText.Wd()), Resources.UiText.Ni(), Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailStat(Localization.Translate(Resources.UiText.WF(), Resources.UiText.Wf()), Resources.UiText.QM(), Resources.UiText.nP(), Resources.UiText.WG()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.vs(), Localization.Translate(Resources.UiText.vT(), Resources.UiText.vt()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Resources.UiText.Wh(), null, null));
            }

            // Needs both an NA() statistic and a torque-rpm peak, and uses the same power formula
            // as BuildPowerReport. The value shown is the peak percent of the reference, e.g. 80 %
            // of 2000 gives 1600.
            SignalStats referenceStat = FindStat(Resources.UiText.NA());
            if (referenceStat != null && referenceStat.Count > 0L && _dinhTichPcRpm > 0d)
            {
                double kilowatts = _dinhTichPcRpm * referenceStat.Last / 100d / 9549d;
                items.Add(BuildReportItem(Resources.UiText.WI(), Localization.Translate(Resources.UiText.Wi(), Resources.UiText.WJ()), Resources.UiText.vU(), FormatLocal(_pcTaiDinh * referenceStat.Last / 100d, Resources.UiText.nP()), Resources.UiText.Wj(),
                    Localization.Translate(
                        Resources.UiText.WK() + FormatLocal(_pcTaiDinh, Resources.UiText.nP()) + Resources.UiText.Wk() + FormatLocal(_rpmTaiDinh, Resources.UiText.nP()) + Resources.UiText.WL() + FormatLocal(kilowatts * 1.341, Resources.UiText.nP()) + Resources.UiText.Wl() + FormatLocal(referenceStat.Last, Resources.UiText.nP()) + Resources.UiText.WM(),
                        Resources.UiText.Wm() + FormatLocal(_pcTaiDinh, Resources.UiText.nP()) + Resources.UiText.WN() + FormatLocal(_rpmTaiDinh, Resources.UiText.nP()) + Resources.UiText.Wn() + FormatLocal(kilowatts * 1.341, Resources.UiText.nP()) + Resources.UiText.WO() + FormatLocal(referenceStat.Last, Resources.UiText.nP()) + Resources.UiText.Wo()),
                    _pcTaiDinh * referenceStat.Last / 100d,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.WP(), Resources.UiText.Wp()), Resources.UiText.NA(), Resources.UiText.nP(), Resources.UiText.Wj()),
                        DetailValue(Localization.Translate(Resources.UiText.WQ(), Resources.UiText.Wq()), _pcTaiDinh, Resources.UiText.nP(), Resources.UiText.an()),
                        DetailValue(Localization.Translate(Resources.UiText.WR(), Resources.UiText.Wr()), _rpmTaiDinh, Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailValue(Localization.Translate(Resources.UiText.pP(), Resources.UiText.pp()), kilowatts * 1.341, Resources.UiText.nP(), Resources.UiText.WS()),
                        DetailStat(Localization.Translate(Resources.UiText.Ws(), Resources.UiText.WT()), Resources.UiText.QH(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.Wt(), Resources.UiText.WU()), Resources.UiText.QG(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.Wu(), Resources.UiText.WV()), Resources.UiText.QK(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.Wv(), Resources.UiText.WW()), Resources.UiText.Qi(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.Ww(), Resources.UiText.WX()), Resources.UiText.qL(), Resources.UiText.nP(), Resources.UiText.ql()),
                        DetailStat(Localization.Translate(Resources.UiText.Wx(), Resources.UiText.WY()), Resources.UiText.qB(), Resources.UiText.HO(), Resources.UiText.qb()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.WI(), Localization.Translate(Resources.UiText.Wi(), Resources.UiText.WJ()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.Wy(), Resources.UiText.WZ()), null,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.WP(), Resources.UiText.Wp()), Resources.UiText.NA(), Resources.UiText.nP(), Resources.UiText.Wj()),
                        DetailStat(Localization.Translate(Resources.UiText.Wt(), Resources.UiText.WU()), Resources.UiText.QG(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.Wv(), Resources.UiText.WW()), Resources.UiText.Qi(), Resources.UiText.nP(), Resources.UiText.an()))));
            }

            SignalStats retarderStat = FindStat(Resources.UiText.RK());
            SignalStats retarderLowStat = FindStat(Resources.UiText.RJ());
            // True once any source has sent PGN 65249.
            bool hasBrakeController = _hopPhanh.Count > 0;
            string brakeSources = Resources.UiText.Empty2();
            // Collects sources whose NAME function is 12 or 13 as FA() + source + a translated
            // label for that function, joined by Ol().
            foreach (KeyValuePair<int, int> function in _chucNang)
            {
                if (function.Value == 12 || function.Value == 13)
                {
                    brakeSources = brakeSources + (brakeSources.Length > 0 ? Resources.UiText.Ol() : Resources.UiText.Empty2()) + Resources.UiText.FA() + function.Key.ToString(Resources.UiText.ie()) + (function.Value == 12 ? Localization.Translate(Resources.UiText.wa(), Resources.UiText.wB()) : Localization.Translate(Resources.UiText.Wz(), Resources.UiText.wA()));
                }
            }
            if (retarderStat != null && retarderStat.Count > 0L)
            {
                // lowSeen is true when RJ() ever went below -3, and the wording then includes that
                // minimum.
                bool lowSeen = retarderLowStat != null && retarderLowStat.Count > 0L && retarderLowStat.Min < -3d;
                items.Add(BuildReportItem(Resources.UiText.wb(), Localization.Translate(Resources.UiText.wC(), Resources.UiText.wc()), Resources.UiText.vU(), FormatLocal(retarderStat.Min, Resources.UiText.nP()), Localization.Translate(Resources.UiText.wD(), Resources.UiText.wd()),
                    Localization.Translate(
                        Resources.UiText.wE() + (brakeSources.Length > 0 ? Resources.UiText.Ov() + brakeSources + Resources.UiText.w() : Resources.UiText.Empty2()) + Resources.UiText.we() + FormatLocal(retarderStat.Min, Resources.UiText.nP()) + Resources.UiText.wF() + FormatLocal(retarderStat.Max, Resources.UiText.nP()) + Resources.UiText.wf() + (hasBrakeController ? Resources.UiText.wG() : Resources.UiText.Empty2()) + Resources.UiText.JE() + (lowSeen ? Resources.UiText.wH() + FormatLocal(retarderLowStat.Min, Resources.UiText.nP()) + Resources.UiText.wh() : Resources.UiText.wg()) + Resources.UiText.wI(),
                        Resources.UiText.wi() + (brakeSources.Length > 0 ? Resources.UiText.Ov() + brakeSources + Resources.UiText.w() : Resources.UiText.Empty2()) + Resources.UiText.wJ() + FormatLocal(retarderStat.Min, Resources.UiText.nP()) + Resources.UiText.wj() + FormatLocal(retarderStat.Max, Resources.UiText.nP()) + Resources.UiText.wK() + (hasBrakeController ? Resources.UiText.wk() : Resources.UiText.Empty2()) + Resources.UiText.JE() + (lowSeen ? Resources.UiText.wl() + FormatLocal(retarderLowStat.Min, Resources.UiText.nP()) + Resources.UiText.wh() : Resources.UiText.wL()) + Resources.UiText.wM()),
                    retarderStat.Min,
                    BuildDetails(
                        DetailValue(Localization.Translate(Resources.UiText.wm(), Resources.UiText.wN()), retarderStat.Min, Resources.UiText.nP(), Resources.UiText.an()),
                        DetailValue(Localization.Translate(Resources.UiText.wn(), Resources.UiText.wO()), retarderStat.Max, Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.wo(), Resources.UiText.wP()), Resources.UiText.RJ(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.wp(), Resources.UiText.wQ()), Resources.UiText.Rj(), Resources.UiText.nP(), Resources.UiText.an()),
                        brakeSources.Length > 0 ? Localization.Translate(Resources.UiText.wq(), Resources.UiText.wR()) + Resources.UiText.ah() + brakeSources : null,
                        hasBrakeController ? Localization.Translate(Resources.UiText.wr(), Resources.UiText.wS()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.ws(), Resources.UiText.wT()) : null,
                        DetailFlag(Localization.Translate(Resources.UiText.wt(), Resources.UiText.wU()), Resources.UiText.sA(), 1),
                        DetailStat(Localization.Translate(Resources.UiText.wu(), Resources.UiText.wV()), Resources.UiText.qd(), Resources.UiText.nP(), Resources.UiText.qE()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.wb(), Localization.Translate(Resources.UiText.wC(), Resources.UiText.wc()), Resources.UiText.vU(), Localization.Translate(Resources.UiText.wv(), Resources.UiText.wW()), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.ww(), Resources.UiText.wX()), null,
                    BuildDetails(
                        Localization.Translate(Resources.UiText.wx(), Resources.UiText.wY()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.wy(), Resources.UiText.wZ()),
                        brakeSources.Length > 0 ? Localization.Translate(Resources.UiText.wz(), Resources.UiText.XA()) + Resources.UiText.ah() + brakeSources : Localization.Translate(Resources.UiText.wz(), Resources.UiText.XA()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.wv(), Resources.UiText.wW()),
                        DetailStat(Localization.Translate(Resources.UiText.wu(), Resources.UiText.wV()), Resources.UiText.qd(), Resources.UiText.nP(), Resources.UiText.qE()))));
            }

            long flagTotal = GetFlagTotal(Resources.UiText.Sz());
            long flagActive = GetFlagCount(Resources.UiText.Sz(), 1);
            long otherActive = GetFlagCount(Resources.UiText.SZ(), 1);
            // When every counted Sz() sample and every SZ() sample was 3, a not-available item is
            // built. If SZ() was never counted, both sides of its check are 0, so Sz() alone
            // decides. Otherwise, when Sz() has any count, the value text prefers SZ() at 1, then
            // Sz() at 1.
            if (flagTotal > 0L && GetFlagCount(Resources.UiText.Sz(), 3) == flagTotal && GetFlagCount(Resources.UiText.SZ(), 3) == GetFlagTotal(Resources.UiText.SZ()))
            {
                items.Add(BuildReportItem(Resources.UiText.Tn(), Localization.Translate(Resources.UiText.Xa(), Resources.UiText.XB()), Resources.UiText.vU(), Localization.Translate(Resources.UiText.Xb(), Resources.UiText.XC()), Resources.UiText.Empty2(),
                    Localization.Translate(Resources.UiText.Xc() + flagTotal.ToString() + Resources.UiText.XD(), Resources.UiText.Xd() + flagTotal.ToString() + Resources.UiText.XE()), null,
                    BuildDetails(
                        Localization.Translate(Resources.UiText.Xe(), Resources.UiText.XF()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.vP(), Resources.UiText.vp()),
                        Localization.Translate(Resources.UiText.Xf(), Resources.UiText.XG()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.vP(), Resources.UiText.vp()),
                        DetailStat(Localization.Translate(Resources.UiText.Xg(), Resources.UiText.XH()), Resources.UiText.qe(), Resources.UiText.nP(), Resources.UiText.qE()),
                        DetailFlag(Localization.Translate(Resources.UiText.Xh(), Resources.UiText.XI()), Resources.UiText.sA(), 1),
                        DetailStat(Localization.Translate(Resources.UiText.wu(), Resources.UiText.wV()), Resources.UiText.qd(), Resources.UiText.nP(), Resources.UiText.qE()))));
            }
            else if (flagTotal > 0L)
            {
                SignalStats levelStat = FindStat(Resources.UiText.qe());
                items.Add(BuildReportItem(Resources.UiText.Tn(), Localization.Translate(Resources.UiText.Xa(), Resources.UiText.XB()), Resources.UiText.vU(),
                    otherActive > 0L ? Localization.Translate(Resources.UiText.Xk(), Resources.UiText.XL()) : flagActive > 0L ? Localization.Translate(Resources.UiText.Xj(), Resources.UiText.XK()) : Localization.Translate(Resources.UiText.Xi(), Resources.UiText.XJ()),
                    Resources.UiText.Empty2(),
                    Localization.Translate(
                        Resources.UiText.Xl() + flagActive.ToString() + Resources.UiText.bG() + flagTotal.ToString() + Resources.UiText.XM() + otherActive.ToString() + Resources.UiText.bG() + flagTotal.ToString() + Resources.UiText.vQ() + (levelStat != null && levelStat.Count > 0L && levelStat.Max > 0d ? Resources.UiText.Xm() + FormatLocal(levelStat.Max, Resources.UiText.nP()) + Resources.UiText.uI() : Resources.UiText.Empty2()) + Resources.UiText.XN(),
                        Resources.UiText.Xn() + flagActive.ToString() + Resources.UiText.bG() + flagTotal.ToString() + Resources.UiText.XO() + otherActive.ToString() + Resources.UiText.bG() + flagTotal.ToString() + Resources.UiText.vq() + (levelStat != null && levelStat.Count > 0L && levelStat.Max > 0d ? Resources.UiText.Xo() + FormatLocal(levelStat.Max, Resources.UiText.nP()) + Resources.UiText.uI() : Resources.UiText.Empty2()) + Resources.UiText.XP()),
                    flagActive,
                    BuildDetails(
                        DetailFlag(Localization.Translate(Resources.UiText.Xp(), Resources.UiText.XQ()), Resources.UiText.Sz(), 1),
                        DetailFlag(Localization.Translate(Resources.UiText.Xf(), Resources.UiText.XG()), Resources.UiText.SZ(), 1),
                        DetailStat(Localization.Translate(Resources.UiText.Xg(), Resources.UiText.XH()), Resources.UiText.qe(), Resources.UiText.nP(), Resources.UiText.qE()),
                        DetailFlag(Localization.Translate(Resources.UiText.Xh(), Resources.UiText.XI()), Resources.UiText.sA(), 1),
                        DetailFlag(Localization.Translate(Resources.UiText.Xq(), Resources.UiText.XR()), Resources.UiText.sa(), 1),
                        DetailFlag(Localization.Translate(Resources.UiText.Xr(), Resources.UiText.XS()), Resources.UiText.sB(), 1),
                        DetailFlag(Localization.Translate(Resources.UiText.Xs(), Resources.UiText.XT()), Resources.UiText.sb(), 1),
                        DetailStat(Localization.Translate(Resources.UiText.wu(), Resources.UiText.wV()), Resources.UiText.qd(), Resources.UiText.nP(), Resources.UiText.qE()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.Tn(), Localization.Translate(Resources.UiText.Xa(), Resources.UiText.XB()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Resources.UiText.Xt(), null,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.wu(), Resources.UiText.wV()), Resources.UiText.qd(), Resources.UiText.nP(), Resources.UiText.qE()))));
            }

            SignalStats boostStat = FindStat(Resources.UiText.QU());
            // Reported when QU() ever exceeded 0. The peak is also shown divided by 6.895, and
            // _rpmBoostDinh (the Ni() value at the peak) is added when it is above 0.
            if (boostStat != null && boostStat.Count > 0L && boostStat.Max > 0d)
            {
                SignalStats airFlowStat = FindStat(Resources.UiText.qF());
                items.Add(BuildReportItem(Resources.UiText.XU(), Localization.Translate(Resources.UiText.Xu(), Resources.UiText.XV()), Resources.UiText.vU(), FormatLocal(boostStat.Max, Resources.UiText.nP()), Resources.UiText.QQ(),
                    Localization.Translate(
                        Resources.UiText.Xv() + FormatLocal(boostStat.Max, Resources.UiText.nP()) + Resources.UiText.XW() + FormatLocal(boostStat.Max / 6.895, Resources.UiText.nP()) + Resources.UiText.Xw() + (_rpmBoostDinh > 0d ? Resources.UiText.XX() + FormatLocal(_rpmBoostDinh, Resources.UiText.nP()) + Resources.UiText.Ok() : Resources.UiText.Empty2()) + (airFlowStat != null && airFlowStat.Count > 0L ? Resources.UiText.Xx() + FormatLocal(airFlowStat.Max / 1000d, Resources.UiText.nP()) + Resources.UiText.XY() : Resources.UiText.Empty2()) + Resources.UiText.Xy(),
                        Resources.UiText.XZ() + FormatLocal(boostStat.Max, Resources.UiText.nP()) + Resources.UiText.XW() + FormatLocal(boostStat.Max / 6.895, Resources.UiText.nP()) + Resources.UiText.Xw() + (_rpmBoostDinh > 0d ? Resources.UiText.Xz() + FormatLocal(_rpmBoostDinh, Resources.UiText.nP()) + Resources.UiText.uF() : Resources.UiText.Empty2()) + (airFlowStat != null && airFlowStat.Count > 0L ? Resources.UiText.xA() + FormatLocal(airFlowStat.Max / 1000d, Resources.UiText.nP()) + Resources.UiText.xa() : Resources.UiText.Empty2()) + Resources.UiText.xB()),
                    boostStat.Max,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.xb(), Resources.UiText.xC()), Resources.UiText.QU(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailValue(Localization.Translate(Resources.UiText.xc(), Resources.UiText.xD()), boostStat.Max / 6.895, Resources.UiText.HO(), Resources.UiText.xd()),
                        _rpmBoostDinh > 0d ? DetailValue(Localization.Translate(Resources.UiText.xE(), Resources.UiText.xe()), _rpmBoostDinh, Resources.UiText.nP(), Resources.UiText.vu()) : null,
                        DetailStat(Localization.Translate(Resources.UiText.xF(), Resources.UiText.xf()), Resources.UiText.qF(), Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailStat(Localization.Translate(Resources.UiText.xG(), Resources.UiText.xg()), Resources.UiText.Ri(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.xH(), Resources.UiText.xh()), Resources.UiText.Qu(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xI(), Resources.UiText.xi()), Resources.UiText.QX(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xJ(), Resources.UiText.xj()), Resources.UiText.Qv(), Resources.UiText.xK(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.Wv(), Resources.UiText.WW()), Resources.UiText.Qi(), Resources.UiText.nP(), Resources.UiText.an()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.XU(), Localization.Translate(Resources.UiText.Xu(), Resources.UiText.XV()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.xk(), Resources.UiText.xL()), null,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.xI(), Resources.UiText.xi()), Resources.UiText.QX(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xH(), Resources.UiText.xh()), Resources.UiText.Qu(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.Wv(), Resources.UiText.WW()), Resources.UiText.Qi(), Resources.UiText.nP(), Resources.UiText.an()))));
            }

            SignalStats temperatureStat = FindStat(Resources.UiText.QW());
            SignalStats secondTemperatureStat = FindStat(Resources.UiText.RH());
            // The item uses QW()'s maximum and its mean (Tong / Count), and adds RH()'s maximum
            // when present. The two fixed DetailValue entries appear in both branches regardless
            // of data.
            if (temperatureStat != null && temperatureStat.Count > 0L)
            {
                items.Add(BuildReportItem(Resources.UiText.xl(), Localization.Translate(Resources.UiText.xM(), Resources.UiText.xm()), Resources.UiText.vU(), FormatLocal(temperatureStat.Max, Resources.UiText.nP()), Resources.UiText.WG(),
                    Localization.Translate(
                        Resources.UiText.Xv() + FormatLocal(temperatureStat.Max, Resources.UiText.nP()) + Resources.UiText.xN() + FormatLocal(temperatureStat.Tong / temperatureStat.Count, Resources.UiText.nP()) + Resources.UiText.xn() + (secondTemperatureStat != null && secondTemperatureStat.Count > 0L ? Resources.UiText.xO() + FormatLocal(secondTemperatureStat.Max, Resources.UiText.nP()) + Resources.UiText.xn() : Resources.UiText.Empty2()) + Resources.UiText.xo(),
                        Resources.UiText.XZ() + FormatLocal(temperatureStat.Max, Resources.UiText.nP()) + Resources.UiText.xP() + FormatLocal(temperatureStat.Tong / temperatureStat.Count, Resources.UiText.nP()) + Resources.UiText.xn() + (secondTemperatureStat != null && secondTemperatureStat.Count > 0L ? Resources.UiText.xp() + FormatLocal(secondTemperatureStat.Max, Resources.UiText.nP()) + Resources.UiText.xn() : Resources.UiText.Empty2()) + Resources.UiText.xQ()),
                    temperatureStat.Max,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.xq(), Resources.UiText.xR()), Resources.UiText.QW(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xr(), Resources.UiText.xS()), Resources.UiText.RH(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailValue(Localization.Translate(Resources.UiText.xs(), Resources.UiText.xT()), 788d, Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailValue(Localization.Translate(Resources.UiText.xt(), Resources.UiText.xU()), 815d, Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xu(), Resources.UiText.xV()), Resources.UiText.QM(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xv(), Resources.UiText.xW()), Resources.UiText.Qn(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xw(), Resources.UiText.xX()), Resources.UiText.qv(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.xx(), Resources.UiText.xY()), Resources.UiText.Qt(), Resources.UiText.HO(), Resources.UiText.QQ()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.xl(), Localization.Translate(Resources.UiText.xy(), Resources.UiText.xZ()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.xz(), Resources.UiText.YA()), null,
                    BuildDetails(
                        Localization.Translate(Resources.UiText.Ya(), Resources.UiText.YB()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.Yb(), Resources.UiText.YC()),
                        Localization.Translate(Resources.UiText.Yc(), Resources.UiText.YD()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.Yb(), Resources.UiText.YC()),
                        DetailValue(Localization.Translate(Resources.UiText.xs(), Resources.UiText.xT()), 788d, Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailValue(Localization.Translate(Resources.UiText.xt(), Resources.UiText.xU()), 815d, Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xu(), Resources.UiText.xV()), Resources.UiText.QM(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xv(), Resources.UiText.xW()), Resources.UiText.Qn(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xH(), Resources.UiText.xh()), Resources.UiText.Qu(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xw(), Resources.UiText.xX()), Resources.UiText.qv(), Resources.UiText.nP(), Resources.UiText.an()),
                        DetailStat(Localization.Translate(Resources.UiText.xr(), Resources.UiText.xS()), Resources.UiText.RH(), Resources.UiText.nP(), Resources.UiText.WG()))));
            }

            // Present only after TrackOperatingPoint found a qualifying ratio; it is reported with
            // status Wg() and the Ni() and Qi() values at the minimum.
            if (_khiNhienLieuThapNhat < double.MaxValue)
            {
                SignalStats intakeStat = FindStat(Resources.UiText.RI());
                items.Add(BuildReportItem(Resources.UiText.Yd(), Localization.Translate(Resources.UiText.YE(), Resources.UiText.Ye()), Resources.UiText.Wg(), FormatLocal(_khiNhienLieuThapNhat, Resources.UiText.HO()), Localization.Translate(Resources.UiText.YF(), Resources.UiText.Yf()),
                    Localization.Translate(
                        Resources.UiText.YG() + FormatLocal(_khiNhienLieuThapNhat, Resources.UiText.HO()) + Resources.UiText.Yg() + FormatLocal(_rpmKhiThapNhat, Resources.UiText.nP()) + Resources.UiText.YH() + FormatLocal(_taiKhiThapNhat, Resources.UiText.nP()) + Resources.UiText.Yh() + (intakeStat != null && intakeStat.Count > 0L ? Resources.UiText.YI() + FormatLocal(intakeStat.Max, Resources.UiText.nP()) + Resources.UiText.Yi() : Resources.UiText.Empty2()) + Resources.UiText.YJ(),
                        Resources.UiText.Yj() + FormatLocal(_khiNhienLieuThapNhat, Resources.UiText.HO()) + Resources.UiText.YK() + FormatLocal(_rpmKhiThapNhat, Resources.UiText.nP()) + Resources.UiText.Yk() + FormatLocal(_taiKhiThapNhat, Resources.UiText.nP()) + Resources.UiText.YL() + (intakeStat != null && intakeStat.Count > 0L ? Resources.UiText.Yl() + FormatLocal(intakeStat.Max, Resources.UiText.nP()) + Resources.UiText.Yi() : Resources.UiText.Empty2()) + Resources.UiText.YM()),
                    _khiNhienLieuThapNhat,
                    BuildDetails(
                        DetailValue(Localization.Translate(Resources.UiText.Ym(), Resources.UiText.YN()), _khiNhienLieuThapNhat, Resources.UiText.HO(), Resources.UiText.Empty2()),
                        DetailValue(Localization.Translate(Resources.UiText.WR(), Resources.UiText.Wr()), _rpmKhiThapNhat, Resources.UiText.nP(), Resources.UiText.vu()),
                        DetailValue(Localization.Translate(Resources.UiText.Yn(), Resources.UiText.YO()), _taiKhiThapNhat, Resources.UiText.nP(), Resources.UiText.an()),
                        Localization.Translate(Resources.UiText.Yo(), Resources.UiText.YP()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.Yp(), Resources.UiText.YQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xG(), Resources.UiText.xg()), Resources.UiText.Ri(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.Yq(), Resources.UiText.YR()), Resources.UiText.RI(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.Wx(), Resources.UiText.WY()), Resources.UiText.qB(), Resources.UiText.HO(), Resources.UiText.qb()),
                        DetailStat(Localization.Translate(Resources.UiText.xb(), Resources.UiText.xC()), Resources.UiText.QU(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.Ww(), Resources.UiText.WX()), Resources.UiText.qL(), Resources.UiText.nP(), Resources.UiText.ql()),
                        DetailStat(Localization.Translate(Resources.UiText.xJ(), Resources.UiText.xj()), Resources.UiText.Qv(), Resources.UiText.xK(), Resources.UiText.QQ()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.Yd(), Localization.Translate(Resources.UiText.YE(), Resources.UiText.Ye()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.Yr(), Resources.UiText.YS()), null,
                    BuildDetails(
                        DetailStat(Localization.Translate(Resources.UiText.xG(), Resources.UiText.xg()), Resources.UiText.Ri(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.Yq(), Resources.UiText.YR()), Resources.UiText.RI(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.Wx(), Resources.UiText.WY()), Resources.UiText.qB(), Resources.UiText.HO(), Resources.UiText.qb()),
                        DetailStat(Localization.Translate(Resources.UiText.Wv(), Resources.UiText.WW()), Resources.UiText.Qi(), Resources.UiText.nP(), Resources.UiText.an()))));
            }

            SignalStats massFlowStat = FindStat(Resources.UiText.qF());
            if (massFlowStat != null && massFlowStat.Count > 0L && massFlowStat.Max > 0d)
            {
                // Peak QU() over peak qF() / 1000; e.g. 250 over 500 / 1000 = 0.5 gives 500. It
                // stays 0, which hides the line, when the boost statistic from the earlier section
                // is missing or never positive.
                double ratio = boostStat != null && boostStat.Max > 0d ? boostStat.Max / (massFlowStat.Max / 1000d) : 0d;
                items.Add(BuildReportItem(Resources.UiText.Ys(), Localization.Translate(Resources.UiText.YT(), Resources.UiText.Yt()), Resources.UiText.vU(), FormatLocal(massFlowStat.Max / 1000d, Resources.UiText.nP()), Localization.Translate(Resources.UiText.YU(), Resources.UiText.Yu()),
                    Localization.Translate(
                        Resources.UiText.Xv() + FormatLocal(massFlowStat.Max / 1000d, Resources.UiText.nP()) + Resources.UiText.XY() + (ratio > 0d ? Resources.UiText.YV() + FormatLocal(ratio, Resources.UiText.HO()) + Resources.UiText.Yv() : Resources.UiText.Empty2()) + Resources.UiText.YW(),
                        Resources.UiText.XZ() + FormatLocal(massFlowStat.Max / 1000d, Resources.UiText.nP()) + Resources.UiText.xa() + (ratio > 0d ? Resources.UiText.Yw() + FormatLocal(ratio, Resources.UiText.HO()) + Resources.UiText.YX() : Resources.UiText.Empty2()) + Resources.UiText.Yx()),
                    massFlowStat.Max / 1000d,
                    BuildDetails(
                        DetailValue(Localization.Translate(Resources.UiText.YY(), Resources.UiText.Yy()), massFlowStat.Max / 1000d, Resources.UiText.nP(), Localization.Translate(Resources.UiText.YU(), Resources.UiText.YZ())),
                        ratio > 0d ? DetailValue(Localization.Translate(Resources.UiText.Yz(), Resources.UiText.yA()), ratio, Resources.UiText.HO(), Resources.UiText.QQ()) : null,
                        DetailStat(Localization.Translate(Resources.UiText.xb(), Resources.UiText.xC()), Resources.UiText.QU(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xH(), Resources.UiText.xh()), Resources.UiText.Qu(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xG(), Resources.UiText.xg()), Resources.UiText.Ri(), Resources.UiText.nP(), Resources.UiText.Ql()),
                        DetailStat(Localization.Translate(Resources.UiText.xJ(), Resources.UiText.xj()), Resources.UiText.Qv(), Resources.UiText.xK(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xv(), Resources.UiText.xW()), Resources.UiText.Qn(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.ya(), Resources.UiText.yB()), Resources.UiText.Qr(), Resources.UiText.nP(), Resources.UiText.QQ()))));
            }
            else
            {
                items.Add(BuildReportItem(Resources.UiText.Ys(), Localization.Translate(Resources.UiText.YT(), Resources.UiText.Yt()), Resources.UiText.sf(), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Localization.Translate(Resources.UiText.yb(), Resources.UiText.yC()), null,
                    BuildDetails(
                        Localization.Translate(Resources.UiText.yc(), Resources.UiText.yD()) + Resources.UiText.ah() + Localization.Translate(Resources.UiText.Yb(), Resources.UiText.YC()),
                        DetailStat(Localization.Translate(Resources.UiText.xb(), Resources.UiText.xC()), Resources.UiText.QU(), Resources.UiText.nP(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.xH(), Resources.UiText.xh()), Resources.UiText.Qu(), Resources.UiText.nP(), Resources.UiText.WG()),
                        DetailStat(Localization.Translate(Resources.UiText.xJ(), Resources.UiText.xj()), Resources.UiText.Qv(), Resources.UiText.xK(), Resources.UiText.QQ()),
                        DetailStat(Localization.Translate(Resources.UiText.ya(), Resources.UiText.yB()), Resources.UiText.Qr(), Resources.UiText.nP(), Resources.UiText.QQ()))));
            }
            // Items are joined with uJ() between HP() and bu().
            return Resources.UiText.HP() + string.Join(Resources.UiText.uJ(), items.ToArray()) + Resources.UiText.bu();
        }

        /// <summary>
        /// Closes the series and event logs first, ignoring errors, so any later LogEvent or
        /// RecordSample writes nothing. It then writes six report files into folder, each
        /// overwritten with a UTF-8 BOM. Errors from the report files are not caught and reach the
        /// caller; the files already written stay complete.
        /// </summary>
        public void SaveReports(string folder)
        {
            try
            {
                if (_ts != null)
                {
                    _ts.Flush();
                    _ts.Close();
                    _ts = null;
                }
            }
            catch
            {
            }
            try
            {
                if (_sk != null)
                {
                    _sk.Flush();
                    _sk.Close();
                    _sk = null;
                }
            }
            catch
            {
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.yd()), false, new UTF8Encoding(true)))
            {
                // The statistics table is sorted by key, so rows keep a stable order between runs.
                // The mean divides Tong by Count, which is at least 1 for every stored key.
                writer.WriteLine(Resources.UiText.yE() + _tk.Count.ToString() + Resources.UiText.ye());
                writer.WriteLine(new string('-', 86));
                writer.WriteLine(Resources.UiText.yF(), Resources.UiText.yf(), Resources.UiText.ol(), Resources.UiText.yG(), Resources.UiText.yg(), Resources.UiText.yH(), Resources.UiText.yh(), Resources.UiText.Empty2());
                List<string> keys = new List<string>(_tk.Keys);
                keys.Sort();
                foreach (string key in keys)
                {
                    SignalStats stats = _tk[key];
                    writer.WriteLine(Resources.UiText.yF(),
                        stats.Name,
                        Resources.UiText.FA() + stats.SourceAddress.ToString(Resources.UiText.ie()),
                        (stats.Tong / stats.Count).ToString(Resources.UiText.yI(), CultureInfo.InvariantCulture),
                        stats.Min.ToString(Resources.UiText.yI(), CultureInfo.InvariantCulture),
                        stats.Max.ToString(Resources.UiText.yI(), CultureInfo.InvariantCulture),
                        stats.Unit,
                        stats.NgoaiDai ? Resources.UiText.yi() : Resources.UiText.Empty2());
                }
                SignalStats referenceStat = FindStat(Resources.UiText.NA());
                SignalStats loadStat = FindStat(Resources.UiText.QG());
                writer.WriteLine();
                // The torque section needs both NA() and QG(). Its first line scales QG()'s
                // maximum percent by the reference (90 % of 2000 gives 1800), and the power lines
                // use the same formula as BuildPowerReport.
                if (referenceStat != null && loadStat != null)
                {
                    double referenceTorque = referenceStat.Last;
                    writer.WriteLine(Resources.UiText.yJ() + referenceTorque.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) + Resources.UiText.yj());
                    writer.WriteLine(new string('-', 86));
                    writer.WriteLine(Resources.UiText.yK(), (loadStat.Max * referenceTorque / 100d).ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture), loadStat.Max.ToString(Resources.UiText.oF(), CultureInfo.InvariantCulture), referenceTorque.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture));
                    if (_dinhTichPcRpm > 0d)
                    {
                        double kilowatts = _dinhTichPcRpm * referenceTorque / 100d / 9549d;
                        writer.WriteLine(Resources.UiText.yk(), kilowatts.ToString(Resources.UiText.HO(), CultureInfo.InvariantCulture), (kilowatts * 1.341).ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture));
                        writer.WriteLine(Resources.UiText.yL(), _rpmTaiDinh.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture), _pcTaiDinh.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture), (_pcTaiDinh * referenceTorque / 100d).ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture));
                        writer.WriteLine(Resources.UiText.yl());
                        writer.WriteLine(Resources.UiText.yM());
                    }
                    else
                    {
                        writer.WriteLine(Resources.UiText.ym());
                    }
                }
                else
                {
                    writer.WriteLine(Resources.UiText.yN());
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.yn());
                writer.WriteLine(Resources.UiText.yO());
                writer.WriteLine(Resources.UiText.yo());
                writer.WriteLine(Resources.UiText.yP());
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.yp()), false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Resources.UiText.yQ());
                writer.WriteLine(new string('-', 74));
                if (_dinhDanh.Count == 0)
                {
                    writer.WriteLine(Resources.UiText.yq());
                }
                else
                {
                    writer.WriteLine(Resources.UiText.yR());
                    bool anyFound = false;
                    // Only the source 0 values of these four names are listed here; the full list
                    // below also includes every other source except ut().
                    foreach (string name in new string[] { Resources.UiText.nh(), Resources.UiText.Og(), Resources.UiText.OG(), Resources.UiText.@or() })
                    {
                        string value = GetIdentity(name);
                        if (value != null)
                        {
                            writer.WriteLine(Resources.UiText.yr(), name, value);
                            anyFound = true;
                        }
                    }
                    if (!anyFound)
                    {
                        writer.WriteLine(Resources.UiText.yS());
                    }
                    string component = GetIdentity(Resources.UiText.Og());
                    if (component != null)
                    {
                        writer.WriteLine();
                        string engineText;
                        // UZ() is checked before Uy(); text matching neither falls back to
                        // GetHardwareId, then to yT().
                        if (component.StartsWith(Resources.UiText.UZ(), StringComparison.OrdinalIgnoreCase))
                        {
                            engineText = Resources.UiText.yU();
                        }
                        else if (component.StartsWith(Resources.UiText.Uy(), StringComparison.OrdinalIgnoreCase))
                        {
                            engineText = Resources.UiText.yt();
                        }
                        else
                        {
                            engineText = GetHardwareId() ?? Resources.UiText.yT();
                        }
                        writer.WriteLine(Resources.UiText.ys() + engineText);
                    }
                    writer.WriteLine();
                    writer.WriteLine(Resources.UiText.yu());
                    foreach (KeyValuePair<string, string> entry in _dinhDanh)
                    {
                        int separator = entry.Key.LastIndexOf('@');
                        // The source is the text after the last '@', printed as stored.
                        if (separator >= 0 && entry.Key.Substring(separator + 1) != Resources.UiText.ut())
                        {
                            writer.WriteLine(Resources.UiText.yV(), entry.Key.Substring(separator + 1), entry.Key.Substring(0, separator), entry.Value);
                        }
                    }
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.yv());
                // Calibration.Description goes through GetStatusMessage even when null; the raw
                // description line is added only when it is present.
                writer.WriteLine(Resources.UiText.JG() + DiagnosticTextReader.GetStatusMessage(Calibration.Description));
                if (Calibration.Description != null)
                {
                    writer.WriteLine(Resources.UiText.yW() + Calibration.Description);
                }
                writer.WriteLine(Resources.UiText.yw());
                writer.WriteLine(Resources.UiText.yX());
            }
            // Lists _loi, which still holds faults that have since cleared; the header count uses
            // the same set.
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.yx()), false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Resources.UiText.yY() + _loi.Count.ToString() + Resources.UiText.yy());
                writer.WriteLine(new string('-', 74));
                if (_loi.Count == 0)
                {
                    writer.WriteLine(Resources.UiText.yZ());
                }
                writer.WriteLine(Resources.UiText.yz(), Resources.UiText.ZA(), Resources.UiText.Za(), Resources.UiText.ZB(), Resources.UiText.Zb(), Resources.UiText.ZC());
                foreach (FaultCode fault in _loi.Values)
                {
                    // ConversionMethod 1 gets the ZD() prefix, and faults without a count get Zd()
                    // appended.
                    writer.WriteLine(Resources.UiText.Zc(),
                        fault.SourceAddress,
                        fault.IsSidBased ? Resources.UiText.tt() + fault.SuspectParameterNumber.ToString() : fault.SuspectParameterNumber.ToString(),
                        fault.FailureModeIdentifier,
                        fault.OccurrenceCount,
                        (fault.ConversionMethod == 1 ? Resources.UiText.ZD() : Resources.UiText.Empty2()) + FormatFault(fault) + (fault.HasOccurrenceCount ? Resources.UiText.Empty2() : Resources.UiText.Zd()));
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.ZE());
                writer.WriteLine(Resources.UiText.Ze());
                writer.WriteLine(Resources.UiText.ZF());
                writer.WriteLine(Resources.UiText.Zf());
                writer.WriteLine(Resources.UiText.ZG());
                writer.WriteLine(Resources.UiText.Zg());
                writer.WriteLine(Resources.UiText.ZH());
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.Zh()), false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Resources.UiText.ZI() + _loiCu.Count.ToString() + Resources.UiText.yy());
                writer.WriteLine(new string('-', 74));
                if (_loiCu.Count == 0)
                {
                    writer.WriteLine(Resources.UiText.Zi());
                }
                writer.WriteLine(Resources.UiText.yz(), Resources.UiText.ZA(), Resources.UiText.Za(), Resources.UiText.ZB(), Resources.UiText.Zb(), Resources.UiText.ZJ());
                foreach (FaultCode fault in _loiCu.Values)
                {
                    writer.WriteLine(Resources.UiText.Zc(),
                        fault.SourceAddress,
                        fault.IsSidBased ? Resources.UiText.tt() + fault.SuspectParameterNumber.ToString() : fault.SuspectParameterNumber.ToString(),
                        fault.FailureModeIdentifier,
                        fault.OccurrenceCount,
                        FormatFault(fault) + (fault.HasOccurrenceCount ? Resources.UiText.Empty2() : Resources.UiText.Zd()));
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.Zj());
                writer.WriteLine(Resources.UiText.ZK());
                writer.WriteLine(Resources.UiText.Zk());
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.ZL()), false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Resources.UiText.Zl() + _loiVv.Count.ToString() + Resources.UiText.yy());
                writer.WriteLine(new string('-', 74));
                if (_loiVv.Count == 0)
                {
                    writer.WriteLine(Resources.UiText.ZM());
                }
                writer.WriteLine(Resources.UiText.yz(), Resources.UiText.ZA(), Resources.UiText.Za(), Resources.UiText.ZB(), Resources.UiText.Zb(), Resources.UiText.ZJ());
                // _loiVv entries are summarised straight from LevelCatalog, without FormatFault's
                // SID or protocol handling.
                foreach (FaultCode fault in _loiVv.Values)
                {
                    writer.WriteLine(Resources.UiText.Zc(),
                        fault.SourceAddress,
                        fault.SuspectParameterNumber,
                        fault.FailureModeIdentifier,
                        fault.OccurrenceCount,
                        LevelCatalog.BuildSummary(fault.SuspectParameterNumber, fault.FailureModeIdentifier, GetDeviceName(fault.SourceAddress)));
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.Zm());
                writer.WriteLine(Resources.UiText.ZN());
                writer.WriteLine(Resources.UiText.Zn());
                writer.WriteLine(Resources.UiText.ZO());
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(folder, Resources.UiText.Zo()), false, new UTF8Encoding(true)))
            {
                writer.WriteLine(Resources.UiText.ZP() + _ff.Count.ToString() + Resources.UiText.Zp());
                writer.WriteLine(new string('-', 74));
                if (_ff.Count == 0)
                {
                    writer.WriteLine(Resources.UiText.ZQ());
                }
                writer.WriteLine(Resources.UiText.Zq(), Resources.UiText.ZA(), Resources.UiText.Za(), Resources.UiText.ZB(), Resources.UiText.Zb(), Resources.UiText.vV(), Resources.UiText.ZR(), Resources.UiText.Zr(), Resources.UiText.ZS(), Resources.UiText.Zs(), Resources.UiText.ZT());
                // Missing measurements print Be(); CheDoMomen is printed as stored.
                foreach (EngineParameters frame in _ff.Values)
                {
                    writer.WriteLine(Resources.UiText.Zt(),
                        frame.SourceAddress,
                        frame.SuspectParameterNumber,
                        frame.FailureModeIdentifier,
                        frame.OccurrenceCount,
                        frame.CoVongQuay ? frame.VongQuay.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) : Resources.UiText.Be(),
                        frame.HasEngineLoad ? frame.EngineLoad.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) : Resources.UiText.Be(),
                        frame.CoNhietNuoc ? frame.CoolantTemperature.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) : Resources.UiText.Be(),
                        frame.HasVehicleSpeed ? frame.VehicleSpeed.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) : Resources.UiText.Be(),
                        frame.CoTangAp ? frame.TangAp.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture) : Resources.UiText.Be(),
                        frame.CheDoMomen);
                }
                writer.WriteLine();
                writer.WriteLine(Resources.UiText.ZU());
                writer.WriteLine(Resources.UiText.Zu());
            }
        }

        /// <summary>
        /// Holds the list GetSourceAddresses builds; Sources must be set before Add is called.
        /// </summary>
        private sealed class SourceAddressCollector
        {
            public List<int> Sources;

            /// <summary>
            /// Ignores negative sources, sources 248 and up, and duplicates, so the list keeps the
            /// first-insertion order of distinct sources.
            /// </summary>
            internal void Add(int sourceAddress)
            {
                if (sourceAddress >= 0 && sourceAddress < 248 && !Sources.Contains(sourceAddress))
                {
                    Sources.Add(sourceAddress);
                }
            }
        }

        /// <summary>
        /// Carries one frame's MID and source into the PacketCodec.ParseFrames callback, and
        /// Forward passes each parameter to ProcessJ1587Parameter with them.
        /// </summary>
        private sealed class FrameContext
        {
            public DiagnosticsRecorder Owner;
            public int mid;
            public int SourceAddress;

            internal void Forward(int pid, byte[] data, int offset, int length)
            {
                Owner.ProcessJ1587Parameter(mid, SourceAddress, pid, data, offset, length);
            }
        }
    }
}
