/*
 * Translates parameter keys, parameter-group membership, bit-field values and physical values with
 * units into display text, in either of two languages. The language is picked on every call from
 * Localization.Bilingual, and each table keeps both languages, so switching language needs no
 * rebuild. String tables (BANG, NHOM, NGHIA) are turned lazily into dictionaries (_b, _nhom, _bit)
 * on the first call that needs them and are then reused. Localize looks in LicenseReport first and
 * falls back to BANG. BitMeaning and BitLabel use field definitions found through FindBit.
 * FormatValue turns a raw value and unit into a formatted number and a display unit using
 * UnitConverter.
 */
using System;
using FlashTool;
using Resources;

namespace App.Session
{
    /// <summary>
    /// Dich nhom thong so, nghia tung bit va gia tri vat li (kem don vi).
    /// </summary>
    internal static class Localizer
    {
        /// <summary>
        /// Rows of text split on '|': part 0 is the key and parts 1 and 2 are the two language
        /// texts. Localize reads only rows with at least three parts.
        /// </summary>
        private static readonly string[] BANG = {
            UiText.aRZ(), UiText.aRz(), UiText.arA(), UiText.ara(), UiText.arB(), UiText.arb(), UiText.arC(), UiText.arc(), UiText.arD(), UiText.ard(),
            UiText.arE(), UiText.are(), UiText.arF(), UiText.arf(), UiText.arG(), UiText.arg(), UiText.arH(), UiText.arh(), UiText.arI(), UiText.ari(),
            UiText.arJ(), UiText.arj(), UiText.arK(), UiText.ark(), UiText.arL(), UiText.arl(), UiText.arM(), UiText.arm(), UiText.arN(), UiText.arn(),
            UiText.arO(), UiText.aro(), UiText.arP(), UiText.arp(), UiText.arQ(), UiText.arq(), UiText.arR(), UiText.arr(), UiText.arS(), UiText.ars(),
            UiText.arT(), UiText.art(), UiText.arU(), UiText.aru(), UiText.arV(), UiText.arv(), UiText.arW(), UiText.arw(), UiText.arX(), UiText.arx(),
            UiText.arY(), UiText.ary(), UiText.arZ(), UiText.arz(), UiText.aSA(), UiText.aSa(), UiText.aSB(), UiText.aSb(), UiText.aSC(), UiText.aSc(),
            UiText.aSD(), UiText.aSd(), UiText.aSE(), UiText.aSe(), UiText.aSF(), UiText.aSf(), UiText.aSG(), UiText.aSg(), UiText.aSH(), UiText.aSh(),
            UiText.aSI(), UiText.aSi(), UiText.aSJ(), UiText.aSj(), UiText.aSK(), UiText.aSk(), UiText.aSL(), UiText.aSl(), UiText.aSM(), UiText.aSm(),
            UiText.aSN(), UiText.aSn(), UiText.aSO(), UiText.aSo(), UiText.aSP(), UiText.aSp(), UiText.aSQ(), UiText.aSq(), UiText.aSR(), UiText.aSr(),
            UiText.aSS(), UiText.aSs(), UiText.aST(), UiText.aSt(), UiText.aSU(), UiText.aSu(), UiText.aSV(), UiText.aLE(), UiText.aSv(), UiText.aSW(),
            UiText.aSw(), UiText.aSX(), UiText.aLa(), UiText.aSx(), UiText.aSY(), UiText.aSy(), UiText.aSZ(), UiText.aSz(), UiText.asA(), UiText.asa(),
            UiText.asB(), UiText.asb(), UiText.asC(), UiText.asc(), UiText.asD(), UiText.asd(), UiText.asE(), UiText.ase(), UiText.asF(), UiText.asf(),
            UiText.asG(), UiText.asg(), UiText.asH(), UiText.ash(), UiText.asI(), UiText.asi(), UiText.asJ(), UiText.asj(), UiText.asK(), UiText.ask(),
            UiText.asL(), UiText.asl(), UiText.asM(), UiText.asm(), UiText.asN(), UiText.asn(), UiText.asO(), UiText.aso(), UiText.asP(), UiText.asp(),
            UiText.asQ(), UiText.asq(), UiText.asR(), UiText.asr(), UiText.asS(), UiText.ass(), UiText.asT(), UiText.ast(), UiText.asU(), UiText.asu(),
            UiText.asV(), UiText.asv(), UiText.asW(), UiText.asw(), UiText.asX(), UiText.asx(), UiText.asY(), UiText.asy(), UiText.asZ(), UiText.asz(),
            UiText.aTA(), UiText.aTa(), UiText.aTB(), UiText.aTb(), UiText.aTC(), UiText.aTc(), UiText.aTD(), UiText.aTd(), UiText.aTE(), UiText.aTe(),
            UiText.aTF(), UiText.aTf(), UiText.aTG(), UiText.aTg(), UiText.aTH(), UiText.aTh(), UiText.aTI(), UiText.aTi(), UiText.aTJ(), UiText.aTj(),
            UiText.aTK(),
        };

