/*
 * Turns a BattleReport into status tiles: BuildStatusItems fills one StatusItem per SystemKind in
 * DisplayOrder, choosing state, colour, text and blinking from readings in report.Gt, read by key
 * through TryReadInt, and from the per-unit source bytes in report.Hop. ExtractQuads merges those
 * bytes into four slots, parsing report.Den instead only when Hop is empty, and four tiles read
 * those slots. Within each tile an if/else chain runs, so earlier conditions take priority over
 * later ones. GetSystemSummary and BuildTimeSummary supply further localized text.
 */
using System;
using FlashTool;

namespace App.Session
{
    /// <summary>
    /// Bố cục báo lỗi + diễn giải theo giá trị trong từng frame.
    /// Mức: Đỏ=tác động, Vàng=cần kiểm tra, Xanh=hoạt động bt.
    /// </summary>
    internal static partial class StatusBuilder
    {
        /// <summary>
        /// Most kinds get a pair of texts through Localization.Translate; Abs, Hest and Derate
        /// return a single string, and any kind not listed, KhiNen included, falls to the default
        /// pair.
        /// </summary>
        public static string GetSystemSummary(SystemKind kind) => kind switch
        {
            SystemKind.PhanhTay => Localization.Translate(Resources.UiText.amY(), Resources.UiText.amy()),
            SystemKind.KiemTraMay => Localization.Translate(Resources.UiText.amZ(), Resources.UiText.amz()),
            SystemKind.DungMay => Localization.Translate(Resources.UiText.aNA(), Resources.UiText.aNa()),
            SystemKind.CanhBao => Localization.Translate(Resources.UiText.aNB(), Resources.UiText.aNb()),
            SystemKind.BaoVe => Localization.Translate(Resources.UiText.aNC(), Resources.UiText.aNc()),
            SystemKind.Abs => Resources.UiText.TQ(),
            SystemKind.TaiSinh => Localization.Translate(Resources.UiText.aND(), Resources.UiText.aNd()),
            SystemKind.Hest => Resources.UiText.aNE(),
            SystemKind.Def => Localization.Translate(Resources.UiText.aNe(), Resources.UiText.aNF()),
            SystemKind.Derate => Resources.UiText.aNf(),
            _ => Localization.Translate(Resources.UiText.aNG(), Resources.UiText.aNg()),
        };

        /// <summary>
        /// BuildStatusItems sizes its array from this list and places each item with Array.IndexOf,
        /// so every kind it emits must appear here, or IndexOf returns -1 and the store throws.
        /// </summary>
        public static readonly SystemKind[] DisplayOrder = new[]
        {
            SystemKind.PhanhTay, SystemKind.KiemTraMay, SystemKind.DungMay, SystemKind.CanhBao, SystemKind.BaoVe,
            SystemKind.Abs, SystemKind.TaiSinh, SystemKind.Hest, SystemKind.Def, SystemKind.Derate, SystemKind.KhiNen
        };

        /// <summary>
        /// Tra giá trị thông số theo tên.
        /// </summary>
        public static bool TryReadInt(BattleReport report, string key, out int value)
        {
            if (report.Gt.TryGetValue(key, out double v))
            {
                // The cast truncates toward zero, so a stored 1.9 reads as 1 and -0.5 as 0.
                value = (int)v;
                return true;
            }
            value = -1;
            return false;
        }

        /// <summary>
        /// 4 byte giá trị từ chuỗi.
        /// </summary>
        public static int[] ParseQuadCodes(string text)
        {
            // 4 giá trị dạng "k=v k=v k=v k=v"
            if (string.IsNullOrEmpty(text)) return null;
            // Slots start at 3, but the array is returned only once all four are overwritten, so a
            // result from this method never holds the starting 3.
            int[] hd = { 3, 3, 3, 3 };
            int count = 0;
            foreach (string kv in text.Split(' '))
            {
                int equalsAt = kv.IndexOf('=');
                // A token counts only if '=' comes after its first character and the rest parses
                // as an int; matches beyond the fourth are ignored, and empty tokens from repeated
                // spaces fail the check. Example: "a=1 b=0 c=x d=1 e=0" skips c=x and returns {1,
                // 0, 1, 0}.
                if (equalsAt > 0 && count < 4 && int.TryParse(kv.Substring(equalsAt + 1), out int v)) hd[count++] = v;
            }
            return count == 4 ? hd : null;
        }

