/*
 * Turns a diagnostic report into display data for a fault tree. BuildEntries makes one slot per
 * module address, with fault counts and derate status, and sorts the slots. TruncateEntries caps
 * how many are shown, and the Describe/Format/Build helpers turn each slot into text and a colour.
 * For one slot, FindHop gathers its summary and parameters, and BuildSummary turns them into
 * sorted rows and a change key. BuildGroups sorts those rows into display groups. LayoutBest and
 * LayoutPass then pack the groups into a limited number of columns, splitting a long group across
 * columns when that saves enough height.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App.Session
{
    // =====================================================================
    // Lớp thể hiện một mạch.
    // =====================================================================
    internal class LoadoutSlot
    {
        /// <summary>
        /// Module source address; values of 256 and above are shown through the extended form in
        /// FormatSlotId and BuildDetail.
        /// </summary>
        public int Position;
        public string Name = Resources.UiText.Empty2();
        public string Role = Resources.UiText.Empty2();
        public string Hang = Resources.UiText.Empty2();
        /// <summary>
        /// Set by BuildEntries when the module's display name starts with '['; GetDisplayName then
        /// trims the brackets and the role becomes the inferred-role text.
        /// </summary>
        public bool IsBracketed;
        public int Flags = -1;          // gói trạng thái -1 = chưa đọc được
        public int SoDang;              // số mã lỗi đang có               (Dm1)
        public int SavedCount;          // số mã lỗi đã lưu                (Dm2)
        public bool Derate;             // mạch đã được bật derate
        /// <summary>
        /// Marks the single summary slot that TruncateEntries appends; SoThem then holds how many
        /// slots it stands for.
        /// </summary>
        public bool Them;               // ô khái quát ghi "và N mạch khác"
        public int SoThem;

        /// <summary>
        /// Joins the visible fields with '|' so that any change to them gives a different string;
        /// Hang is not part of it, and SoThem counts only when Them is set.
        /// </summary>
        public string Key
        {
            get
            {
                return Position + "|" + Name + "|" + Role + "|" + (IsBracketed ? 1 : 0) + "|" + Flags + "|" + SoDang + "|" + SavedCount + "|" + (Derate ? 1 : 0) + "|" + (Them ? SoThem : 0);
            }
        }
    }

    // =====================================================================
    // Lớp thể hiện một nhóm dòng của bảng thông số.
    // =====================================================================
    internal sealed class ResultGroup
    {
        /// <summary>
        /// Sort key for group order in BuildGroups, taken from Localizer.FindGroup.
        /// </summary>
        public int GroupId;
        public string GroupName;
        /// <summary>
        /// Rows in the seven-column shape built by BuildSummary.
        /// </summary>
        public readonly List<string[]> Dong = new List<string[]>();
    }
}

namespace Rendering
{
    using App.Session;
    using FlashTool;

    /// <summary>
    /// One piece of a group placed in a column by Tach.
    /// </summary>
    internal sealed class LineSegment
    {
        public int Nhom;
        /// <summary>
        /// StartIndex and EndIndex form a half-open row range within the group, so EndIndex -
        /// StartIndex is the row count of the piece.
        /// </summary>
        public int StartIndex;
        public int EndIndex;
        public int Column;
        /// <summary>
        /// Top of the piece within its column, already including the gap before it.
        /// </summary>
        public float YOffset;
        /// <summary>
        /// True for every piece of a group after its first, meaning the group continues from the
        /// previous column.
        /// </summary>
        public bool Tiep;
    }

    /// <summary>
    /// Output of BuildSummary: the slot, its module summary, the sorted rows and a key that changes
    /// when any shown value changes.
    /// </summary>
    internal sealed class ItemSummary
    {
        public LoadoutSlot Source;
        public EcuSummary Item;
        /// <summary>
        /// Size of the module's PgnSet, or 0 when there is no summary.
        /// </summary>
        public int PageCount;
        public string Key = Resources.UiText.Empty2();
        public readonly List<string[]> Dong = new List<string[]>();
        /// <summary>
        /// Up to six unknown group numbers, joined by a separator, with a count suffix for any
        /// more.
        /// </summary>
        public string PgnChua = Resources.UiText.Empty2();
    }

    /// <summary>
    /// Text pieces for one slot's action cell, filled by BuildActionCell.
    /// </summary>
    internal sealed class SlotLabels
    {
        public string Headline = Resources.UiText.Empty2();
        public string Subtitle = Resources.UiText.Empty2();
        public string Footer = Resources.UiText.Empty2();
        public string Hover = Resources.UiText.Empty2();
        public string Pages = Resources.UiText.Empty2();
    }

    // =====================================================================
    // Cách xếp dòng bảng cây lỗi.
    // =====================================================================
    internal static class ReportBuilder
    {
        /// <summary>
        /// Smallest number of rows a split piece may hold; also used by LayoutBest as the number of
        /// row heights that splitting must save.
        /// </summary>
        public const int MIN_CAT = 4;

        /// <summary>
        /// Builds one slot per module in report.Hop and one placeholder slot per fault address that
        /// has no module, then sorts them.
        /// </summary>
        public static List<LoadoutSlot> BuildEntries(BattleReport report)
        {
            // Active fault count per source address; hopCu holds the stored fault counts and
            // baDerate the addresses with a derate fault.
            System.Collections.Generic.Dictionary<int, int> hop = new System.Collections.Generic.Dictionary<int, int>();
            System.Collections.Generic.Dictionary<int, int> hopCu = new System.Collections.Generic.Dictionary<int, int>();
            System.Collections.Generic.HashSet<int> baDerate = new System.Collections.Generic.HashSet<int>();
            foreach (FaultCode fault in report.DsLoi)
            {
                int soCu;
                hop.TryGetValue(fault.SourceAddress, out soCu);
                hop[fault.SourceAddress] = soCu + 1;
                // Only faults that are not SID-based are checked for a derate parameter number.
                if (!fault.IsSidBased && DiagnosticsRecorder.IsDerateSpn(fault.SuspectParameterNumber)) baDerate.Add(fault.SourceAddress);
            }
            foreach (FaultCode storedFault in report.DsLoiCu)
            {
                int soCu;
                hopCu.TryGetValue(storedFault.SourceAddress, out soCu);
                hopCu[storedFault.SourceAddress] = soCu + 1;
            }
            // Frame count per address, read by the sort comparer; every slot's address must be
            // present here or the lookup in the comparer throws.
            Dictionary<int, long> khung = new Dictionary<int, long>();
            List<LoadoutSlot> ketQua = new List<LoadoutSlot>();
            foreach (EcuSummary ecu in report.Hop)
            {
                // Addresses 248 to 255 get no module slot; if they have active faults they still
                // get a placeholder slot below, because they are missing from khung.
                if (ecu.SourceAddress >= 248 && ecu.SourceAddress <= 255) continue;
                khung[ecu.SourceAddress] = ecu.Khung;
                bool suy = (ecu.DisplayName ?? "").StartsWith("[");
                LoadoutSlot slot = new LoadoutSlot();
                slot.Position = ecu.SourceAddress;
                slot.Name = LabelFormatter.GetDisplayName(ecu);
                slot.Hang = ecu.Hang;
                slot.IsBracketed = suy;
                // Uses the DM1 status when one was read (non-negative), otherwise the 1587 status;
                // both may be negative, which leaves the slot unread.
                slot.Flags = ecu.Dm1Source >= 0 ? ecu.Dm1Source : ecu.Source1587;
                slot.Derate = baDerate.Contains(ecu.SourceAddress);
                slot.Role = suy ? Localization.Translate(Resources.UiText.InferredRoleVi(), Resources.UiText.InferredRoleEn()) : LabelFormatter.GetFallbackText(ecu);
                int mem;
                if (hop.TryGetValue(ecu.SourceAddress, out mem)) slot.SoDang = mem;
                if (hopCu.TryGetValue(ecu.SourceAddress, out mem)) slot.SavedCount = mem;
                ketQua.Add(slot);
            }
            // Only addresses with active faults get placeholders; an address with only stored
            // faults and no module gets no slot.
            foreach (int id in hop.Keys)
                if (!khung.ContainsKey(id))
                {
                    // A frame count of 0 puts placeholders after every module that has counted
                    // frames.
                    khung[id] = 0;
                    ketQua.Add(new LoadoutSlot { Position = id, Name = Resources.UiText.UnknownSourcePrefix() + id.ToString(Resources.UiText.AddressFormat()) + Resources.UiText.UnknownSourceSuffix(),
                                                 SoDang = hop[id], Derate = baDerate.Contains(id) });
                }
            // Xếp: các mạch thật trước (mạch nào kiểm tra được nhiều trước),
            // rồi tới các khung chưa thấy trong bản tin DM10.
            ketQua.Sort(delegate(LoadoutSlot p, LoadoutSlot q)
            {
                // Address 0 always sorts first; the rest sort by frame count, highest first, then
                // by address, lowest first. Example: addresses 3 and 1 with 500 frames and address
                // 7 with 900 give 0, 7, 1, 3.
                if (p.Position == q.Position) return 0;
                if (p.Position == 0) return -1;
                if (q.Position == 0) return 1;
                // The names are crossed on purpose: comparing q's count to p's gives descending
                // order.
                long kp = khung[q.Position], kq = khung[p.Position];
                int soSanh = kp.CompareTo(kq);
                return soSanh != 0 ? soSanh : p.Position.CompareTo(q.Position);
            });
            return ketQua;
        }

        // Chỉ giữ tối đa `gioiHan` ô: còn lại gộp vào MỘT ô cuối "và N mạch khác".
        public static List<LoadoutSlot> TruncateEntries(List<LoadoutSlot> ds, int gioiHan)
        {
            // Copies the list so the caller's list is never shortened.
            List<LoadoutSlot> result = new List<LoadoutSlot>(ds);
            if (result.Count > gioiHan)
            {
                int an = result.Count - (gioiHan - 1);
                result = result.GetRange(0, gioiHan - 1);
                result.Add(new LoadoutSlot { Them = true, SoThem = an, Role = Localization.Translate(Resources.UiText.MoreEntriesVi(), Resources.UiText.MoreEntriesEn()) /* mạch khác */ });
            }
            return result;
        }

        // Chú giải một mã lỗi trong ô: "2 đang · 1 lưu · đã derate".
        public static string DescribeEntry(LoadoutSlot slot, out AlertLevel mau)
        {
            string chu = null; mau = AlertLevel.Mo;
            if (slot.SoDang > 0)
            {
                chu = slot.SoDang + Localization.Translate(Resources.UiText.ActiveFaultsVi(), slot.SoDang == 1 ? Resources.UiText.ActiveFaultEn() : Resources.UiText.ActiveFaultsEn());
                mau = AlertLevel.Vang;
            }
            else if (slot.SavedCount > 0)
                chu = slot.SavedCount + Localization.Translate(Resources.UiText.StoredFaultsVi(), Resources.UiText.StoredFaultsEn());
            else if (slot.Flags < 0)
                chu = Localization.Translate(Resources.UiText.NoDm1Vi(), Resources.UiText.NoDm1En());
            if (slot.Derate)
            {
                chu = (chu != null ? chu + Resources.UiText.ListSeparator() : Resources.UiText.Empty2()) + Resources.UiText.DeratedText();
                mau = AlertLevel.Cam;
            }
            return chu;
        }
        /// <summary>
        /// Strips every leading and trailing '[' and ']' from bracketed names; a null name gives
        /// the empty text.
        /// </summary>
        public static string GetDisplayName(LoadoutSlot slot)
        {
            if (!slot.IsBracketed) return slot.Name ?? Resources.UiText.Empty2();
            return (slot.Name ?? Resources.UiText.Empty2()).Trim('[', ']');
        }
        /// <summary>
        /// Addresses below 256 use the address format; higher values show their offset from 256, so
        /// 260 gives the prefix followed by 4.
        /// </summary>
        public static string FormatSlotId(LoadoutSlot slot)
        {
            if (slot.Position < 256) return slot.Position.ToString(Resources.UiText.AddressFormat());
            return Resources.UiText.ExtendedAddressPrefix() + (slot.Position - 256);
        }
        /// <summary>
        /// Flags holds four 2-bit fields, in bits 7-6, 5-4, 3-2 and 1-0. A value of 1 in bits 5-4
        /// gives red, for example Flags 16. A 1 in any other field, or any active fault, gives
        /// yellow, for example Flags 68, where bits 7-6 and 3-2 are both 1.
        /// </summary>
        public static CellColor GetCellColor(LoadoutSlot slot)
        {
            if (slot.Flags < 0) return CellColor.ChuaDm1;
            int thietBi = (slot.Flags >> 6) & 3, noi = (slot.Flags >> 4) & 3, buong = (slot.Flags >> 2) & 3, dam = slot.Flags & 3;
            if (noi == 1) return CellColor.Do;
            if (thietBi == 1 || buong == 1 || dam == 1 || slot.SoDang > 0) return CellColor.Vang;
            return CellColor.Xanh;
        }

        // Lấy bản mô tả và các thông số của mạch.
        public static void FindHop(BattleReport report, int sa, out EcuSummary hop, out Dictionary<string, double> goi, out Dictionary<string, string> chu)
        {
            hop = null;
            foreach (EcuSummary ecu in report.Hop) if (ecu.SourceAddress == sa) { hop = ecu; break; }
            goi = null; chu = null;
            if (report.GtHop != null) report.GtHop.TryGetValue(sa, out goi);
            if (report.ChuHop != null) report.ChuHop.TryGetValue(sa, out chu);
        }
        /// <summary>
        /// Builds the rows and a change key for one slot. The key combines the slot key, the
        /// language and unit settings, the adBlue flag, every row's value and unit, the unknown
        /// group list, the group count, the frame count and the component strings.
        /// </summary>
        public static ItemSummary BuildSummary(LoadoutSlot slot, EcuSummary hop, Dictionary<string, double> goi, Dictionary<string, string> chu, bool adBlue)
        {
            System.Text.StringBuilder kh = new System.Text.StringBuilder();
            // Language, unit system and adBlue are part of the key because they change how rows
            // are rendered.
            kh.Append(slot.Key).Append('|').Append(Localization.Bilingual).Append('|').Append(UnitConverter.IsMetric).Append('|').Append(adBlue ? 1 : 0).Append('|');
            List<string[]> dong = new List<string[]>();
            if (goi != null)
            {
                foreach (KeyValuePair<string, double> kv in goi)
                {
                    string ten = kv.Key;
                    // ParamKeyNg is dropped only when ParamKeyTn is also present; ParamKeyNb is
                    // never shown.
                    if (ten == Resources.UiText.ParamKeyNg() && goi.ContainsKey(Resources.UiText.ParamKeyTn())) continue;
                    if (ten == Resources.UiText.ParamKeyNb()) continue;
                    double sv = kv.Value;
                    ParameterTables.BitField nghia = Localizer.FindBit(ten);
                    string gia, lam, trang;
                    // Bit-field parameters show the meaning of the bit value and have no unit;
                    // column 6 keeps the raw bit label so BuildGroups can detect unavailable
                    // values.
                    if (nghia != null)
                    {
                        trang = Localizer.BitLabel(nghia, (int)sv);
                        // When the bit label equals the unavailable marker, the value shows the
                        // not-read text instead of its meaning.
                        gia = trang == Resources.UiText.UnavailableMarker() ? Localization.Translate(Resources.UiText.NotReadVi(), Resources.UiText.NotReadEn()) : CapitalizeFirst(Localizer.BitMeaning(nghia, (int)sv));
                        lam = Resources.UiText.Empty2();
                    }
                    else
                    {
                        Localizer.FormatValue(ten, sv, TraDonVi(ten), out gia, out lam);
                        trang = Resources.UiText.Empty2();
                    }
                    string ghi = Localizer.Localize(ten);
                    // Labels of prefixed keys are shortened to the part after the prefix separator
                    // by KieuGhi.
                    if (ten.StartsWith(Resources.UiText.KeyPrefix(), System.StringComparison.Ordinal)) ghi = KieuGhi(ghi);
                    // Row columns: key, label, value, unit, mark if the key is in CHUA_DOI_CHIEU,
                    // mark if it is a bit field, and bit label.
                    dong.Add(new string[] { ten, ghi, gia, lam, Localizer.CHUA_DOI_CHIEU.Contains(ten) ? Resources.UiText.CheckMark() : Resources.UiText.Empty2(),
                                            nghia != null ? Resources.UiText.CheckMark() : Resources.UiText.Empty2(), trang });
                }
            }
            // Only the two text keys are shown, and only when their value is not empty.
            if (chu != null)
                foreach (string tc in new string[] { Resources.UiText.FirstTextKey(), Resources.UiText.SecondTextKey() })
                {
                    string v;
                    if (chu.TryGetValue(tc, out v) && v.Length > 0)
                        dong.Add(new string[] { tc, Localizer.Localize(tc), v, Resources.UiText.Empty2(),
                                                Localizer.CHUA_DOI_CHIEU.Contains(tc) ? Resources.UiText.CheckMark() : Resources.UiText.Empty2(), Resources.UiText.Empty2(), Resources.UiText.Empty2() });
                }
            // Rows are sorted before they are added to the key, so the key does not depend on
            // dictionary order.
            dong.Sort(CompareRows);
            foreach (string[] mt in dong) kh.Append(mt[0]).Append('=').Append(mt[2]).Append(mt[3]).Append(';');

            // Group numbers the module sent that no table knows, that are not in DA_BIET, that are
            // below 61184 and that are not 0.
            List<int> thua = new List<int>();
            int so = 0;
            if (hop != null)
            {
                so = hop.PgnSet.Count;
                foreach (int pg in hop.PgnSet)
                    if (!ParameterTables.ParameterGroups.ContainsKey(pg) && !ParameterTables.Bit.ContainsKey(pg)
                        && !DA_BIET.Contains(pg) && pg < 61184 && pg != 0)
                        thua.Add(pg);
                thua.Sort();
            }
            System.Text.StringBuilder dac = new System.Text.StringBuilder();
            // At most six are listed; for example, 9 unknown values show six and then the suffix
            // with 3.
            for (int i = 0; i < thua.Count && i < 6; i++)
            {
                if (i > 0) dac.Append(Resources.UiText.PgnSeparator());
                dac.Append(thua[i]);
            }
            if (thua.Count > 6) dac.Append(Resources.UiText.MorePgnPrefix()).Append(thua.Count - 6);
            kh.Append('|').Append(dac).Append('|').Append(so).Append('|')
              .Append(hop != null ? hop.Khung : 0L);
            // Component, software, calibration and channel are added only when there is a module
            // summary.
            if (hop != null) kh.Append('|').Append(hop.Comp).Append('|').Append(hop.Soft)
              .Append('|').Append(hop.Cal).Append('|').Append(hop.Kenh);

            ItemSummary cau = new ItemSummary { Key = kh.ToString(), Source = slot, Item = hop, PgnChua = dac.ToString(), PageCount = so };
            cau.Dong.AddRange(dong);
            return cau;
        }

        // Thứ tự đưa lên bảng: nhóm mã đến trước, rồi đến số mã nhỏ.
        public static int CompareRows(string[] a, string[] b)
        {
            int da, db;
            int ga = Localizer.FindGroup(a[0], out da), gb = Localizer.FindGroup(b[0], out db);
            if (ga != gb) return ga.CompareTo(gb);
            if (da != db) return da.CompareTo(db);
            return string.CompareOrdinal(a[0], b[0]);
        }

        // Viết hoa chữ cái đầu tiên.
        public static string CapitalizeFirst(string chu)
        {
            // Null gives the empty text and an empty string is returned as is; the upper-casing
            // uses the invariant culture.
            if (string.IsNullOrEmpty(chu)) return chu ?? Resources.UiText.Empty2();
            char c = char.ToUpper(chu[0], System.Globalization.CultureInfo.InvariantCulture);
            return c + chu.Substring(1);
        }
        /// <summary>
        /// Keeps the label unchanged unless the separator starts at an index from 1 to 11 and at
        /// least one character follows the two after it. In that case it returns the rest, from two
        /// characters after the separator start, with a capital first letter. Example: with the
        /// separator at index 5, the text from index 7 onwards is returned.
        /// </summary>
        static string KieuGhi(string chu)
        {
            int cho = chu.IndexOf(Resources.UiText.PrefixSeparator(), System.StringComparison.Ordinal);
            if (cho <= 0 || cho >= 12 || cho + 2 >= chu.Length) return chu;
            return CapitalizeFirst(chu.Substring(cho + 2));
        }
        // Đơn vị của thông số theo tên.
        static string TraDonVi(string ten)
        {
            foreach (SignalDefinition[] signals in ParameterTables.ParameterGroups.Values)
                foreach (SignalDefinition signal in signals)
                    if (signal.Name == ten) return signal.Unit;
            return Resources.UiText.Empty2();
        }

        /// <summary>
        /// Groups BuildSummary rows. soHuy counts rows whose bit label is unavailable. soKhac
        /// counts synthetic rows in the type-two group. Without adBlue both kinds are dropped and
        /// one summary row replaces the synthetic ones. coChuaDoi reports whether any kept row
        /// carries the column-4 mark.
        /// </summary>
        public static List<ResultGroup> BuildGroups(List<string[]> dong, bool adBlue, out int soHuy, out int soKhac, out bool coChuaDoi)
        {
            soHuy = 0; soKhac = 0; coChuaDoi = false;
            int goi = Localizer.FindGroup(Resources.UiText.TypeTwoGroupKey());
            Dictionary<int, ResultGroup> nhom = new Dictionary<int, ResultGroup>();
            int soGoi = 0;
            foreach (string[] mt in dong)
            {
                int id = Localizer.FindGroup(mt[0]);
                // Only rows with the key prefix in the type-two group count as synthetic or
                // towards soGoi.
                bool laGoi = id == goi && mt[0].StartsWith(Resources.UiText.KeyPrefix(), System.StringComparison.Ordinal);
                if (mt[6] == Resources.UiText.UnavailableMarker())
                {
                    soHuy++;
                    // With adBlue the row is still counted but kept.
                    if (!adBlue) continue;
                }
                else if (laGoi && mt[6] == Resources.UiText.SyntheticMarker()) { soKhac++; if (!adBlue) continue; }
                Nhom(nhom, id).Dong.Add(mt);
                if (laGoi) soGoi++;
                if (mt[4] == Resources.UiText.CheckMark()) coChuaDoi = true;
            }
            // The summary row has an empty key, is marked as a bit field and carries the synthetic
            // marker. Its wording depends on whether any type-two rows were kept and on whether
            // soKhac is 1.
            if (soKhac > 0 && !adBlue)
                Nhom(nhom, goi).Dong.Add(new string[] { Resources.UiText.Empty2(), soGoi > 0 ? Localization.Translate(soKhac + Resources.UiText.HiddenRowsSuffixVi(), soKhac == 1 ? Resources.UiText.HiddenRowEn() : soKhac + Resources.UiText.HiddenRowsSuffixEn()) : Localization.Translate(soKhac == 1 ? Resources.UiText.HiddenOneVi() : Resources.UiText.HiddenManyPrefixVi() + soKhac + Resources.UiText.HiddenManySuffixVi(), soKhac == 1 ? Resources.UiText.HiddenOneEn() : Resources.UiText.HiddenManyPrefixEn() + soKhac + Resources.UiText.HiddenManySuffixEn()), CapitalizeFirst(Localization.Translate(Resources.UiText.HiddenValueVi(), Resources.UiText.HiddenValueEn())), Resources.UiText.Empty2(), Resources.UiText.Empty2(), Resources.UiText.CheckMark(), Resources.UiText.SyntheticMarker() });
            List<ResultGroup> ds = new List<ResultGroup>(nhom.Values);
            // Groups are first ordered by id; the promotion below can then move one group to the
            // front.
            ds.Sort(delegate(ResultGroup p, ResultGroup q) { return p.GroupId.CompareTo(q.GroupId); });
            // Ô nhóm nhiều dòng nhất — giữ nó ở đầu thay vì chôn cuối bảng.
            if (!nhom.ContainsKey(Localizer.FindGroup(Resources.UiText.PrimaryGroupKey())) && ds.Count > 1)
            {
                // When the primary group is absent, the largest group other than NhomKhac moves to
                // the front, and on equal counts the earlier group wins. If every group is
                // NhomKhac, largest stays -1 and the order is kept.
                int largest = -1;
                for (int i = 0; i < ds.Count; i++)
                    if (ds[i].GroupId != Localizer.NhomKhac && (largest < 0 || ds[i].Dong.Count > ds[largest].Dong.Count)) largest = i;
                // Moving is needed only when the largest group is not already first.
                if (largest > 0) { ResultGroup an = ds[largest]; ds.RemoveAt(largest); ds.Insert(0, an); }
            }
            return ds;
        }
        /// <summary>
        /// Returns the group for the id, creating it with its localized name on first use.
        /// </summary>
        static ResultGroup Nhom(Dictionary<int, ResultGroup> nhom, int id)
        {
            ResultGroup group;
            if (!nhom.TryGetValue(id, out group))
            {
                group = new ResultGroup { GroupId = id, GroupName = Localizer.GroupName(id) };
                nhom[id] = group;
            }
            return group;
        }

        /// <summary>
        /// Runs one layout without splitting and one with it, and keeps the split layout only when
        /// it is at least MIN_CAT row heights shorter. Example: with khe 20, the split layout must
        /// save 80. oCot is cleared and filled with the chosen pieces, and the height of that
        /// layout is returned.
        /// </summary>
        public static float LayoutBest(int[] nhanhMoiNhom, int soCotToiDa, float neo, float khe, float cot, List<LineSegment> oCot)
        {
            List<LineSegment> tam = new List<LineSegment>(), tho = new List<LineSegment>();
            float thap = LayoutPass(nhanhMoiNhom, soCotToiDa, neo, khe, cot, false, tam);
            float cao = LayoutPass(nhanhMoiNhom, soCotToiDa, neo, khe, cot, true, tho);
            oCot.Clear();
            if (thap - cao >= MIN_CAT * khe)
            {
                oCot.AddRange(tho);
                return cao;
            }
            oCot.AddRange(tam);
            return thap;
        }
        /// <summary>
        /// Binary-searches the smallest whole column height that Tach can fill within soCotToiDa
        /// columns, then lays out at that height and returns the bottom of the tallest column.
        /// </summary>
        public static float LayoutPass(int[] nhanhMoiNhom, int soCotToiDa, float neo, float khe, float cot, bool daTaoTach, List<LineSegment> oCot)
        {
            // Height of all groups stacked in one column, with a header neo per group and a gap
            // cot between groups. Example: groups of 3 and 2 rows with neo 10, khe 5 and cot 4
            // give 25 + 4 + 20 = 49, so the search runs from 15 to 50.
            float tong = 0;
            for (int g = 0; g < nhanhMoiNhom.Length; g++)
                tong += (g > 0 ? cot : 0) + neo + nhanhMoiNhom[g] * khe;
            int cu = (int)System.Math.Floor(neo + khe), moi = (int)System.Math.Ceiling(tong) + 1;
            while (cu < moi)
            {
                int moTa = (cu + moi) / 2;
                // Passing null lets the probe test a height without building pieces.
                if (Tach(nhanhMoiNhom, soCotToiDa, moTa, neo, khe, cot, daTaoTach, null)) moi = moTa; else cu = moTa + 1;
            }
            Tach(nhanhMoiNhom, soCotToiDa, moi, neo, khe, cot, daTaoTach, oCot);
            float cao = 0;
            // The returned height comes from the pieces placed, not from the searched height.
            foreach (LineSegment moTa in oCot) cao = System.Math.Max(cao, moTa.YOffset + neo + (moTa.EndIndex - moTa.StartIndex) * khe);
            return cao;
        }
        /// <summary>
        /// Packs the groups in order, top to bottom and column by column, at the given column
        /// height. It returns false when more than soCotToiDa columns would be needed or when a
        /// piece cannot start even in an empty column. Each piece, including each continuation,
        /// pays the header height neo again.
        /// </summary>
        static bool Tach(int[] nhanhMoiNhom, int soCotToiDa, float chieuCao, float neo, float khe, float cot, bool daTaoTach, List<LineSegment> oCot)
        {
            if (oCot != null) oCot.Clear();
            int columnIndex = 0; float y = 0;
            for (int g = 0; g < nhanhMoiNhom.Length; g++)
            {
                int nhanh = 0, con = nhanhMoiNhom[g];
                bool tiep = false;
                while (con > 0)
                {
                    float qg = y > 0 ? cot : 0;
                    // Number of rows that fit below y after the gap and header; the small addend
                    // keeps float rounding from losing a row that exactly fits.
                    int coChua = (int)System.Math.Floor((chieuCao - y - qg - neo) / khe + 1.0 / 10000);
                    int n;
                    // The whole remainder goes in when it fits. With splitting, a split is allowed
                    // only when both parts hold at least MIN_CAT rows. If the remainder after a
                    // full fill would be too small, exactly MIN_CAT rows are left for the next
                    // column. Example: 10 rows with room for 8 give 6 here and 4 later.
                    if (coChua >= con)
                        n = con;
                    else if (daTaoTach && coChua >= MIN_CAT && con - coChua >= MIN_CAT)
                        n = coChua;
                    else if (daTaoTach && coChua >= MIN_CAT && con - MIN_CAT >= MIN_CAT)
                        n = con - MIN_CAT;
                    else
                        n = 0;
                    if (n == 0)
                    {
                        // A piece that does not fit in an empty column cannot fit anywhere at this
                        // height.
                        if (y == 0) return false;
                        columnIndex++; y = 0;
                        if (columnIndex >= soCotToiDa) return false;
                        continue;
                    }
                    if (oCot != null) oCot.Add(new LineSegment { Nhom = g, StartIndex = nhanh, EndIndex = nhanh + n, Column = columnIndex, YOffset = y + qg, Tiep = tiep });
                    y += qg + neo + n * khe;
                    nhanh += n; con -= n; tiep = true;
                    // After a split, the rest of the group always starts a new column.
                    if (con > 0)
                    {
                        columnIndex++; y = 0;
                        if (columnIndex >= soCotToiDa) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A slot counts as empty when no status was read, it has no active faults and soSo is
        /// zero.
        /// </summary>
        public static bool IsEmptySlot(LoadoutSlot slot, int soSo)
        {
            return slot.Flags < 0 && slot.SoDang == 0 && soSo == 0;
        }

        // Vai trò kèm hãng sản xuất.
        public static string BuildTitle(LoadoutSlot slot, EcuSummary hop)
        {
            string title = CapitalizeFirst(slot.Role);
            if (hop != null)
            {
                string maker = LevelCatalog.GetLevelLabel(hop.Hang);
                if (maker.Length > 0) title = title + (title.Length > 0 ? Resources.UiText.ListSeparator() : Resources.UiText.Empty2()) + maker;
            }
            return title;
        }
        /// <summary>
        /// The address part uses the plain form below 256 and PacketCodec.DescribeSlot above it.
        /// The J1708 tag is added when the module uses it. With a summary, the channel (only below
        /// 256) and the frame count are added, formatted with the invariant culture.
        /// </summary>
        public static string BuildDetail(LoadoutSlot slot, EcuSummary hop)
        {
            return (slot.Position < 256 ? Resources.UiText.AddressPrefix() + slot.Position.ToString(Resources.UiText.AddressFormat()) : PacketCodec.DescribeSlot(slot.Position))
                + (hop != null && hop.Uses1708 ? Resources.UiText.J1708Tag() : Resources.UiText.Empty2())
                + (hop != null ? (slot.Position < 256 ? Resources.UiText.DetailSeparator() + Localization.Translate(Resources.UiText.ChannelLabelVi(), Resources.UiText.ChannelLabelEn()) + hop.Kenh : Resources.UiText.Empty2())
                 + Resources.UiText.DetailSeparator() + hop.Khung.ToString(Resources.UiText.FrameCountFormat(), System.Globalization.CultureInfo.InvariantCulture)
                 + Localization.Translate(Resources.UiText.FramesSuffixVi(), Resources.UiText.FramesSuffixEn()) : Resources.UiText.Empty2());
        }
        /// <summary>
        /// True when the module has at least one of component, software or calibration.
        /// </summary>
        public static bool HasComponents(EcuSummary hop)
        {
            return hop != null && (hop.Comp != null || hop.Soft != null || hop.Cal != null);
        }
        /// <summary>
        /// Joins the present parts in the order component, software, calibration, with a separator
        /// only between present parts. Example: with only software and calibration, the software
        /// label comes first, then one separator, then the calibration label.
        /// </summary>
        public static string BuildComponentText(EcuSummary hop)
        {
            if (!HasComponents(hop)) return Resources.UiText.Empty2();
            return (hop.Comp != null ? Resources.UiText.ComponentLabel() + hop.Comp : Resources.UiText.Empty2())
                 + (hop.Soft != null ? (hop.Comp != null ? Resources.UiText.ComponentSeparator() : Resources.UiText.Empty2()) + Localization.Translate(Resources.UiText.SoftwareLabelVi(), Resources.UiText.SoftwareLabelEn()) + hop.Soft : Resources.UiText.Empty2())
                 + (hop.Cal != null ? (hop.Comp != null || hop.Soft != null ? Resources.UiText.ComponentSeparator() : Resources.UiText.Empty2()) + Resources.UiText.CalibrationLabel() + hop.Cal : Resources.UiText.Empty2());
        }

        /// <summary>
        /// Any non-zero value gives the same label; only 0 gives the other.
        /// </summary>
        public static string GetTypeLabel(int ket)
        {
            if (ket != 0) return Localization.Translate(Resources.UiText.NonZeroResultVi(), Resources.UiText.NonZeroResultEn());
            return Localization.Translate(Resources.UiText.ZeroResultVi(), Resources.UiText.ZeroResultEn());
        }

        public static string ChuTiep { get { return Localization.Translate(Resources.UiText.ContinueVi(), Resources.UiText.ContinueEn()); } }

        /// <summary>
        /// The headline shows the not-checked text for a slot with no status and no active faults.
        /// Otherwise it shows the active count, the stored count if any and the derate tag. A
        /// positive phang takes precedence over so in the subtitle. adBlue chooses the hidden
        /// wording over the pending wording, and the footer hint appears only when either count is
        /// positive.
        /// </summary>
        public static SlotLabels BuildActionCell(LoadoutSlot slot, int phang, int so, bool adBlue, string tat, int ignis)
        {
            SlotLabels tp = new SlotLabels();
            tp.Headline = slot.Flags < 0 && slot.SoDang == 0 ? Localization.Translate(Resources.UiText.NotCheckedVi(), Resources.UiText.NoDm1En()) : slot.SoDang + Localization.Translate(Resources.UiText.ActiveCountVi(), Resources.UiText.ActiveCountEn()) + (slot.SavedCount > 0 ? Resources.UiText.ListSeparator() + slot.SavedCount + Localization.Translate(Resources.UiText.StoredCountVi(), Resources.UiText.StoredFaultsEn()) : Resources.UiText.Empty2()) + (slot.Derate ? Resources.UiText.DeratedTag() : Resources.UiText.Empty2());
            string an = Resources.UiText.Empty2(), bam = Resources.UiText.Empty2();
            string qd = phang == 1 ? Resources.UiText.ComponentSingularEn() : Resources.UiText.ComponentPluralEn();
            if (!adBlue)
            {
                if (phang > 0) { an = Localization.Translate(Resources.UiText.PendingComponentsPrefixVi() + phang + Resources.UiText.PendingComponentsSuffixVi(), Resources.UiText.PendingComponentsPrefixEn() + phang + qd + Resources.UiText.PendingComponentsSuffixEn()); }
                else if (so > 0) { an = Localization.Translate(Resources.UiText.PendingValuesPrefixVi() + so + Resources.UiText.PendingValuesSuffixVi(), Resources.UiText.PendingValuesPrefixEn() + so + (so == 1 ? Resources.UiText.ValueSingularEn() : Resources.UiText.ValuePluralEn()) + Resources.UiText.PendingValuesSuffixEn()); }
                if (phang > 0 || so > 0) bam = Localization.Translate(Resources.UiText.PendingHintVi(), Resources.UiText.PendingHintEn());
            }
            else
            {
                if (phang > 0) { an = Localization.Translate(Resources.UiText.HiddenComponentsPrefixVi() + phang + Resources.UiText.PendingComponentsSuffixVi(), Resources.UiText.HiddenComponentsPrefixEn() + phang + qd + Resources.UiText.PendingComponentsSuffixEn()); }
                else if (so > 0) { an = Localization.Translate(Resources.UiText.HiddenValuesVi(), Resources.UiText.HiddenValuesEn()); }
                if (phang > 0 || so > 0) bam = Localization.Translate(Resources.UiText.HiddenHintVi(), Resources.UiText.HiddenHintEn());
            }
            tp.Subtitle = an; tp.Footer = bam;
            tp.Hover = Resources.UiText.HoverPrefix() + Localization.Translate(Resources.UiText.HoverTextVi(), Resources.UiText.HoverTextEn());
            // With a non-empty tat, the unknown values are listed before the count ignis;
            // otherwise the count is followed by the no-unknown text.
            tp.Pages = tat.Length > 0 ? Localization.Translate(Resources.UiText.UnknownPgnLabelVi(), Resources.UiText.UnknownPgnLabelEn()) + tat + Resources.UiText.DetailSeparator() + ignis + Resources.UiText.PgnCountSuffix() : ignis + Resources.UiText.PgnCountSuffix() + Localization.Translate(Resources.UiText.NoUnknownPgnVi(), Resources.UiText.NoUnknownPgnEn());
            return tp;
        }

        public static string GetFooterText()
        {
            return Localization.Translate(Resources.UiText.FooterVi(), Resources.UiText.FooterEn());
        }

        /// <summary>
        /// Group numbers that BuildSummary never lists as unknown.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<int> DA_BIET =
            new System.Collections.Generic.HashSet<int> { 65226, 65227, 64896, 65229, 65259, 65242,
                                                         65260, 60928, 59392, 59904, 65254, 65267,
                                                         65249, 65251, 65231, 65236, 64949, 54016,
                                                         64950, 60416, 60160, 65240, 65228, 65235 };
    }

    /// <summary>
    /// Each property calls Translate again on every read, so it reflects the language setting at
    /// that moment.
    /// </summary>
    internal static class DialogLabels
    {
        public static string TieuDe { get { return Localization.Translate(Resources.UiText.TitleVi(), Resources.UiText.TitleEn()); } }
        public static string Dong { get { return Localization.Translate(Resources.UiText.RowVi(), Resources.UiText.RowEn()); } }
        public static string Tiep { get { return Localization.Translate(Resources.UiText.NextVi(), Resources.UiText.NextEn()); } }
        public static string NoteLabel { get { return Localization.Translate(Resources.UiText.NoteVi(), Resources.UiText.NoteEn()); } }
    }
}