        /// <summary>
        /// Public set of keys built from UiText values. Because it is a HashSet, values that repeat
        /// are stored once, so its Count can be lower than the number of entries listed.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> CHUA_DOI_CHIEU = new System.Collections.Generic.HashSet<string> {
            UiText.rK(), UiText.rL(), UiText.rM(), UiText.rN(), UiText.rn(), UiText.rO(), UiText.ro(), UiText.rP(), UiText.qY(), UiText.qy(),
            UiText.qZ(), UiText.qz(), UiText.Rl(), UiText.Rn(), UiText.RN(), UiText.Th(), UiText.TI(), UiText.Ti(), UiText.TJ(), UiText.Tj(),
            UiText.TK(), UiText.Tk(), UiText.TL(), UiText.Tl(), UiText.Qz(), UiText.qA(), UiText.qa(), UiText.qr(), UiText.qS(), UiText.qs(),
            UiText.sV(), UiText.sx(), UiText.sY(), UiText.sy(), UiText.sZ(), UiText.sz(), UiText.TA(), UiText.Ta(), UiText.TB(), UiText.Tb(),
            UiText.TC(), UiText.Tc(), UiText.TD(), UiText.Td(), UiText.TE(), UiText.TF(), UiText.qH(), UiText.qh(), UiText.sj(), UiText.sr(),
            UiText.TM(), UiText.Tt(), UiText.tC(), UiText.QJ(), UiText.Qk(), UiText.QL(), UiText.QO(), UiText.qf(), UiText.tj(), UiText.Qo(),
            UiText.QP(), UiText.Qq(), UiText.Qw(), UiText.re(), UiText.SB(), UiText.SC(), UiText.qJ(), UiText.qI(), UiText.qi(), UiText.qM(),
            UiText.Sd(), UiText.qm(), UiText.qN(), UiText.SE(), UiText.Se(), UiText.qk(), UiText.qK(), UiText.RY(), UiText.RX(), UiText.SF(),
            UiText.Sf(), UiText.SH(), UiText.SG(), UiText.rt(), UiText.rU(), UiText.ru(), UiText.Rg(), UiText.Rf(), UiText.rB(), UiText.rb(),
            UiText.tM(), UiText.rw(), UiText.rY(), UiText.ry(), UiText.rx(), UiText.rX(), UiText.rW(), UiText.tm(), UiText.tN(), UiText.qW(),
            UiText.tc(), UiText.SI(), UiText.rZ(), UiText.SA(), UiText.Ra(), UiText.qV(), UiText.tL(), UiText.sC(), UiText.sc(), UiText.rq(),
            UiText.rT(),
        };

        /// <summary>Chi so nhom cuoi (nhom cuoi = khac).</summary>
        public static int NhomKhac => NHOM.Length - 1;