        /// <summary>
        /// 4 byte giá trị.
        /// </summary>
        public static int[] ExtractQuads(BattleReport report)
        {
            // Quads stays null until some reading is non-negative, so a null result means no
            // usable reading was seen.
            int[] Quads = null;
            void Accumulate(int reading)
            {
                if (reading < 0) return;
                // A slot that no reading marks with 0 or 1 keeps 3, which AddFromArray shows as
                // out of range.
                Quads ??= new[] { 3, 3, 3, 3 };
                for (int i = 0; i < 4; i++)
                {
                    // Each reading packs four 2-bit fields, highest first; slot i is bits (3-i)*2.
                    // Example: 0x44 is 01 00 01 00, so it marks slots 0 and 2 with 1 and slots 1
                    // and 3 with 0.
                    int field = (reading >> ((3 - i) * 2)) & 3;
                    // Once a slot is 1 no later reading resets it, so across all units and both
                    // sources 1 wins over 0 and 0 over the starting 3; fields of 2 or 3 leave the
                    // slot unchanged.
                    if (field == 1) Quads[i] = 1;              // đỏ = tác động
                    else if (field == 0 && Quads[i] != 1) Quads[i] = 0;  // xanh = hoạt động
                }
            }
            foreach (var ecu in report.Hop)
            {
                Accumulate(ecu.Dm1Source);
                Accumulate(ecu.Source1587);
            }
            // Den is parsed only when Hop is empty; with units present but every reading negative
            // the result is null.
            if (Quads != null || report.Hop.Count > 0) return Quads;
            return ParseQuadCodes(report.Den);
        }

        public static bool HasMonitorValues(BattleReport report)
        {
            // Mirrors ExtractQuads: true when any unit has a non-negative reading, or when there
            // are no units and Den parses to four values.
            foreach (var ecu in report.Hop) if (ecu.Dm1Source >= 0 || ecu.Source1587 >= 0) return true;
            // 4 byte giá trị.
            return report.Hop.Count == 0 && ParseQuadCodes(report.Den) != null;
        }

        public static string GetSourceName(BattleReport report)
        {
            // The first unit whose SourceAddress is 11 or whose Hang matches either string
            // decides; its level label is used unless empty, and the same fallback text covers the
            // case of no match.
            foreach (var ecu in report.Hop)
                if (ecu.SourceAddress == 11 || ecu.Hang == Resources.UiText.abM() || ecu.Hang == Resources.UiText.abn())
                {
                    string label = LevelCatalog.GetLevelLabel(ecu.Hang);
                    return label.Length > 0 ? label : Localization.Translate(Resources.UiText.aNH(), Resources.UiText.aNh());
                }
            return Localization.Translate(Resources.UiText.aNH(), Resources.UiText.aNh());
        }

