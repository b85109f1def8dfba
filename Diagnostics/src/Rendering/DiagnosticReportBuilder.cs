/*
 * Turns a BattleReport into a TableSummary of display rows, and provides the text helpers a report
 * view uses to label, split and format those rows. BuildReport is the entry point. It defaults
 * missing fault lists, optionally filters by source address, and builds a summary line. It then
 * emits rows for DsLoi, DsLoiCu and DsLoiVv, followed by OEM faults, taking each row's cause rows
 * and severity from GetCauses and LevelCatalog. SplitHeader and ParseCount take apart strings that
 * DescribeFault, DescribeCauses and BuildDetailCode assemble, so the separators and markers must
 * stay in step between them. TestRunHelper gates starting, clearing and stopping of a
 * SessionRecorder run on its DangChay and ChayThu flags, and routes callback results to the view
 * through PostToUi.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using App.Session;
using FlashTool;

namespace Rendering
{
    internal static class DiagnosticReportBuilder
    {
        public static string TieuDeTrang => Localization.Translate(Resources.UiText.aza(), Resources.UiText.azB());
        public static string FilterTitle => Localization.Translate(Resources.UiText.azb(), Resources.UiText.azC());
        /// <summary>
        /// A filterSa of zero or more keeps only faults and OEM faults from that source address. A
        /// negative filterSa keeps everything and sets FilterIndex to -1. A null report is treated
        /// as an empty one, and null DsLoi, DsLoiCu or DsLoiVv lists as empty lists.
        /// </summary>
        public static TableSummary BuildReport(BattleReport report, int filterSa)
        {
            int targetSa = filterSa;
            BattleReport faultData = report;
            var ket = new TableSummary();
            // Replacing a null report means the property reads below act on an object instead of
            // on null.
            if (faultData == null) { faultData = new BattleReport(); }
            var dsLoi = faultData.DsLoi ?? new List<FaultCode>();
            var dsLoiCu = faultData.DsLoiCu ?? new List<FaultCode>();
            var dsLoiVv = faultData.DsLoiVv ?? new List<FaultCode>();
            // FindAll returns new lists, so filtering leaves the report's own lists untouched.
            if (targetSa >= 0)
            {
                dsLoi = dsLoi.FindAll(l => l.SourceAddress == targetSa);
                dsLoiCu = dsLoiCu.FindAll(l => l.SourceAddress == targetSa);
                dsLoiVv = dsLoiVv.FindAll(l => l.SourceAddress == targetSa);
            }
            // chuaDien only chooses which text the summary shows when no DsLoi fault maps to a
            // level family: one text when DauXuong is unset, another when it is set.
            bool chuaDien = faultData.DauXuong == null;
            Func<FaultCode, string> hangCua = l => GetRowLabel(faultData, l);
            // Uses the first Hop entry with the given address. Unmatched addresses get the Gy text
            // for address 0 and an empty string otherwise.
            Func<int, string> hopNameFn = sa =>
            {
                foreach (var o in faultData.Hop)
                {
                    if (o.SourceAddress == sa) { return LabelFormatter.GetDisplayName(o); }
                }
                return sa == 0 ? Resources.UiText.Gy() : Resources.UiText.Empty2();
            };
            // Same lookup as hopNameFn. For a matched entry whose DisplayName starts with the HP
            // text, it returns the display name with surrounding brackets trimmed; any other
            // matched entry gives its fallback text.
            Func<int, string> roleFn = sa =>
            {
                foreach (var o in faultData.Hop)
                {
                    if (o.SourceAddress == sa)
                    {
                        return (o.DisplayName ?? Resources.UiText.Empty2()).StartsWith(Resources.UiText.HP())
                            ? LabelFormatter.GetDisplayName(o).Trim('[', ']')
                            : LabelFormatter.GetFallbackText(o);
                    }
                }
                return sa == 0 ? Localization.Translate(Resources.UiText.aQA(), Resources.UiText.aQa()) : Resources.UiText.Empty2();
            };
            // Indexes Ff entries by Key so each fault row finds its EngineParameters in one
            // lookup. A later entry with a repeated key replaces the earlier one, so the summary
            // and FailedCount count distinct keys.
            var ffTheoKhoa = new Dictionary<string, EngineParameters>();
            foreach (var f in faultData.Ff) { ffTheoKhoa[f.Key] = f; }
            // Collects the distinct level families of the filtered DsLoi faults only, in
            // first-seen order.
            var hangLoi = new List<string>();
            foreach (var l in dsLoi)
            {
                string h = hangCua(l);
                if (LevelCatalog.IsLevelCode(h))
                {
                    string fam = LevelCatalog.GetLevelLabel(h);
                    if (!hangLoi.Contains(fam)) { hangLoi.Add(fam); }
                }
            }
            // When families exist, they are listed after a heading, joined by the Ol separator.
            // Otherwise chuaDien picks between two fixed texts.
            string nhomHang = hangLoi.Count > 0
                ? Localization.Translate(Resources.UiText.aze(), Resources.UiText.azF()) + string.Join(Resources.UiText.Ol(), hangLoi.ToArray())
                : (chuaDien ? Localization.Translate(Resources.UiText.azd(), Resources.UiText.azE()) : Localization.Translate(Resources.UiText.azc(), Resources.UiText.azD()));
            ket.FilterIndex = targetSa >= 0 ? targetSa : -1;
            // The summary concatenates optional parts: an address prefix when filtering, then the
            // DsLoi count with nhomHang or a no-fault text when it is zero. The DsLoiCu, DsLoiVv
            // and Ff counts follow, each only when above zero. Example: with no filter, two DsLoi
            // faults and nothing else, it is 2, its label and nhomHang.
            ket.Summary = (targetSa >= 0 ? Localization.Translate(Resources.UiText.azf(), Resources.UiText.azG()) + targetSa.ToString(Resources.UiText.ie()) + Resources.UiText.nb() : Resources.UiText.Empty2()) +
                      (dsLoi.Count > 0 ? dsLoi.Count + Localization.Translate(Resources.UiText.azg(), Resources.UiText.axa())
                         + nhomHang : Localization.Translate(Resources.UiText.azH(), Resources.UiText.azh())) +
                      (dsLoiCu.Count > 0 ? Resources.UiText.Ei() + dsLoiCu.Count
                         + Localization.Translate(Resources.UiText.azI(), Resources.UiText.aVb()) : Resources.UiText.Empty2()) +
                      (dsLoiVv.Count > 0 ? Resources.UiText.Ei() + dsLoiVv.Count
                         + Localization.Translate(Resources.UiText.azi(), Resources.UiText.azi()) : Resources.UiText.Empty2()) +
                      (ffTheoKhoa.Count > 0 ? Resources.UiText.Ei() + ffTheoKhoa.Count
                         + Resources.UiText.azJ() : Resources.UiText.Empty2());
            var dong = new List<TableRow>();
            // Adds the rows for one list, and tt becomes the row Position: 0 for DsLoi, 1 for
            // DsLoiCu, 2 for DsLoiVv. Sorting works on a copy, so the list passed in keeps its
            // order.
            Action<List<FaultCode>, int> them = (loi, tt) =>
            {
                var theoHang = new List<FaultCode>(loi);
                if (tt == 0)
                {
                    // Position 0 lists the highest severity first, then orders by address and then
                    // SPN. Example: B (address 0, SPN 50, severity 2), A (address 3, SPN 100,
                    // severity 2) and C (address 0, SPN 10, severity 0) sort as B, A, C. Severity
                    // is recomputed through GetCauses on each comparison.
                    theoHang.Sort((l, m) =>
                    {
                        int mucL = GetMaxSeverity(l, hangCua(l));
                        int mucM = GetMaxSeverity(m, hangCua(m));
                        if (mucL != mucM) { return mucM.CompareTo(mucL); }
                        return l.SourceAddress == m.SourceAddress ? l.SuspectParameterNumber.CompareTo(m.SuspectParameterNumber) : l.SourceAddress.CompareTo(m.SourceAddress);
                    });
                }
                else
                {
                    // Other positions ignore severity and order by address, then SPN.
                    theoHang.Sort((l, m) => l.SourceAddress == m.SourceAddress ? l.SuspectParameterNumber.CompareTo(m.SuspectParameterNumber) : l.SourceAddress.CompareTo(m.SourceAddress));
                }
                foreach (var l in theoHang)
                {
                    string h = hangCua(l);
                    var cacMuc = GetCauses(l, h);
                    var r = new TableRow
                    {
                        Link = l,
                        Position = tt,
                        Hang = h,
                        Items = cacMuc,
                        BoxName = hopNameFn(l.SourceAddress),
                        Role = roleFn(l.SourceAddress),
                    };
                    // The row level is the highest ClassifyRow value among its cause rows. With no
                    // causes it keeps the value Level had when the row was created.
                    foreach (var mm in cacMuc) { r.Level = Math.Max(r.Level, LevelCatalog.ClassifyRow(mm)); }
                    // The Footer is attached only when an Ff entry has the same Key as the fault;
                    // the address filter does not apply to this match.
                    if (ffTheoKhoa.TryGetValue(l.Key, out var ff)) { r.Footer = ff; }
                    // J1587 faults get the bi text, followed by the nb separator and the cause
                    // text only when causes exist. Other faults get the cause text alone, which
                    // DescribeCauses fills in even for an empty cause list.
                    r.ResponseCode = l.IsJ1587
                        ? Resources.UiText.bi() + (cacMuc.Count > 0 ? Resources.UiText.nb() + DescribeCauses(cacMuc, h, l.SuspectParameterNumber) : Resources.UiText.Empty2())
                        : DescribeCauses(cacMuc, h, l.SuspectParameterNumber);
                    r.NoiDung = DescribeFault(l, cacMuc, h);
                    dong.Add(r);
                }
            };
            them(dsLoi, 0);
            them(dsLoiCu, 1);
            them(dsLoiVv, 2);
            // OEM faults are appended after all three lists, unsorted, under the same address
            // filter. Their Link is a FaultCode with SPN and FMI of -1, so BuildRowTitle and
            // SplitRowName can read Link.SourceAddress. Position is 0 when the status flag is set
            // and 1 when it is not.
            foreach (var f in faultData.OemFaults)
            {
                if (targetSa >= 0 && f.Source != targetSa) { continue; }
                dong.Add(new TableRow
                {
                    OemInfo = f,
                    Link = new FaultCode { SourceAddress = f.Source, SuspectParameterNumber = -1, FailureModeIdentifier = -1 },
                    Position = !RecordFormatter.IsFlagSet(f.Status) ? 1 : 0,
                    Hang = f.Hang,
                    BoxName = Resources.UiText.Gj(),
                    ResponseCode = f.Code,
                    NoiDung = (f.Description.Length > 0 ? f.Description : Resources.UiText.azj()) + Resources.UiText.nb() + RecordFormatter.DescribeFlags(f.Status),
                });
            }
            // When an OEM read status exists, the summary is wrapped with counts of flagged and
            // unflagged OEM faults, under the same filter, with the status text at the end. The
            // split matches the Position values given to the OEM rows.
            if (faultData.OemReadStatus.Length > 0)
            {
                int co = 0;
                int khong = 0;
                foreach (var f in faultData.OemFaults)
                {
                    if (targetSa >= 0 && f.Source != targetSa) { continue; }
                    if (RecordFormatter.IsFlagSet(f.Status)) { co++; }
                    else { khong++; }
                }
                ket.Summary = Resources.UiText.azK() + ket.Summary + Resources.UiText.azk() + co + Resources.UiText.azL() + khong + Resources.UiText.azl() + faultData.OemReadStatus;
            }
            // The counts come from the filtered lists, except FailedCount, which counts distinct
            // Ff keys without filtering.
            ket.Dong = dong;
            ket.SoDang = dsLoi.Count;
            ket.SavedCount = dsLoiCu.Count;
            ket.SkippedCount = dsLoiVv.Count;
            ket.FailedCount = ffTheoKhoa.Count;
            return ket;
        }
        /// <summary>
        /// Picks the label used to look up cause rows for a fault. A non-empty HangHop entry for
        /// the source address wins. Otherwise address 0 gets the abj label when DauXuong starts
        /// with the Uy or UZ text, compared ignoring case. Everything else gets an empty label.
        /// </summary>
        public static string GetRowLabel(BattleReport report, FaultCode code)
        {
            if (report.HangHop != null && report.HangHop.TryGetValue(code.SourceAddress, out var h) && h.Length > 0) { return h; }
            bool volvoPgn = report.DauXuong != null
                && (report.DauXuong.StartsWith(Resources.UiText.Uy(), StringComparison.OrdinalIgnoreCase)
                    || report.DauXuong.StartsWith(Resources.UiText.UZ(), StringComparison.OrdinalIgnoreCase));
            return code.SourceAddress == 0 && volvoPgn ? Resources.UiText.abj() : Resources.UiText.Empty2();
        }
        /// <summary>
        /// Builds the cause-code cell. With no rows it falls back, in order, to the spell suffix
        /// for this label and SPN, then to the level label plus a translated tail, then to the aI
        /// placeholder. With rows it lists the distinct non-empty codes after the level text of the
        /// first row's Hang. It appends the Vc marker when there are two or more codes, which
        /// ParseCount later strips and counts.
        /// </summary>
        public static string DescribeCauses(List<LookupRow> muc, string hang, int spn)
        {
            if (muc.Count == 0)
            {
                string s = LevelCatalog.GetSpellSuffix(hang, spn);
                if (s.Length > 0) { return s; }
                string f = LevelCatalog.GetLevelLabel(hang);
                return f.Length > 0 ? f + Localization.Translate(Resources.UiText.aIb(), Resources.UiText.aIC()) : Resources.UiText.aI();
            }
            var ma = new List<string>();
            foreach (LookupRow m in muc)
            {
                if (!string.IsNullOrEmpty(m.Code) && !ma.Contains(m.Code)) { ma.Add(m.Code); }
            }
            // Rows exist but none has a code, so only the level label of the first row's Hang is
            // shown.
            if (ma.Count == 0) { return LevelCatalog.GetLevelLabel(muc[0].Hang); }
            return LevelCatalog.GetLevelText(muc[0].Hang) + string.Join(Resources.UiText.aC(), ma.ToArray()) + (ma.Count > 1 ? Resources.UiText.Vc() : Resources.UiText.Empty2());
        }
        /// <summary>
        /// SID-based faults use the PacketCodec group label. Others use the first cause's
        /// description or, with no causes, the spell name; null results become empty. The FMI slot
        /// text follows the azM separator, which SplitHeader later splits on. With no description,
        /// only the slot text is returned.
        /// </summary>
        public static string DescribeFault(FaultCode l, List<LookupRow> muc, string hang)
        {
            string phan = l.IsSidBased
                ? (PacketCodec.GetGroupLabel(PacketCodec.ToWireId(l.SourceAddress), l.SuspectParameterNumber) ?? Resources.UiText.Empty2())
                : (muc.Count > 0 ? muc[0].Description ?? Resources.UiText.Empty2() : (LevelCatalog.GetSpellName(l.SuspectParameterNumber, hang) ?? Resources.UiText.Empty2()));
            // A first cause whose Nguon starts with the Vd text gets the VE marker appended;
            // BuildDetailText applies the same rule.
            if (!l.IsSidBased && muc.Count > 0 && muc[0].Nguon.StartsWith(Resources.UiText.Vd())) { phan += Resources.UiText.VE(); }
            string cachNam = LevelCatalog.GetSlotText(l.FailureModeIdentifier);
            return phan.Length > 0 ? phan + Resources.UiText.azM() + cachNam : cachNam;
        }
        /// <summary>
        /// Same maximum as GetMaxSeverityOf, but looks the causes up first. It is 0 when there are
        /// none, which includes every SID-based fault.
        /// </summary>
        public static int GetMaxSeverity(FaultCode l, string hangGoc)
        {
            var cacMuc = GetCauses(l, hangGoc);
            int uuTien = 0;
            foreach (var m in cacMuc) { uuTien = Math.Max(uuTien, LevelCatalog.ClassifyRow(m)); }
            return uuTien;
        }
        /// <summary>
        /// SID-based faults get a new empty list. All others are looked up by SPN, FMI and label.
        /// </summary>
        public static List<LookupRow> GetCauses(FaultCode l, string hangGoc)
        {
            return l != null && l.IsSidBased
                ? new List<LookupRow>()
                : LevelCatalog.GetRows(l.SuspectParameterNumber, l.FailureModeIdentifier, hangGoc);
        }
        /// <summary>
        /// Positions 0 and 1 have translated labels. Every other value, including 2 used for
        /// DsLoiVv rows, shares the azO text.
        /// </summary>
        public static string GetStateLabel(int tt)
        {
            switch (tt)
            {
                case 0:
                    return Localization.Translate(Resources.UiText.azm(), Resources.UiText.aHj());
                case 1:
                    return Localization.Translate(Resources.UiText.azN(), Resources.UiText.azn());
                default:
                    return Resources.UiText.azO();
            }
        }
        /// <summary>
        /// Hint text paired with GetStateLabel, using the same three cases and the same second
        /// Translate arguments.
        /// </summary>
        public static string GetStateHint(int tt)
        {
            switch (tt)
            {
                case 0:
                    return Localization.Translate(Resources.UiText.azo(), Resources.UiText.aHj());
                case 1:
                    return Localization.Translate(Resources.UiText.azP(), Resources.UiText.azn());
                default:
                    return Resources.UiText.azp();
            }
        }
        /// <summary>
        /// Uppercases only the first character. Null or empty input yields the empty text.
        /// </summary>
        public static string CapitalizeFirst(string chuoi)
        {
            return string.IsNullOrEmpty(chuoi) ? Resources.UiText.Empty2() : char.ToUpper(chuoi[0]) + chuoi.Substring(1);
        }
        /// <summary>
        /// Reverses DescribeFault's output. The tail after the azM separator, taken from five
        /// characters past its start, is held aside. The remaining title is split at the up
        /// separator, three characters past its start, only when that separator is past index 0. If
        /// that split happens, its tail becomes nhan and the azM tail is dropped; otherwise nhan is
        /// the azM tail. Example: description, azM, slot text gives tieu as the description and
        /// nhan as the slot text.
        /// </summary>
        public static void SplitHeader(string ghep, out string tieu, out string nhan)
        {
            tieu = ghep ?? Resources.UiText.Empty2();
            nhan = Resources.UiText.Empty2();
            string powReasons = Resources.UiText.Empty2();
            int sepPow = tieu.IndexOf(Resources.UiText.azM(), StringComparison.Ordinal);
            if (sepPow >= 0)
            {
                powReasons = tieu.Substring(sepPow + 5);
                tieu = tieu.Substring(0, sepPow);
            }
            int sep = tieu.IndexOf(Resources.UiText.up(), StringComparison.Ordinal);
            if (sep > 0)
            {
                nhan = tieu.Substring(sep + 3);
                tieu = tieu.Substring(0, sep);
            }
            else
            {
                nhan = powReasons;
            }
            // Keeps tieu non-empty whenever any text exists, for example for a header that began
            // with the azM separator.
            if (tieu.Length == 0) { tieu = nhan; nhan = Resources.UiText.Empty2(); }
        }
        /// <summary>
        /// Strips the Vc marker appended for several codes, dropping four characters, and counts
        /// the parts of the rest split at the aC separator. Without the marker, soMuc stays 1, even
        /// for null or empty input.
        /// </summary>
        public static string ParseCount(string cell, out int soMuc)
        {
            string s = cell ?? Resources.UiText.Empty2();
            soMuc = 1;
            if (s.EndsWith(Resources.UiText.Vc(), StringComparison.Ordinal))
            {
                s = s.Substring(0, s.Length - 4);
                soMuc = s.Split(new[] { Resources.UiText.aC() }, StringSplitOptions.None).Length;
            }
            return s;
        }
        public static string[] GetColumnHeaders()
        {
            return new string[]
            {
                Localization.Translate(Resources.UiText.azQ(), Resources.UiText.azq()),
                Localization.Translate(Resources.UiText.azR(), Resources.UiText.azr()),
                Localization.Translate(Resources.UiText.azS(), Resources.UiText.azs()),
                Localization.Translate(Resources.UiText.azT(), Resources.UiText.azt()),
                Resources.UiText.Za(),
                Resources.UiText.ZB(),
                Localization.Translate(Resources.UiText.azU(), Resources.UiText.azu()),
                Resources.UiText.azV()
            };
        }
        public static string[] GetSummaryHeaders()
        {
            return new string[] { Localization.Translate(Resources.UiText.azv(), Resources.UiText.azW()), Localization.Translate(Resources.UiText.azw(), Resources.UiText.azX()) };
        }
        public static string ChuBangRong => Localization.Translate(Resources.UiText.azx(), Resources.UiText.azY());
        /// <summary>
        /// OEM rows at Position 1, whose status flag is not set, get their own label. Every other
        /// row uses its Position label.
        /// </summary>
        public static string GetTypeLabel(TableRow mon)
        {
            if (mon.OemInfo != null && mon.Position == 1)
            {
                return Localization.Translate(Resources.UiText.azy(), Resources.UiText.azZ());
            }
            return GetStateLabel(mon.Position);
        }
        /// <summary>
        /// vai1 is the capitalised Role. vai2 is the box name, or a translated generic text when
        /// BoxName starts with the HP text, followed by the slot description of the source address.
        /// When Role is empty, the box text moves up to vai1 and vai2 holds only the slot
        /// description.
        /// </summary>
        public static void SplitRowName(TableRow mon, out string vai1, out string vai2)
        {
            bool genericModule = (mon.BoxName ?? Resources.UiText.Empty2()).StartsWith(Resources.UiText.HP());
            vai1 = CapitalizeFirst(mon.Role);
            string role2 = genericModule
                ? Localization.Translate(Resources.UiText.auY(), Resources.UiText.auy())
                : (mon.BoxName ?? Resources.UiText.Empty2());
            string sa = PacketCodec.DescribeSlot(mon.Link.SourceAddress);
            if (vai1.Length == 0) { vai1 = role2; role2 = Resources.UiText.Empty2(); }
            vai2 = role2.Length > 0 ? role2 + Resources.UiText.nb() + sa : sa;
        }
        /// <summary>
        /// Values of 1 or less render as empty. From 2 upward, the number is followed by a
        /// translated suffix.
        /// </summary>
        public static string FormatRowCount(int v)
        {
            return v <= 1 ? Resources.UiText.Empty2() : v + Localization.Translate(Resources.UiText.azz(), Resources.UiText.BAA());
        }
        /// <summary>
        /// OEM rows show two aI placeholders and their Count, with the tT text for negative counts.
        /// Fault rows show the SPN, prefixed with tt for SID-based faults, then the FMI and
        /// NhanSoLan.
        /// </summary>
        public static string[] GetRowCells(TableRow mon)
        {
            if (mon.OemInfo != null)
            {
                return new string[]
                {
                    Resources.UiText.aI(),
                    Resources.UiText.aI(),
                    mon.OemInfo.Count < 0 ? Resources.UiText.tT() : mon.OemInfo.Count.ToString()
                };
            }
            return new string[] { mon.Link.IsSidBased ? Resources.UiText.tt() + mon.Link.SuspectParameterNumber : mon.Link.SuspectParameterNumber.ToString(), mon.Link.FailureModeIdentifier.ToString(), mon.Link.NhanSoLan };
        }
        /// <summary>
        /// Null causes or a null label are replaced by empty values first, so the Build helpers can
        /// read Count and call string methods on them.
        /// </summary>
        public static CodeEntry CreateDetail(FaultCode l, List<LookupRow> cacMuc, string hangGoc)
        {
            cacMuc = cacMuc ?? new List<LookupRow>();
            hangGoc = hangGoc ?? Resources.UiText.Empty2();
            return new CodeEntry
            {
                DongMa = BuildDetailCode(l, cacMuc),
                NghiaFmi = LevelCatalog.GetSlotText(l.FailureModeIdentifier),
                Description = BuildDetailText(l, cacMuc, hangGoc),
                Nhan = BuildLabel(l, cacMuc, hangGoc),
                DongHop = BuildFooter(l),
                Level = GetMaxSeverityOf(cacMuc),
            };
        }
        /// <summary>
        /// Returns 0 for an empty list.
        /// </summary>
        public static int GetMaxSeverityOf(List<LookupRow> cacMuc)
        {
            int uuTien = 0;
            foreach (LookupRow m in cacMuc) { uuTien = Math.Max(uuTien, LevelCatalog.ClassifyRow(m)); }
            return uuTien;
        }
        /// <summary>
        /// Always ends with NhanSo, the BAa separator and the FMI. With no rows, it is only that
        /// tail. With rows but no codes, the level label and the aqD separator come first.
        /// Otherwise it gives the level text, the distinct codes, the Vc marker for two or more
        /// codes, then aqD and the tail.
        /// </summary>
        public static string BuildDetailCode(FaultCode l, List<LookupRow> cacMuc)
        {
            if (cacMuc.Count == 0) { return l.NhanSo + Resources.UiText.BAa() + l.FailureModeIdentifier.ToString(); }
            var ma = new List<string>();
            foreach (LookupRow m in cacMuc)
            {
                if (!string.IsNullOrEmpty(m.Code) && !ma.Contains(m.Code)) { ma.Add(m.Code); }
            }
            if (ma.Count == 0) { return LevelCatalog.GetLevelLabel(cacMuc[0].Hang) + Resources.UiText.aqD() + l.NhanSo + Resources.UiText.BAa() + l.FailureModeIdentifier.ToString(); }
            string chuoi = LevelCatalog.GetLevelText(cacMuc[0].Hang) + string.Join(Resources.UiText.aC(), ma.ToArray());
            if (ma.Count > 1) { chuoi += Resources.UiText.Vc(); }
            return chuoi + Resources.UiText.aqD() + l.NhanSo + Resources.UiText.BAa() + l.FailureModeIdentifier.ToString();
        }
        /// <summary>
        /// Without causes, a SID-based fault gets its group label plus the BAC suffix, or a
        /// translated fallback when the label is null. Other faults get the spell name, or empty.
        /// With causes, it mirrors DescribeFault's description part, including the VE marker.
        /// </summary>
        public static string BuildDetailText(FaultCode l, List<LookupRow> cacMuc, string hangGoc)
        {
            if (cacMuc.Count == 0)
            {
                if (l.IsSidBased)
                {
                    string chuoi = PacketCodec.GetGroupLabel(PacketCodec.ToWireId(l.SourceAddress), l.SuspectParameterNumber);
                    return chuoi is null ? Localization.Translate(Resources.UiText.BAB(), Resources.UiText.BAb()) : chuoi + Resources.UiText.BAC();
                }
                return LevelCatalog.GetSpellName(l.SuspectParameterNumber, hangGoc) ?? Resources.UiText.Empty2();
            }
            string moTa = cacMuc[0].Description;
            if (cacMuc[0].Nguon.StartsWith(Resources.UiText.Vd())) { moTa += Resources.UiText.VE(); }
            return moTa;
        }
        /// <summary>
        /// The first cause's Name goes through GetNameLabel; when Name is empty, its level label
        /// with a translated tail is used instead. With no causes, the order is the spell suffix,
        /// then this label's level label with a tail, then a fixed translated text.
        /// </summary>
        public static string BuildLabel(FaultCode l, List<LookupRow> cacMuc, string hangGoc)
        {
            if (cacMuc.Count > 0)
            {
                return string.IsNullOrEmpty(cacMuc[0].Name)
                    ? LevelCatalog.GetLevelLabel(cacMuc[0].Hang) + Localization.Translate(Resources.UiText.BAc(), Resources.UiText.BAD())
                    : LevelCatalog.GetNameLabel(cacMuc[0].Name);
            }
            if (LevelCatalog.GetSpellSuffix(hangGoc, l.SuspectParameterNumber).Length > 0) { return LevelCatalog.GetSpellSuffix(hangGoc, l.SuspectParameterNumber); }
            if (LevelCatalog.GetLevelLabel(hangGoc).Length > 0) { return LevelCatalog.GetLevelLabel(hangGoc) + Localization.Translate(Resources.UiText.aIb(), Resources.UiText.BAd()); }
            return Localization.Translate(Resources.UiText.BAE(), Resources.UiText.BAe());
        }
        /// <summary>
        /// Places the slot description of the source address and NhanSoLan between translated
        /// pieces.
        /// </summary>
        public static string BuildFooter(FaultCode l)
        {
            return Localization.Translate(Resources.UiText.BAF(), Resources.UiText.BAf()) + PacketCodec.DescribeSlot(l.SourceAddress) + Localization.Translate(Resources.UiText.BAG(), Resources.UiText.BAg()) + l.NhanSoLan + Localization.Translate(Resources.UiText.BAH(), Resources.UiText.BAh());
        }
        public static string TieuDeFreeze => Resources.UiText.BAI() + Localization.Translate(Resources.UiText.BAi(), Resources.UiText.BAJ());
        /// <summary>
        /// A null row gives a generic title. Otherwise the source address, formatted with the ie
        /// format, goes into both texts passed to Translate.
        /// </summary>
        public static string BuildRowTitle(TableRow mon)
        {
            return mon != null
                ? Localization.Translate(Resources.UiText.BAj() + mon.Link.SourceAddress.ToString(Resources.UiText.ie()) + Resources.UiText.BAK(), Resources.UiText.azG() + mon.Link.SourceAddress.ToString(Resources.UiText.ie()) + Resources.UiText.BAk())
                : Localization.Translate(Resources.UiText.BAL(), Resources.UiText.BAl());
        }
        /// <summary>
        /// Maps CheDoMomen codes to names. Code 13 and any value outside 0 to 15 fall through to
        /// the plain number.
        /// </summary>
        public static string GetSensorName(int damo)
        {
            switch (damo)
            {
                case 0:
                    return Localization.Translate(Resources.UiText.BAM(), Resources.UiText.BAm());
                case 1:
                    return Localization.Translate(Resources.UiText.aOf(), Resources.UiText.aUL());
                case 2:
                    return Resources.UiText.Tn();
                case 3:
                    return Resources.UiText.TO();
                case 4:
                    return Localization.Translate(Resources.UiText.aUm(), Resources.UiText.aUN());
                case 5:
                    return Resources.UiText.TP();
                case 6:
                    return Localization.Translate(Resources.UiText.BAN(), Resources.UiText.aUO());
                case 7:
                    return Resources.UiText.TQ();
                case 8:
                    return Localization.Translate(Resources.UiText.aUP(), Resources.UiText.aUp());
                case 9:
                    return Localization.Translate(Resources.UiText.BAn(), Resources.UiText.aUq());
                case 10:
                    return Localization.Translate(Resources.UiText.BAO(), Resources.UiText.aUr());
                case 11:
                    return Localization.Translate(Resources.UiText.BAo(), Resources.UiText.aUs());
                case 12:
                    return Localization.Translate(Resources.UiText.BAP(), Resources.UiText.aOF());
                case 14:
                    return Localization.Translate(Resources.UiText.aUU(), Resources.UiText.aUu());
                case 15:
                    return Localization.Translate(Resources.UiText.wv(), Resources.UiText.BAp());
                default:
                    return damo.ToString();
            }
        }
        /// <summary>
        /// Six headers, in the order of the cells GetFreezeCells returns.
        /// </summary>
        public static string[] GetSensorHeaders()
        {
            return new string[]
            {
                Localization.Translate(Resources.UiText.aRj(), Resources.UiText.aRK()),
                Localization.Translate(Resources.UiText.aoL(), Resources.UiText.aJr()),
                Localization.Translate(Resources.UiText.aoY(), Resources.UiText.aJP()),
                Localization.Translate(Resources.UiText.aRl(), Resources.UiText.BAQ()),
                Localization.Translate(Resources.UiText.aoz(), Resources.UiText.aJk()),
                Localization.Translate(Resources.UiText.BAq(), Resources.UiText.BAR()),
            };
        }
        /// <summary>
        /// Each measured value shows aI when its flag is false, so the flags decide what is shown,
        /// not the value itself. CoolantTemperature, VehicleSpeed and TangAp go through FormatValue
        /// for unit conversion. VongQuay and EngineLoad are formatted directly.
        /// </summary>
        public static string[] GetFreezeCells(EngineParameters f)
        {
            return new string[]
            {
                f.CoVongQuay ? f.VongQuay.ToString(Resources.UiText.nP()) + Resources.UiText.aL() + Localization.Translate(Resources.UiText.vu(), Resources.UiText.vV()) : Resources.UiText.aI(),
                f.HasEngineLoad ? f.EngineLoad.ToString(Resources.UiText.nP()) + Resources.UiText.uG() : Resources.UiText.aI(),
                f.CoNhietNuoc ? FormatValue(f.CoolantTemperature, Resources.UiText.WG(), Resources.UiText.nP()) : Resources.UiText.aI(),
                f.HasVehicleSpeed ? FormatValue(f.VehicleSpeed, Resources.UiText.qE(), Resources.UiText.nP()) : Resources.UiText.aI(),
                f.CoTangAp ? FormatValue(f.TangAp, Resources.UiText.QQ(), Resources.UiText.nP()) : Resources.UiText.aI(),
                GetSensorName(f.CheDoMomen),
            };
        }
        /// <summary>
        /// An OccurrenceCount of exactly 127 is shown as the tT text, the same text GetRowCells
        /// uses for negative OEM counts. Any other value is printed as a number.
        /// </summary>
        public static string GetAttemptText(EngineParameters mauLoi)
        {
            return Localization.Translate(Resources.UiText.BAr(), Resources.UiText.BAS()) + (mauLoi.OccurrenceCount == 127 ? Resources.UiText.tT() : mauLoi.OccurrenceCount.ToString()) + Localization.Translate(Resources.UiText.BAs(), Resources.UiText.BAT());
        }
        /// <summary>
        /// Converts the value for the given unit and formats it with the invariant culture, so the
        /// decimal separator does not follow the machine locale. The normalised unit name is then
        /// appended.
        /// </summary>
        private static string FormatValue(double so, string doVi, string dinhDang)
        {
            return UnitConverter.ConvertUnit(so, doVi).ToString(dinhDang, System.Globalization.CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(doVi);
        }
    }

    /// <summary>
    /// A run counts as busy only when a session has both DangChay and ChayThu set.
    /// </summary>
    internal static class TestRunHelper
    {
        public static bool IsIdle(SessionRecorder session) => session == null || !session.DangChay || !session.ChayThu;
        /// <summary>
        /// Returns an error text only when not idle; null means starting may proceed.
        /// </summary>
        public static string GetStartError(SessionRecorder session) => !IsIdle(session) ? Localization.Translate(Resources.UiText.BAt(), Resources.UiText.BAU()) : null;
        /// <summary>
        /// Null when a session is running or CanBridge.DuocChay is set. Since &amp;&amp; binds
        /// tighter than ||, the bridge flag alone is enough even with no session.
        /// </summary>
        public static string GetStopError(SessionRecorder session) => session != null && session.DangChay || CanBridge.DuocChay ? null : Localization.Translate(Resources.UiText.BAu(), Resources.UiText.BAV());
        /// <summary>
        /// The duration part appears only for positive values. The closing translated text is
        /// always added, so zero yields only that text.
        /// </summary>
        public static string FormatDuration(double duration) => (duration > 0 ? Localization.Translate(Resources.UiText.BAv() + duration.ToString(Resources.UiText.nP()) + Resources.UiText.BAW(), Resources.UiText.BAw() + duration.ToString(Resources.UiText.nP()) + Resources.UiText.BAX()) : Resources.UiText.Empty2()) + Localization.Translate(Resources.UiText.BAx(), Resources.UiText.BAY());
        /// <summary>
        /// Refuses when busy, or when GetStopError gives a reason, then asks the view to confirm.
        /// After confirmation, delete stays disabled until a callback or failure path re-enables
        /// it. A running session is asked to clear; otherwise a scan job starts with folder, api,
        /// dev and token. Callbacks update the view only inside PostToUi.
        /// </summary>
        public static void StartTest(SessionRecorder session, ISessionListener view, string folder, string api, int dev, string token)
        {
            if (session != null && session.DangChay && session.ChayThu) { view.Summary = Localization.Translate(Resources.UiText.BAt(), Resources.UiText.BAU()); return; }
            string lyDo = GetStopError(session);
            if (lyDo != null) { view.Summary = lyDo; return; }
            // The confirmation shows the snapshot metric only for a running session; otherwise
            // FormatDuration gets 0 and shows no duration.
            view.ConfirmAsync(FormatDuration(session != null && session.DangChay ? session.ReadSnapshotMetric() : 0), delegate(bool xacnhan)
            {
                if (!xacnhan) { return; }
                view.DeleteEnabled = false;
                if (session != null && session.DangChay)
                {
                    // The first callback reports whether the request was sent: success starts the
                    // timer, and failure re-enables delete and shows the error. The second
                    // callback reports the outcome, prefixed with PM when refused or with BKl when
                    // conLai is 0, and refreshes the view.
                    bool ok = session.RequestClear(delegate(bool daGui, string loi)
                    {
                        view.PostToUi(delegate { view.Summary = daGui ? Localization.Translate(Resources.UiText.BKk(), Resources.UiText.BKL()) : Localization.Translate(Resources.UiText.BKj(), Resources.UiText.BKK()) + loi;
                            if (daGui) { view.StartTimer(); } else { view.DeleteEnabled = true; } });
                    }, delegate(string ketLuan, int conLai, bool tuChoi)
                    {
                        view.PostToUi(delegate { view.DeleteEnabled = true;
                            view.Summary = (tuChoi ? Resources.UiText.PM() : conLai == 0 ? Resources.UiText.BKl() : Resources.UiText.Empty2()) + ketLuan; view.RefreshIfVisible(); });
                    });
                    // A false return is handled here by re-enabling delete and showing a failure
                    // text.
                    if (!ok) { view.DeleteEnabled = true; view.Summary = Localization.Translate(Resources.UiText.BKi(), Resources.UiText.BKJ()); }
                    // Returning here keeps a running session from also starting a scan job.
                    return;
                }
                // The scan job reports progress text through the first callback and its end
                // through the second. The end callback re-enables delete whether or not the job
                // succeeded.
                SessionRecorder.StartScanJob(folder, api, dev, token, delegate(string s) { view.PostToUi(delegate { view.Summary = s; }); },
                    delegate(bool ok2, string loi, int conLai)
                    {
                        view.PostToUi(delegate { view.DeleteEnabled = true; view.Summary = ok2 ? (conLai == 0 ? Resources.UiText.BKl() : Resources.UiText.Empty2()) + loi : Localization.Translate(Resources.UiText.BKM(), Resources.UiText.BKm()) + loi; });
                    });
            });
        }
        /// <summary>
        /// Completes at once when there is no session, ChayThu is set or the session is not
        /// running. Aborts when the snapshot metric is 100 or more. Otherwise it requests a clear.
        /// The early exits and a false return use the time read at entry, while the completion
        /// callback reads the time again when it runs.
        /// </summary>
        public static void ReportProgress(SessionRecorder session, SequenceRunner display, IScanView view)
        {
            double soLan = view.CurrentSeconds();
            if (session == null || session.ChayThu || !session.DangChay) { display.CompleteClear(soLan, Localization.Translate(Resources.UiText.BAy(), Resources.UiText.BAZ())); return; }
            if (session.ReadSnapshotMetric() >= 100) { display.AbortClear(soLan, Localization.Translate(Resources.UiText.BAz(), Resources.UiText.BaA())); return; }
            bool ok = session.RequestClear(delegate(bool daGui, string loi)
            {
                view.PostToUi(delegate { view.HintSet = daGui; view.Hint = daGui ? Localization.Translate(Resources.UiText.BKn(), Resources.UiText.BKO()) : Localization.Translate(Resources.UiText.BKj(), Resources.UiText.BKN()) + loi; });
            }, delegate(string ketLuan, int conLai, bool tuChoi)
            {
                view.PostToUi(delegate { display.CompleteClear(view.CurrentSeconds(), ketLuan); view.Dismiss(); });
            });
            if (!ok) { display.AbortClear(soLan, Localization.Translate(Resources.UiText.Baa(), Resources.UiText.BaB())); }
        }
        public static void StopTest(SessionRecorder session, ISessionListener view)
        {
            // Refresh is requested before the view refreshes. The summary and timer are set
            // afterwards, and only for a running session without ChayThu.
            if (session != null && session.DangChay && !session.ChayThu) { session.RequestRefresh(); }
            view.Refresh();
            if (session != null && session.DangChay && !session.ChayThu) { view.Summary = Localization.Translate(Resources.UiText.Bab(), Resources.UiText.BaC()); view.StartTimer(); }
        }
    }
}