        /// <summary>Ten nhom theo index (0..NhomKhac): Tieng Viet hoac Tieng Anh.</summary>
        public static string GroupName(int index) { string[] names = NHOM[Math.Max(0, Math.Min(NHOM.Length - 1, index))][0].Split('|'); return Localization.Bilingual ? names[1] : names[0]; }

        /// <summary>
        /// Lazy map from key to { group index, position in NHOM row }. It stays null until the
        /// first FindGroup call, then is built once and never rebuilt.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, int[]> _nhom;

        // (index nhom, vi tri trong nhom), khong tim thay: (NhomKhac, 10000)
        public static int FindGroup(string key, out int position)
        {
            // Element 0 of each NHOM row is the group name, so keys start at j = 1. ContainsKey
            // keeps the first hit, so a key listed in two groups maps to the earlier group. For
            // example, a key at NHOM[3][5] maps to { 3, 5 }.
            if (_nhom == null) { var map = new System.Collections.Generic.Dictionary<string, int[]>(); for (int i = 0; i < NHOM.Length; i++) { for (int j = 1; j < NHOM[i].Length; j++) { if (!map.ContainsKey(NHOM[i][j])) map[NHOM[i][j]] = new[] { i, j }; } } _nhom = map; }
            // The null check comes first because Dictionary.TryGetValue throws on a null key. A
            // null key therefore falls through to the not-found result.
            int[] found; if (key != null && _nhom.TryGetValue(key, out found)) { position = found[1]; return found[0]; }
            // Unknown keys go to the last group, whose row holds only its name. Their position of
            // 10000 is larger than any index the listed rows reach.
            position = 10000; return NhomKhac;
        }
        /// <summary>
        /// Overload for callers that need only the group index; the position is discarded.
        /// </summary>
        public static int FindGroup(string key) { int position; return FindGroup(key, out position); }

        /// <summary>
        /// Lazy map from BANG key to its two language texts, built on the first Localize call.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string[]> _b;

        /// <summary>
        /// Resolves a key to display text in the current language. It tries LicenseReport labels
        /// first, then BANG, then returns the key unchanged.
        /// </summary>
        public static string Localize(string key)
        {
            // LicenseReport entries take priority: when FindLabels gives a non-null array, BANG is
            // not consulted for that key.
            string[] labels = LicenseReport.FindLabels(key);
            // Index 1 is used when Localization.Bilingual is set, otherwise index 0, the same rule
            // used for BANG, NHOM and NGHIA.
            if (labels != null) return Localization.Bilingual ? labels[1] : labels[0];
            // Rows with fewer than three parts are skipped, and parts beyond the third are
            // ignored. The indexer assignment means a later row with the same key overwrites an
            // earlier one, which is the opposite of FindGroup and FindBit, where the first wins.
            if (_b == null) { var map = new System.Collections.Generic.Dictionary<string, string[]>(); foreach (var row in BANG) { var parts = row.Split('|'); if (parts.Length >= 3) map[parts[0]] = new[] { parts[1], parts[2] }; } _b = map; }
            // When nothing matches, the key itself is returned, so an unlisted key still shows as
            // its raw text.
            string[] text; return _b.TryGetValue(key, out text) ? (Localization.Bilingual ? text[1] : text[0]) : key;
        }

        /// <summary>
        /// Lazy map from bit-field name to its definition, merged across every table in
        /// ParameterTables.Bit.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, ParameterTables.BitField> _bit;

        /// <summary>
        /// Fields are merged from all tables, and the first field seen with a given name wins.
        /// Later tables cannot replace it. An unknown name returns null, which BitMeaning and
        /// BitLabel both accept as input.
        /// </summary>
        public static ParameterTables.BitField FindBit(string name) { if (_bit == null) { var map = new System.Collections.Generic.Dictionary<string, ParameterTables.BitField>(); foreach (var table in ParameterTables.Bit.Values) { foreach (var field in table) { if (!map.ContainsKey(field.Name)) map[field.Name] = field; } } _bit = map; } ParameterTables.BitField found; return _bit.TryGetValue(name, out found) ? found : null; }