        /// <summary>
        /// Build 11 frame theo thứ tự DisplayOrder.
        /// </summary>
        public static StatusItem[] BuildStatusItems(BattleReport report)
        {
            var Items = new StatusItem[DisplayOrder.Length];
            // Emit overwrites the slot, so a later call for the same kind replaces an earlier one.
            void Emit(SystemKind kind, ItemState tt, ItemColor mu, string chu, bool nhay = false)
                => Items[Array.IndexOf(DisplayOrder, kind)] = new StatusItem { Hinh = kind, Tt = tt, Muc = mu, Chu = chu, Nhay = nhay };
            void AddFromArray(SystemKind kind, int[] gt, int i, ItemColor mu, string chu)
            {
                // A missing slot array shows the fixed text with KhongCo; a slot still at 3 falls
                // to the last branch and shows tv.
                if (gt == null) { Emit(kind, ItemState.KhongCo, mu, Localization.Translate(Resources.UiText.anM(), Resources.UiText.anm())); return; }
                int v = gt[i];
                if (v == 1) Emit(kind, ItemState.Bat, mu, chu + Localization.Translate(Resources.UiText.BKg(), Resources.UiText.BKH()));
                else if (v == 0) Emit(kind, ItemState.Tat, mu, chu + Localization.Translate(Resources.UiText.BKh(), Resources.UiText.BKI()));
                else Emit(kind, ItemState.KhongCo, mu, Localization.Translate(Resources.UiText.vP(), Resources.UiText.vp()));
            }
            // s3 is shown when a key is absent, tv when a value is present but outside the handled
            // cases.
            string s3 = Localization.Translate(Resources.UiText.aNI(), Resources.UiText.aNi()), tv = Localization.Translate(Resources.UiText.vP(), Resources.UiText.vp());
            // When the level label comes back empty Gy() is used; daX prefixes the s3 text of
            // TaiSinh and Hest.
            string daX = LevelCatalog.GetLevelLabel(TextCatalog.ResolveDeviceType(report.DauXuong, -1)); if (daX.Length == 0) daX = Resources.UiText.Gy();

            // 0 phanh tay
            if (!TryReadInt(report, Resources.UiText.Nc(), out int pt)) Emit(SystemKind.PhanhTay, ItemState.KhongCo, ItemColor.Do, s3);
            else if (pt == 1) Emit(SystemKind.PhanhTay, ItemState.Bat, ItemColor.Do, Localization.Translate(Resources.UiText.aNJ(), Resources.UiText.aNj()));
            else if (pt == 0) Emit(SystemKind.PhanhTay, ItemState.Tat, ItemColor.Do, Localization.Translate(Resources.UiText.aNK(), Resources.UiText.aNk()));
            else if (pt == 2) Emit(SystemKind.PhanhTay, ItemState.Bat, ItemColor.Do, Localization.Translate(Resources.UiText.aNL(), Resources.UiText.aNl()), true);
            else Emit(SystemKind.PhanhTay, ItemState.KhongCo, ItemColor.Do, tv);

            // Computed once and shared by KiemTraMay, DungMay, CanhBao and the BaoVe fallback,
            // which read slots 0 to 3 in that order.
            int[] hq = ExtractQuads(report);
            AddFromArray(SystemKind.KiemTraMay, hq, 0, ItemColor.Vang, Resources.UiText.aNM());
            bool q1079 = false, q1587 = false;
            foreach (var ecu in report.Hop) { if (ecu.Dm1Source >= 0) q1079 = true; if (ecu.Source1587 >= 0) q1587 = true; }
            // When no unit has a Dm1Source reading but some unit has Source1587, this replaces the
            // KiemTraMay item just built; the non-short-circuit & gives the same result as &&
            // here.
            if (!q1079 & q1587) Emit(SystemKind.KiemTraMay, ItemState.KhongCo, ItemColor.Vang, Localization.Translate(Resources.UiText.aNm(), Resources.UiText.aNN()));
            AddFromArray(SystemKind.DungMay, hq, 1, ItemColor.Do, Localization.Translate(Resources.UiText.aNn(), Resources.UiText.aNO()));
            AddFromArray(SystemKind.CanhBao, hq, 2, ItemColor.Vang, Localization.Translate(Resources.UiText.aNo(), Resources.UiText.ahW()));

            // 3 bao ve
            bool coBV = TryReadInt(report, Resources.UiText.TH(), out int bvA), coVV = TryReadInt(report, Resources.UiText.Tg(), out int bvV);
            // Priority: Tg() equal to 1 gives ItemColor.Do, otherwise TH() equal to 1 gives
            // ItemColor.Cam with blinking, otherwise slot 3 of the quads decides.
            if (coVV && bvV == 1) Emit(SystemKind.BaoVe, ItemState.Bat, ItemColor.Do, Localization.Translate(Resources.UiText.aNP(), Resources.UiText.aNp()));
            else if (coBV && bvA == 1) Emit(SystemKind.BaoVe, ItemState.Bat, ItemColor.Cam, Localization.Translate(Resources.UiText.aNQ(), Resources.UiText.aNq()), true);
            else AddFromArray(SystemKind.BaoVe, hq, 3, ItemColor.Cam, Localization.Translate(Resources.UiText.aNR(), Resources.UiText.aNr()));

            // 4 abs
            {
                // With both keys present, Nd() equal to 1 is checked before ND() equal to 1: ND=0
                // with Nd=1 gives ItemColor.Do, while ND=1 with Nd=0 gives ItemColor.Vang. A 0 on
                // either key counts only when neither is 1.
                bool cArd = TryReadInt(report, Resources.UiText.ND(), out int aFr);
                bool cEbs = TryReadInt(report, Resources.UiText.Nd(), out int aFb);
                string lAbs = GetSourceName(report);
                if (!cArd && !cEbs) Emit(SystemKind.Abs, ItemState.KhongCo, ItemColor.Vang, Localization.Translate(Resources.UiText.aNS(), Resources.UiText.aNs()));
                else if (cEbs && aFb == 1) Emit(SystemKind.Abs, ItemState.Bat, ItemColor.Do, lAbs + Localization.Translate(Resources.UiText.aNT(), Resources.UiText.aNt()));   // ebs
                else if (cArd && aFr == 1) Emit(SystemKind.Abs, ItemState.Bat, ItemColor.Vang, lAbs + Localization.Translate(Resources.UiText.aNU(), Resources.UiText.aNu()));   // abs
                else if ((cArd && aFr == 0) || (cEbs && aFb == 0)) Emit(SystemKind.Abs, ItemState.Tat, ItemColor.Vang, lAbs + Localization.Translate(Resources.UiText.aNV(), Resources.UiText.aNv()));
                else Emit(SystemKind.Abs, ItemState.KhongCo, ItemColor.Vang, lAbs + Resources.UiText.nb() + tv);
            }

            // 6/7 tự sinh / hest
            bool ccan = TryReadInt(report, Resources.UiText.sN(), out int canLoi);
            bool cubf = TryReadInt(report, Resources.UiText.sP(), out int ubfLoi);
            bool ccu = TryReadInt(report, Resources.UiText.so(), out int csu);
            // Checked in order: sN() equal to 1, then so() of 1 or 4, then sP() from 1 to 3, then
            // any of the three at 0. An so() of 4 or an sP() of 3 gives ItemColor.Do and blinking;
            // an sP() of 2 gives ItemColor.Cam and text ending in 2.
            if (!ccan && !cubf && !ccu) Emit(SystemKind.TaiSinh, ItemState.KhongCo, ItemColor.Vang, daX + Resources.UiText.aL() + s3);
            else if (ccan && canLoi == 1) Emit(SystemKind.TaiSinh, ItemState.Bat, ItemColor.Diem, Localization.Translate(Resources.UiText.aNW(), Resources.UiText.aNw()));
            else if (ccu && (csu == 1 || csu == 4)) Emit(SystemKind.TaiSinh, ItemState.Bat, csu == 4 ? ItemColor.Do : ItemColor.Cam, Localization.Translate(Resources.UiText.aNX(), Resources.UiText.aNx()) + (csu == 4 ? Localization.Translate(Resources.UiText.aNZ(), Resources.UiText.aNz()) : Localization.Translate(Resources.UiText.aNY(), Resources.UiText.aNy())), csu == 4);
            else if (cubf && ubfLoi >= 1 && ubfLoi <= 3) Emit(SystemKind.TaiSinh, ItemState.Bat, ubfLoi == 3 ? ItemColor.Do : ItemColor.Cam, Localization.Translate(Resources.UiText.anA(), Resources.UiText.ana()) + ubfLoi, ubfLoi == 3);
            else if ((ccan && canLoi == 0) || (cubf && ubfLoi == 0) || (ccu && csu == 0)) Emit(SystemKind.TaiSinh, ItemState.Tat, ItemColor.Vang, Localization.Translate(Resources.UiText.anB(), Resources.UiText.anb()));
            else Emit(SystemKind.TaiSinh, ItemState.KhongCo, ItemColor.Vang, tv);
            // Same pattern with one key: 1 gives ItemColor.Diem, 0 gives Tat, any other value
            // shows tv.
            if (!TryReadInt(report, Resources.UiText.NF(), out int hest)) Emit(SystemKind.Hest, ItemState.KhongCo, ItemColor.Vang, daX + Resources.UiText.aL() + s3);
            else if (hest == 1) Emit(SystemKind.Hest, ItemState.Bat, ItemColor.Diem, Localization.Translate(Resources.UiText.anC(), Resources.UiText.anc()));
            else if (hest == 0) Emit(SystemKind.Hest, ItemState.Tat, ItemColor.Vang, Localization.Translate(Resources.UiText.alx(), Resources.UiText.alY()));
            else Emit(SystemKind.Hest, ItemState.KhongCo, ItemColor.Vang, tv);

            // 8 def
            bool cma = report.Gt.TryGetValue(Resources.UiText.Re(), out double ma);
            // When Re() is present its value is formatted with nP() and uG() appended; tdOp heads
            // the Def text in each branch except a missing Nf() with no Re() reading, which shows
            // s3.
            string tdOp = cma ? ma.ToString(Resources.UiText.nP()) + Resources.UiText.uG() : Resources.UiText.Empty2();
            // Nf() of 4 gives ItemColor.Do with extra text and blinking, 1 gives ItemColor.Cam
            // with tdOp alone, and any value other than 0, 1 or 4 shows the anF() text.
            if (!TryReadInt(report, Resources.UiText.Nf(), out int assLoi)) Emit(SystemKind.Def, ItemState.KhongCo, ItemColor.Vang, cma ? tdOp + Localization.Translate(Resources.UiText.anD(), Resources.UiText.@and()) : s3);
            else if (assLoi == 1 || assLoi == 4) Emit(SystemKind.Def, ItemState.Bat, assLoi == 4 ? ItemColor.Do : ItemColor.Cam, tdOp + (assLoi == 4 ? Localization.Translate(Resources.UiText.anE(), Resources.UiText.ane()) : Resources.UiText.Empty2()), assLoi == 4);
            else if (assLoi == 0) Emit(SystemKind.Def, ItemState.Tat, ItemColor.Vang, tdOp);
            else Emit(SystemKind.Def, ItemState.KhongCo, ItemColor.Vang, (tdOp.Length > 0 ? tdOp + Resources.UiText.nb() : Resources.UiText.Empty2()) + Localization.Translate(Resources.UiText.anF(), Resources.UiText.anf()));

            // 9 giảm hiệu suất
            int first = 0, ucFirst = 0;
            // Only faults that are not SID-based are scanned; first keeps the first SPN that
            // IsSpecialFault accepts and ucFirst the first that IsDerateSpn accepts. 0 marks none
            // found, so an SPN of 0 is never kept.
            foreach (var fault in report.DsLoi) if (!fault.IsSidBased) { if (first == 0 && DiagnosticsRecorder.IsSpecialFault(fault.SuspectParameterNumber, fault.FailureModeIdentifier)) first = fault.SuspectParameterNumber; if (ucFirst == 0 && DiagnosticsRecorder.IsDerateSpn(fault.SuspectParameterNumber)) ucFirst = fault.SuspectParameterNumber; }
            // sP() is read again here, the same key as ubfLoi; sj() is a separate key.
            bool cubf2 = TryReadInt(report, Resources.UiText.sP(), out int ubfd), ccucfg = TryReadInt(report, Resources.UiText.sj(), out int csucfg);
            // Priority from here: a special fault, sj() from 3 to 5 (5 blinks) and sP() of 3
            // (blinks), all ItemColor.Cam; then sj() of 1 or 2 and a derate SPN in ItemColor.Vang;
            // then Tat when HasMonitorValues holds, else KhongCo. Example: sj()=4 with sP()=3
            // shows the sj() text ending in 4, without blinking.
            if (first > 0) Emit(SystemKind.Derate, ItemState.Bat, ItemColor.Cam, Localization.Translate(Resources.UiText.anG(), Resources.UiText.ang()) + first);
            else if (ccucfg && csucfg >= 3 && csucfg <= 5) Emit(SystemKind.Derate, ItemState.Bat, ItemColor.Cam, Localization.Translate(Resources.UiText.anH(), Resources.UiText.anh()) + csucfg, csucfg == 5);
            else if (cubf2 && ubfd == 3) Emit(SystemKind.Derate, ItemState.Bat, ItemColor.Cam, Localization.Translate(Resources.UiText.anI(), Resources.UiText.ani()), true);
            else if (ccucfg && (csucfg == 1 || csucfg == 2)) Emit(SystemKind.Derate, ItemState.Bat, ItemColor.Vang, Localization.Translate(Resources.UiText.anJ(), Resources.UiText.anj()) + csucfg);
            else if (ucFirst > 0) Emit(SystemKind.Derate, ItemState.Bat, ItemColor.Vang, Localization.Translate(Resources.UiText.anK(), Resources.UiText.ank()) + ucFirst);
            else if (HasMonitorValues(report)) Emit(SystemKind.Derate, ItemState.Tat, ItemColor.Vang, Localization.Translate(Resources.UiText.anL(), Resources.UiText.anl()));
            else Emit(SystemKind.Derate, ItemState.KhongCo, ItemColor.Vang, Localization.Translate(Resources.UiText.anM(), Resources.UiText.anm()));

            // 10 khí nén trước sau
            bool cSau = report.Gt.TryGetValue(Resources.UiText.qw(), out double sau), cTruoc = report.Gt.TryGetValue(Resources.UiText.qX(), out double truoc);
            // Both pressures are converted to the QQ() unit and formatted with nP(); a missing
            // side shows aI() in its place.
            string sSau = (cSau ? UnitConverter.ConvertUnit(sau, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI()) + Resources.UiText.nb()
                + (cTruoc ? UnitConverter.ConvertUnit(truoc, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI()) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.QQ());
            // The 413.7 limit is compared with the raw Gt values before conversion; either side
            // below it turns the tile on, and the suffix text follows UnitConverter.IsMetric.
            if (!cSau && !cTruoc) Emit(SystemKind.KhiNen, ItemState.KhongCo, ItemColor.Do, s3);
            else if ((cSau && sau < 413.7) || (cTruoc && truoc < 413.7)) Emit(SystemKind.KhiNen, ItemState.Bat, ItemColor.Do, sSau + Resources.UiText.nb() + Localization.Translate(Resources.UiText.anN(), Resources.UiText.ann()) + (UnitConverter.IsMetric ? Resources.UiText.ano() : Resources.UiText.anO()));
            else Emit(SystemKind.KhiNen, ItemState.Tat, ItemColor.Do, sSau);
            // All eleven kinds have been emitted by this point, so no entry in Items is null.
            return Items;
        }

        // chân cụ thể đã biết -> lý do chân
        private static readonly string[][] LY_DO_CHAN = new[] {
            new[] { Resources.UiText.Te(), Resources.UiText.anu(), Resources.UiText.anV() }, new[] { Resources.UiText.TE(), Resources.UiText.anv(), Resources.UiText.anW() }, new[] { Resources.UiText.Tb(), Resources.UiText.anw(), Resources.UiText.anX() },
            new[] { Resources.UiText.TB(), Resources.UiText.anx(), Resources.UiText.anY() }, new[] { Resources.UiText.TC(), Resources.UiText.any(), Resources.UiText.anZ() }, new[] { Resources.UiText.Td(), Resources.UiText.anz(), Resources.UiText.aOA() },
            new[] { Resources.UiText.TD(), Resources.UiText.aOa(), Resources.UiText.aOB() }, new[] { Resources.UiText.Tc(), Resources.UiText.aOb(), Resources.UiText.aOC() }, new[] { Resources.UiText.sx(), Resources.UiText.aOc(), Resources.UiText.aOD() },
            new[] { Resources.UiText.sY(), Resources.UiText.aOd(), Resources.UiText.aOE() }, new[] { Resources.UiText.sy(), Resources.UiText.aOe(), Resources.UiText.aOF() }, new[] { Resources.UiText.sZ(), Resources.UiText.TO(), Resources.UiText.TO() },
            new[] { Resources.UiText.sz(), Resources.UiText.aOf(), Resources.UiText.aOG() }, new[] { Resources.UiText.TA(), Resources.UiText.aOg(), Resources.UiText.aOH() }, new[] { Resources.UiText.Ta(), Resources.UiText.aOh(), Resources.UiText.aOI() },
        };

        /// <summary>
        /// Returns null when sN(), sP() and sw() are all missing, even if sV() is present, and also
        /// when no branch matches.
        /// </summary>
        public static string BuildTimeSummary(BattleReport report)
        {
            int c0, c1, c2, c3;
            bool has0 = TryReadInt(report, Resources.UiText.sN(), out c0), has1 = TryReadInt(report, Resources.UiText.sP(), out c1), has2 = TryReadInt(report, Resources.UiText.sw(), out c2), has3 = TryReadInt(report, Resources.UiText.sV(), out c3);
            if (!has0 && !has1 && !has2) return null;
            string nhan; double tg;
            // Priority: sN() of 1, then sw() of 1, then sP() from 1 to 3 with its number appended,
            // then sV() of 1, then a 0 on sN() or sP().
            if (has0 && c0 == 1) nhan = Localization.Translate(Resources.UiText.anP(), Resources.UiText.aHj());
            else if (has2 && c2 == 1)
            {
                nhan = Localization.Translate(Resources.UiText.anp(), Resources.UiText.anQ());
                // LY_DO_CHAN rows hold a key and two texts; the scan stops at the first key equal
                // to 1, taking column 2 when Localization.Bilingual is set and column 1 otherwise,
                // and with no match the text stays as it is.
                foreach (string[] ck in LY_DO_CHAN)
                    if (TryReadInt(report, ck[0], out int v) && v == 1) { nhan += Resources.UiText.nb() + (Localization.Bilingual ? ck[2] : ck[1]); break; }
            }
            else if (has1 && c1 >= 1 && c1 <= 3) nhan = Localization.Translate(Resources.UiText.anq(), Resources.UiText.anR()) + c1;
            else if (has3 && c3 == 1) nhan = Localization.Translate(Resources.UiText.anr(), Resources.UiText.anS());
            else if ((has0 && c0 == 0) || (has1 && c1 == 0)) nhan = Localization.Translate(Resources.UiText.anB(), Resources.UiText.anb());
            else return null;
            // Only values above 0 and below 4e9 are appended: 3600 or more is divided by 3600 with
            // anU(), less by 60 with ant(); 5400 gives 1.5 with anU() and 90 gives 1.5 with ant().
            if (report.Gt.TryGetValue(Resources.UiText.Rz(), out tg) && tg > 0 && tg < 4e9) nhan += Localization.Translate(Resources.UiText.ans(), Resources.UiText.anT()) + (tg >= 3600 ? (tg / 3600.0).ToString(Resources.UiText.nP()) + Resources.UiText.anU() : (tg / 60.0).ToString(Resources.UiText.nP()) + Resources.UiText.ant());
            return nhan;
        }
    }
}