        // Nghia cua gia tri bit, dich theo ngon ngu neu co trong bang
        public static string BitMeaning(ParameterTables.BitField field, int value) { string meaning = field != null && field.Nghia != null && value >= 0 && value < field.Nghia.Length ? field.Nghia[value] : value.ToString(); string[] text; return NGHIA.TryGetValue(meaning, out text) ? (Localization.Bilingual ? text[1] : text[0]) : meaning; }

        /// <summary>
        /// Reduces a bit-field value to one of a few category labels (aRw, aRW, SJ, Si, Bk or
        /// Empty2) by testing its meaning text against fixed groups. The checks run in order, and
        /// the first match decides.
        /// </summary>
        public static string BitLabel(ParameterTables.BitField field, int value)
        {
            // With no field definition there is no meaning to classify, so the result is Empty2.
            if (field == null) return UiText.Empty2();
            // A meaning exists only when the field has a Nghia array and the value indexes inside
            // it. Negative or too-large values give null.
            string meaning = field.Nghia != null && value >= 0 && value < field.Nghia.Length ? field.Nghia[value] : null;
            // With no meaning, the all-ones value of the field's width gets aRw and any other
            // value gets aRW. For SoBit = 3, (1 << 3) - 1 = 7, so 7 gives aRw and 5 gives aRW.
            if (meaning == null) return value == (1 << field.SoBit) - 1 ? UiText.aRw() : UiText.aRW();
            // For the field named sT, the all-ones value gives aRw even when Nghia holds a meaning
            // for it. This check comes before the meaning tests below, so it overrides them.
            if (field.Name == UiText.sT() && value == (1 << field.SoBit) - 1) return UiText.aRw();
            // Meaning Sj is classed with the all-ones case, as aRw.
            if (meaning == UiText.Sj()) return UiText.aRw();
            // Nine meaning texts collapse into the single label SJ.
            if (meaning == UiText.SJ() || meaning == UiText.sg() || meaning == UiText.sv() || meaning == UiText.aRX() || meaning == UiText.sX()
                || meaning == UiText.sS() || meaning == UiText.sn() || meaning == UiText.sI() || meaning == UiText.ss()) return UiText.SJ();
            // Meaning Si is its own category and is returned as is.
            if (meaning == UiText.Si()) return UiText.Si();
            // Eight meaning texts, Bk among them, collapse into the label Bk.
            if (meaning == UiText.ta() || meaning == UiText.Bk() || meaning == UiText.tl() || meaning == UiText.sl() || meaning == UiText.sK()
                || meaning == UiText.sk() || meaning == UiText.sL() || meaning == UiText.sM()) return UiText.Bk();
            // Any meaning not in the groups above falls back to aRW, the same label as a
            // non-all-ones value with no meaning.
            return UiText.aRW();
        }

        /// <summary>
        /// Produces formatted number text and a display unit label from a raw value and its unit.
        /// Some units return early without conversion; the rest go through UnitConverter and a
        /// unit-based format string.
        /// </summary>
        public static void FormatValue(string name, double value, string unit, out string text, out string label)
        {
            // A null unit is treated as Empty2, so the comparisons below never see null.
            label = unit != null ? unit : UiText.Empty2();
            // Unit RC is renamed to Wj before any other check, so the later branches see Wj.
            if (label == UiText.RC()) label = UiText.Wj();
            // Units Rm and RO are cleared to Empty2, so no unit text is shown for them.
            if (label == UiText.Rm() || label == UiText.RO()) label = UiText.Empty2();
            // Unit rk bypasses unit conversion. The value is formatted with HO and labelled aRx.
            if (label == UiText.rk()) { text = value.ToString(UiText.HO(), System.Globalization.CultureInfo.InvariantCulture); label = UiText.aRx(); return; }
            // Unit rm also bypasses conversion. The value is formatted with xK and labelled aRY.
            if (label == UiText.rm()) { text = value.ToString(UiText.xK(), System.Globalization.CultureInfo.InvariantCulture); label = UiText.aRY(); return; }
            // This tests the original unit, not label, because label was already cleared to Empty2
            // for RO. The value is formatted with aRy, and label stays Empty2.
            if (unit == UiText.RO()) { text = value.ToString(UiText.aRy(), System.Globalization.CultureInfo.InvariantCulture); return; }
            // From here on the value is converted according to the current unit label. The format
            // choice below still tests the unconverted label.
            double converted = UnitConverter.ConvertUnit(value, label);
            // The label shown to the user is the normalized form from UnitConverter, not the raw
            // unit.
            string nhan = UnitConverter.NormalizeUnit(label);
            // The normalized label Qg is replaced by translated text from Localization.Translate
            // with two fixed strings.
            if (nhan == UiText.Qg()) nhan = Localization.Translate(UiText.vu(), UiText.vV());
            string dinh;
            // The format string is chosen from the raw label, before normalization. "L", "h", "s",
            // qR and aIj use HG. "V", qc and qb use HO. qE and QQ use HO when IsMetric is set and
            // nP otherwise. ql uses the reverse. Every other unit uses nP.
            if (label == "L" || label == "h" || label == "s" || label == UiText.qR() || label == UiText.aIj())
                dinh = UiText.HG();
            else if (label == "V" || label == UiText.qc() || label == UiText.qb())
                dinh = UiText.HO();
            else if (label == UiText.qE() || label == UiText.QQ())
                dinh = UnitConverter.IsMetric ? UiText.HO() : UiText.nP();
            else if (label == UiText.ql())
                dinh = UnitConverter.IsMetric ? UiText.nP() : UiText.HO();
            else
                dinh = UiText.nP();
            // The invariant culture keeps '.' as the decimal separator whatever the machine's
            // locale is.
            text = converted.ToString(dinh, System.Globalization.CultureInfo.InvariantCulture);
            // The caller receives the normalized label, so the number text and its unit come from
            // the same conversion.
            label = nhan;
        }

        // Moi nhom: phan tu dau la ten "Vi|En", tiep theo la cac khoa thuoc nhom
        private static readonly string[][] NHOM = {
            new[]{UiText.aTk(), UiText.Ni(), UiText.Qi(), UiText.QG(), UiText.QH(), UiText.QK(), UiText.NA(), UiText.QI(), UiText.qD(), UiText.tn(), UiText.RB(), UiText.Rb(), UiText.Rc(), UiText.Qh(), UiText.Qj(), UiText.Qk(), UiText.TM(), UiText.Tt(), UiText.QJ(), UiText.tB(), UiText.tC(), UiText.rQ(), UiText.rq(), UiText.rs()},
            new[]{UiText.aTL(), UiText.NH(), UiText.TH(), UiText.Tg(), UiText.TG(), UiText.Tf(), UiText.Ng(), UiText.Nh(), UiText.rd()},
            new[]{UiText.aTl(), UiText.QZ(), UiText.QY(), UiText.qa(), UiText.Qz(), UiText.qA(), UiText.Sb()},
            new[]{UiText.aTM(), UiText.QM(), UiText.Qs(), UiText.QT(), UiText.Qn(), UiText.Qr(), UiText.QR(), UiText.QS(), UiText.Qu(), UiText.Qx(), UiText.QU(), UiText.QX(), UiText.QN(), UiText.Qp(), UiText.qL(), UiText.qU(), UiText.qu(), UiText.Ri(), UiText.qv(), UiText.SD(), UiText.qM(), UiText.Sd(), UiText.qm(), UiText.qN(), UiText.SB(), UiText.re(), UiText.Qq(), UiText.Qw(), UiText.Qo(), UiText.QP(), UiText.qW(), UiText.tc(), UiText.SI()},
            new[]{UiText.aTm(), UiText.rc(), UiText.rD(), UiText.qh(), UiText.qH(), UiText.qg(), UiText.qF(), UiText.qG(), UiText.RI(), UiText.QV(), UiText.Qv(), UiText.rG(), UiText.QW(), UiText.SC(), UiText.Sc(), UiText.qJ(), UiText.qI(), UiText.qi(), UiText.Sh(), UiText.qf(), UiText.QO(), UiText.tj(), UiText.QL()},
            new[]{UiText.aTN(), UiText.Ry(), UiText.RZ(), UiText.qj(), UiText.sP(), UiText.sN(), UiText.sr(), UiText.sV(), UiText.TF(), UiText.Rz(), UiText.RV(), UiText.RW(), UiText.Rw(), UiText.Rv(), UiText.Rx(), UiText.Qt(), UiText.RH(), UiText.Rh(), UiText.RD(), UiText.RE(), UiText.Re(), UiText.RF(), UiText.ra(), UiText.sj(), UiText.sT(), UiText.so(), UiText.NF(), UiText.Nf(), UiText.SE(), UiText.Se(), UiText.qk(), UiText.qK(), UiText.RY(), UiText.RX(), UiText.SF(), UiText.Sf(), UiText.SH(), UiText.SG(), UiText.rt(), UiText.rU(), UiText.ru(), UiText.rV(), UiText.tM(), UiText.Rg(), UiText.Rf(), UiText.rB(), UiText.rb(), UiText.rw(), UiText.rY(), UiText.ry(), UiText.rx(), UiText.rX(), UiText.rW(), UiText.rv(), UiText.tm(), UiText.tN()},
            new[]{UiText.aTn(), UiText.sw(), UiText.sx(), UiText.sY(), UiText.sy(), UiText.sZ(), UiText.sz(), UiText.TA(), UiText.Ta(), UiText.TB(), UiText.Tb(), UiText.TC(), UiText.Tc(), UiText.TD(), UiText.Td(), UiText.TE(), UiText.Te()},
            new[]{UiText.aTO(), UiText.qt(), UiText.qB(), UiText.qC(), UiText.NC(), UiText.qO(), UiText.rf(), UiText.rF(), UiText.qp(), UiText.Na(), UiText.qQ(), UiText.aTo(), UiText.NB(), UiText.qT(), UiText.qq(), UiText.RA(), UiText.qP(), UiText.rZ(), UiText.rz(), UiText.SA(), UiText.Sa(), UiText.Ra(), UiText.qV(), UiText.tL()},
            new[]{UiText.aTP(), UiText.qd(), UiText.qr(), UiText.qS(), UiText.qs(), UiText.SZ(), UiText.sD(), UiText.qe(), UiText.Sz(), UiText.sB(), UiText.sb(), UiText.sC(), UiText.sc(), UiText.sF(), UiText.sA(), UiText.sa(), UiText.Nc()},
            new[]{UiText.aTp(), UiText.rR(), UiText.rr(), UiText.rS(), UiText.rT()},
            new[]{UiText.aTQ(), UiText.RP(), UiText.RJ(), UiText.Rj(), UiText.RK(), UiText.RT(), UiText.RU(), UiText.Rt(), UiText.Ru()},
            new[]{UiText.aTq(), UiText.UR(), UiText.RM(), UiText.RN(), UiText.Ur(), UiText.Rn(), UiText.Rk(), UiText.RL(), UiText.Ro(), UiText.Rl(), UiText.Th(), UiText.TI(), UiText.Ti(), UiText.qx(), UiText.qz(), UiText.qy(), UiText.qY(), UiText.qZ()},
            new[]{UiText.aTR(), UiText.ND(), UiText.Nd(), UiText.NE(), UiText.Ne(), UiText.Rp(), UiText.rg(), UiText.rH(), UiText.rh(), UiText.rI(), UiText.RQ(), UiText.Rq(), UiText.RR(), UiText.Rr(), UiText.RS(), UiText.Rs(), UiText.ri(), UiText.rJ(), UiText.rj(), UiText.qw(), UiText.qX()},
            new[]{UiText.aTr(), UiText.TL(), UiText.TJ(), UiText.Tj(), UiText.TK(), UiText.Tk(), UiText.Tl(), UiText.rK(), UiText.rL(), UiText.rM(), UiText.rN()},
            new[]{UiText.aTS(), UiText.rn(), UiText.rO(), UiText.ro(), UiText.rP()},
            new[]{UiText.aTs()},
        };

        // Bang dich nghia bit: khoa -> { Tieng Viet, Tieng Anh }
        private static readonly System.Collections.Generic.Dictionary<string, string[]> NGHIA = new System.Collections.Generic.Dictionary<string, string[]> {
            {UiText.Si(), new[]{UiText.alx(), UiText.alY()}}, {UiText.SJ(), new[]{UiText.aTT(), UiText.aNy()}}, {UiText.Bk(), new[]{UiText.aTt(), UiText.aTU()}},
            {UiText.Sj(), new[]{UiText.wv(), UiText.aTu()}}, {UiText.sf(), new[]{UiText.alX(), UiText.aIw()}}, {UiText.sG(), new[]{UiText.aTV(), UiText.aTv()}},
            {UiText.sn(), new[]{UiText.aTW(), UiText.aTw()}}, {UiText.sO(), new[]{UiText.aTX(), UiText.aTx()}}, {UiText.sg(), new[]{UiText.aNY(), UiText.aNy()}},
            {UiText.sI(), new[]{UiText.aTY(), UiText.aTy()}}, {UiText.sp(), new[]{UiText.anB(), UiText.anb()}}, {UiText.sQ(), new[]{UiText.aTZ(), UiText.aTz()}},
            {UiText.sq(), new[]{UiText.atA(), UiText.ata()}}, {UiText.sR(), new[]{UiText.atB(), UiText.atb()}}, {UiText.aRX(), new[]{UiText.atC(), UiText.atc()}},
            {UiText.st(), new[]{UiText.atD(), UiText.atd()}}, {UiText.sU(), new[]{UiText.atE(), UiText.ate()}}, {UiText.su(), new[]{UiText.atF(), UiText.atf()}},
            {UiText.SK(), new[]{UiText.atG(), UiText.atg()}}, {UiText.Sk(), new[]{UiText.atH(), UiText.ath()}}, {UiText.SL(), new[]{UiText.atI(), UiText.ati()}},
            {UiText.Sl(), new[]{UiText.atJ(), UiText.atj()}}, {UiText.Sm(), new[]{UiText.atK(), UiText.atk()}}, {UiText.Sn(), new[]{UiText.atL(), UiText.atl()}},
            {UiText.SO(), new[]{UiText.atM(), UiText.atm()}}, {UiText.So(), new[]{UiText.atN(), UiText.atn()}}, {UiText.SP(), new[]{UiText.atO(), UiText.ato()}},
            {UiText.sd(), new[]{UiText.atP(), UiText.atp()}}, {UiText.sE(), new[]{UiText.atQ(), UiText.atq()}}, {UiText.se(), new[]{UiText.atR(), UiText.atr()}},
            {UiText.sX(), new[]{UiText.atS(), UiText.ats()}}, {UiText.sv(), new[]{UiText.atT(), UiText.att()}}, {UiText.sW(), new[]{UiText.atU(), UiText.atu()}},
            {UiText.sS(), new[]{UiText.atV(), UiText.atv()}}, {UiText.ss(), new[]{UiText.atW(), UiText.atw()}}, {UiText.sK(), new[]{UiText.atX(), UiText.atx()}},
            {UiText.sk(), new[]{UiText.atY(), UiText.aty()}}, {UiText.sL(), new[]{UiText.atZ(), UiText.atz()}}, {UiText.sl(), new[]{UiText.aUA(), UiText.aUa()}},
            {UiText.sM(), new[]{UiText.aUB(), UiText.aUb()}}, {UiText.sm(), new[]{UiText.aUC(), UiText.aUc()}}, {UiText.tO(), new[]{UiText.aUD(), UiText.aUd()}},
            {UiText.to(), new[]{UiText.aUE(), UiText.aUe()}}, {UiText.tP(), new[]{UiText.aUF(), UiText.aUf()}}, {UiText.tp(), new[]{UiText.aUG(), UiText.aUg()}},
            {UiText.tQ(), new[]{UiText.aUH(), UiText.aUh()}}, {UiText.tq(), new[]{UiText.aUI(), UiText.aUi()}}, {UiText.tR(), new[]{UiText.aUJ(), UiText.aUj()}},
            {UiText.Tm(), new[]{UiText.aUK(), UiText.aUk()}}, {UiText.TN(), new[]{UiText.aOf(), UiText.aUL()}}, {UiText.Tn(), new[]{UiText.Tn(), UiText.aUl()}},
            {UiText.TO(), new[]{UiText.TO(), UiText.aUM()}}, {UiText.To(), new[]{UiText.aUm(), UiText.aUN()}}, {UiText.TP(), new[]{UiText.TP(), UiText.aUn()}},
            {UiText.Tp(), new[]{UiText.apr(), UiText.aUO()}}, {UiText.TQ(), new[]{UiText.TQ(), UiText.aUo()}}, {UiText.Tq(), new[]{UiText.aUP(), UiText.aUp()}},
            {UiText.TR(), new[]{UiText.aUQ(), UiText.aUq()}}, {UiText.Tr(), new[]{UiText.aUR(), UiText.aUr()}}, {UiText.TS(), new[]{UiText.aUS(), UiText.aUs()}},
            {UiText.Ts(), new[]{UiText.aUT(), UiText.aUt()}}, {UiText.TT(), new[]{UiText.aUU(), UiText.aUu()}}, {UiText.TU(), new[]{UiText.aUV(), UiText.aUv()}},
            {UiText.Tu(), new[]{UiText.aUW(), UiText.aUw()}}, {UiText.TV(), new[]{UiText.aUX(), UiText.aUx()}}, {UiText.Tv(), new[]{UiText.aUY(), UiText.aUy()}},
            {UiText.TW(), new[]{UiText.aUZ(), UiText.aUz()}}, {UiText.Tw(), new[]{UiText.auA(), UiText.aua()}}, {UiText.TX(), new[]{UiText.auB(), UiText.aub()}},
            {UiText.Tx(), new[]{UiText.auC(), UiText.auc()}}, {UiText.TY(), new[]{UiText.auD(), UiText.aud()}}, {UiText.Ty(), new[]{UiText.auE(), UiText.aue()}},
            {UiText.TZ(), new[]{UiText.auF(), UiText.auf()}}, {UiText.tA(), new[]{UiText.auG(), UiText.aug()}}, {UiText.ta(), new[]{UiText.auH(), UiText.auh()}},
            {UiText.tD(), new[]{UiText.auI(), UiText.aui()}}, {UiText.td(), new[]{UiText.auJ(), UiText.auj()}}, {UiText.tE(), new[]{UiText.auK(), UiText.auk()}},
            {UiText.te(), new[]{UiText.auL(), UiText.aul()}}, {UiText.tF(), new[]{UiText.auM(), UiText.aum()}}, {UiText.tf(), new[]{UiText.auN(), UiText.aun()}},
            {UiText.tG(), new[]{UiText.auO(), UiText.auo()}}, {UiText.tg(), new[]{UiText.auP(), UiText.aup()}}, {UiText.tH(), new[]{UiText.auQ(), UiText.auq()}},
            {UiText.th(), new[]{UiText.auR(), UiText.aur()}}, {UiText.tI(), new[]{UiText.auS(), UiText.aus()}}, {UiText.ti(), new[]{UiText.auT(), UiText.aut()}},
            {UiText.tJ(), new[]{UiText.aQD(), UiText.apZ()}}, {UiText.tl(), new[]{UiText.auU(), UiText.auu()}}, {UiText.tb(), new[]{UiText.auV(), UiText.auv()}},
            {UiText.tK(), new[]{UiText.auW(), UiText.auw()}}, {UiText.tk(), new[]{UiText.auX(), UiText.aux()}},
        };
    }
}
