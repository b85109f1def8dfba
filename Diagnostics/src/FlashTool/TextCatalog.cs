/*
 * Static lookups that turn numeric codes and name prefixes into UiText display strings, with no
 * mutable state. The int tables HANG, CHUC_NANG and DIA_CHI return an empty string for unknown
 * keys, and MAKE normalises aliases case-insensitively. ResolveDeviceType maps a name prefix to a
 * category and falls back to a numeric code. ResolveSetting refines a category using a second
 * string and a code. ResolveFunction uses GetPrefixCode and ResolveSetting, but only for codes
 * that IsSpecialCode accepts.
 */
namespace FlashTool
{
    using UiText = global::Resources.UiText;
    static class TextCatalog
    {
        /// <summary>
        /// Several keys share one text: 16 to 20 all map to acg, 12 and 33 map to acf, and 50 and
        /// 51 map to acM.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, string> HANG = new System.Collections.Generic.Dictionary<int, string> { { 1, UiText.acE() }, { 2, UiText.uT() }, { 7, UiText.ace() }, { 8, UiText.Zy() }, { 10, UiText.Zw() }, { 11, UiText.acF() }, { 12, UiText.acf() }, { 14, UiText.acG() }, { 16, UiText.acg() }, { 17, UiText.acg() }, { 18, UiText.acg() }, { 19, UiText.acg() }, { 20, UiText.acg() }, { 21, UiText.acH() }, { 23, UiText.ach() }, { 25, UiText.acI() }, { 28, UiText.aci() }, { 29, UiText.acb() }, { 30, UiText.acC() }, { 32, UiText.acJ() }, { 33, UiText.acf() }, { 34, UiText.acj() }, { 35, UiText.aCg() }, { 37, UiText.acA() }, { 42, UiText.acK() }, { 43, UiText.ack() }, { 44, UiText.acL() }, { 45, UiText.acl() }, { 46, UiText.Zx() }, { 50, UiText.acM() }, { 51, UiText.acM() }, { 52, UiText.acm() }, { 53, UiText.acN() }, { 54, UiText.acn() }, { 55, UiText.acO() }, { 60, UiText.aco() }, { 61, UiText.aCz() }, { 62, UiText.abN() }, { 63, UiText.acP() }, { 65, UiText.acp() }, { 68, UiText.acQ() }, { 69, UiText.acq() }, { 83, UiText.acR() }, { 88, UiText.acr() }, { 90, UiText.acS() }, { 93, UiText.acs() }, { 166, UiText.acT() }, { 178, UiText.act() }, { 189, UiText.acU() }, { 190, UiText.acu() }, { 278, UiText.acV() }, { 297, UiText.acv() }, { 623, UiText.acW() }, { 1272, UiText.acw() } };

        /// <summary>
        /// Unknown codes give an empty string, never null.
        /// </summary>
        public static string GetStatusText(int aa)
        {
            string ab;
            return HANG.TryGetValue(aa, out ab) ? ab : UiText.Empty2();
        }

        /// <summary>
        /// A null name counts as empty; otherwise it is trimmed and upper-cased invariantly, then
        /// tested against the prefix groups in order, and the first match wins. Reordering the
        /// groups changes results whenever one prefix begins another.
        /// </summary>
        public static string ResolveDeviceType(string aa, int ab)
        {
            string ac = (aa ?? UiText.Empty2()).Trim().ToUpperInvariant();
            if (ac.Length > 0)
            {
                if (ac.StartsWith(UiText.Uy()) || ac.StartsWith(UiText.UZ())) return UiText.abj();
                if (ac.StartsWith(UiText.abK()) || ac.StartsWith(UiText.abk())) return UiText.oS();
                if (ac.StartsWith(UiText.abL()) || ac.StartsWith(UiText.abl())) return UiText.abM();
                if (ac.StartsWith(UiText.abm()) || ac.StartsWith(UiText.abN())) return UiText.abn();
                if (ac.StartsWith(UiText.abO())) return UiText.abo();
                if (ac.StartsWith(UiText.us())) return UiText.abP();
                if (ac.StartsWith(UiText.abp()) || ac.StartsWith(UiText.abQ())) return UiText.abq();
                if (ac.StartsWith(UiText.abR()) || ac.StartsWith(UiText.abr()) || ac.StartsWith(UiText.abS()) ||
                    ac.StartsWith(UiText.abs()) || ac.StartsWith(UiText.abT()) || ac.StartsWith(UiText.abt())) return UiText.abU();
                if (ac.StartsWith(UiText.abu()) || ac.StartsWith(UiText.abV()) || ac.StartsWith(UiText.abv())) return UiText.abW();
                if (ac.StartsWith(UiText.abw())) return UiText.abX();
            }
            // Used only when the name is empty or no prefix matched; for example, an empty name
            // with code 17 gives abo.
            switch (ab)
            {
                case 10: return UiText.abj();
                case 45: return UiText.oS();
                case 1: return UiText.abM();
                case 54:
                case 62: return UiText.abn();
                case 16:
                case 17:
                case 18:
                case 19:
                case 20: return UiText.abo();
                case 2: return UiText.abP();
                case 42:
                case 43: return UiText.abq();
                case 14: return UiText.abU();
                case 25: return UiText.abW();
                case 50:
                case 51: return UiText.abX();
                default: return UiText.Empty2();
            }
        }

        /// <summary>
        /// aa is compared with category values that ResolveDeviceType can return. Any other
        /// category is returned unchanged, with null becoming empty. ab is trimmed and upper-cased
        /// before matching.
        /// </summary>
        public static string ResolveSetting(string aa, string ab, int ac)
        {
            string ad = (ab ?? UiText.Empty2()).Trim().ToUpperInvariant();
            string ae = aa ?? UiText.Empty2();
            if (ae == UiText.abM())
            {
                if (ad.Contains(UiText.abx())) return UiText.abY();
                if (ad.Contains(UiText.aby()) || ad.Contains(UiText.abZ())) return UiText.abz();
                if (ad.StartsWith(UiText.aCA())) return UiText.abM();
                // With no text, the code decides: 232 gives abY, 42 gives abz, and anything else
                // keeps abM.
                if (ad.Length == 0) return ac == 232 ? UiText.abY() : (ac == 42 ? UiText.abz() : UiText.abM());
                // Non-empty text that matched none of the checks above gives aCa rather than the
                // category.
                return UiText.aCa();
            }
            if (ae == UiText.abo())
            {
                if (ad.Contains(UiText.aCB()) || ad.Contains(UiText.aCb()) || ad.StartsWith(UiText.aCC()) || ad.StartsWith(UiText.aCc())) return UiText.aCD();
                return UiText.abo();
            }
            if (ae == UiText.oS())
            {
                if (ad.Contains(UiText.aCd()) || ad.Contains(UiText.aCE()) || ad.Contains(UiText.aCe())) return UiText.aCF();
                // Empty text combined with a code accepted by IsSpecialCode is promoted to aCF.
                if (ad.Length == 0 && IsSpecialCode(ac)) return UiText.aCF();
                return UiText.oS();
            }
            return aa ?? UiText.Empty2();
        }

        /// <summary>
        /// True only for 23, 33, 49, 50, 71 and 72.
        /// </summary>
        public static bool IsSpecialCode(int aa)
        {
            switch (aa)
            {
                case 23:
                case 33:
                case 49:
                case 50:
                case 71:
                case 72: return true;
            }
            return false;
        }

        /// <summary>
        /// Returns empty for any code that is not special. The groups aCg and aCH go through
        /// ResolveSetting's oS branch with empty text, so the code, which is already known to be
        /// special, drives that result.
        /// </summary>
        public static string ResolveFunction(string aa, int ab)
        {
            if (!IsSpecialCode(ab)) return UiText.Empty2();
            string ac = GetPrefixCode(aa) ?? UiText.Empty2();
            if (ac == UiText.aCf()) return UiText.abW();
            if (ac == UiText.aCG()) return UiText.abq();
            if (ac == UiText.aCg() || ac == UiText.aCH()) return ResolveSetting(UiText.oS(), UiText.Empty2(), ab);
            return UiText.Empty2();
        }

        /// <summary>
        /// Only the first three characters, upper-cased, matter. Null, strings shorter than three
        /// characters and unmatched prefixes all return null, which callers here turn into an empty
        /// string.
        /// </summary>
        public static string GetPrefixCode(string aa)
        {
            if (aa == null || aa.Length < 3) return null;
            string ab = aa.Substring(0, 3).ToUpperInvariant();
            if (ab == UiText.aCh() || ab == UiText.aCI() || ab == UiText.aCi()) return UiText.aCH();
            if (ab == UiText.aCJ() || ab == UiText.aCj() || ab == UiText.aCK() || ab == UiText.aCk()) return UiText.aCg();
            if (ab == UiText.aCL() || ab == UiText.aCl() || ab == UiText.aCM() || ab == UiText.aCm() ||
                ab == UiText.aCN() || ab == UiText.aCO() || ab == UiText.aCP()) return UiText.aCf();
            if (ab == UiText.aCQ() || ab == UiText.aCq() || ab == UiText.aCR() || ab == UiText.aCS()) return UiText.aCG();
            if (ab == UiText.aCs() || ab == UiText.aCT() || ab == UiText.aCU() || ab == UiText.aCu()) return UiText.aCz();
            if (ab == UiText.aCt() || ab == UiText.aCV() || ab == UiText.aCv()) return UiText.acA();
            if (ab == UiText.aCW()) return UiText.aca();
            if (ab == UiText.aCp()) return UiText.acB();
            if (ab == UiText.aCn()) return UiText.acb();
            if (ab == UiText.aCo()) return UiText.acC();
            if (ab == UiText.aCw() || ab == UiText.aCX()) return UiText.acc();
            if (ab == UiText.aCr() || ab == UiText.aCx()) return UiText.acD();
            if (ab == UiText.aCY() || ab == UiText.aCy() || ab == UiText.aCZ()) return UiText.acd();
            return null;
        }

        /// <summary>
        /// Function texts for keys 0 to 25, plus 129 and 130.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, string> CHUC_NANG = new System.Collections.Generic.Dictionary<int, string> { { 0, UiText.acX() }, { 1, UiText.acx() }, { 2, UiText.acY() }, { 3, UiText.Tp() }, { 4, UiText.acy() }, { 5, UiText.acZ() }, { 6, UiText.TO() }, { 7, UiText.acz() }, { 8, UiText.aDA() }, { 9, UiText.aDa() }, { 10, UiText.aDB() }, { 11, UiText.aDb() }, { 12, UiText.tJ() }, { 13, UiText.aDC() }, { 14, UiText.Tn() }, { 15, UiText.aDc() }, { 16, UiText.aDD() }, { 17, UiText.aDd() }, { 18, UiText.aDE() }, { 19, UiText.aDe() }, { 20, UiText.aDF() }, { 21, UiText.tI() }, { 22, UiText.aDf() }, { 23, UiText.aDG() }, { 24, UiText.aDg() }, { 25, UiText.aDH() }, { 129, UiText.aDh() }, { 130, UiText.aDI() } };

        /// <summary>
        /// Missing keys give an empty string.
        /// </summary>
        public static string GetFunctionText(int aa)
        {
            string ab;
            return CHUC_NANG.TryGetValue(aa, out ab) ? ab : UiText.Empty2();
        }
        /// <summary>
        /// Address texts for keys 0 to 92 and 248 to 255; other keys are absent.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, string> DIA_CHI = new System.Collections.Generic.Dictionary<int, string> { { 0, UiText.aDi() }, { 1, UiText.aDJ() }, { 2, UiText.aDj() }, { 3, UiText.Tp() }, { 4, UiText.aDK() }, { 5, UiText.aDk() }, { 6, UiText.aDL() }, { 7, UiText.TO() }, { 8, UiText.acz() }, { 9, UiText.aDl() }, { 10, UiText.aDM() }, { 11, UiText.aDm() }, { 12, UiText.aDB() }, { 13, UiText.aDN() }, { 14, UiText.aDn() }, { 15, UiText.tJ() }, { 16, UiText.aDC() }, { 17, UiText.Tn() }, { 18, UiText.aDc() }, { 19, UiText.aDD() }, { 20, UiText.aDd() }, { 21, UiText.aDO() }, { 22, UiText.aDo() }, { 23, UiText.aDe() }, { 24, UiText.aDF() }, { 25, UiText.aDP() }, { 26, UiText.aDp() }, { 27, UiText.aDf() }, { 28, UiText.aDQ() }, { 29, UiText.aDq() }, { 30, UiText.aDR() }, { 31, UiText.aDr() }, { 32, UiText.aDS() }, { 33, UiText.aDs() }, { 34, UiText.aDT() }, { 35, UiText.aDt() }, { 36, UiText.aDU() }, { 37, UiText.aDu() }, { 38, UiText.aDV() }, { 39, UiText.aDv() }, { 40, UiText.aDW() }, { 41, UiText.aDw() }, { 42, UiText.aDX() }, { 43, UiText.aDx() }, { 44, UiText.aDY() }, { 45, UiText.aDy() }, { 46, UiText.aDZ() }, { 47, UiText.aDz() }, { 48, UiText.adA() }, { 49, UiText.ada() }, { 50, UiText.adB() }, { 51, UiText.adb() }, { 52, UiText.adC() }, { 53, UiText.adc() }, { 54, UiText.adD() }, { 55, UiText.add() }, { 56, UiText.adE() }, { 57, UiText.ade() }, { 58, UiText.adF() }, { 59, UiText.adf() }, { 60, UiText.adG() }, { 61, UiText.adg() }, { 62, UiText.adH() }, { 63, UiText.adh() }, { 64, UiText.adI() }, { 65, UiText.adi() }, { 66, UiText.adJ() }, { 67, UiText.adj() }, { 68, UiText.adK() }, { 69, UiText.adk() }, { 70, UiText.adL() }, { 71, UiText.adl() }, { 72, UiText.adM() }, { 73, UiText.adm() }, { 74, UiText.adN() }, { 75, UiText.adn() }, { 76, UiText.adO() }, { 77, UiText.ado() }, { 78, UiText.adP() }, { 79, UiText.adp() }, { 80, UiText.adQ() }, { 81, UiText.adq() }, { 82, UiText.adR() }, { 83, UiText.adr() }, { 84, UiText.adS() }, { 85, UiText.ads() }, { 86, UiText.adT() }, { 87, UiText.adt() }, { 88, UiText.adU() }, { 89, UiText.adu() }, { 90, UiText.adV() }, { 91, UiText.adv() }, { 92, UiText.adW() }, { 248, UiText.adw() }, { 249, UiText.adX() }, { 250, UiText.adx() }, { 251, UiText.aDI() }, { 252, UiText.adY() }, { 253, UiText.ady() }, { 254, UiText.aBp() }, { 255, UiText.adZ() } };

        /// <summary>
        /// Missing keys give an empty string.
        /// </summary>
        public static string GetAddressText(int aa)
        {
            string ab;
            return DIA_CHI.TryGetValue(aa, out ab) ? ab : UiText.Empty2();
        }
        /// <summary>
        /// Uses an ordinal case-insensitive comparer, so an alias matches in any letter case;
        /// several aliases share one result.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> MAKE = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { { UiText.abK(), UiText.acl() }, { UiText.acl(), UiText.acl() }, { UiText.adz(), UiText.acl() }, { UiText.Uy(), UiText.Zw() }, { UiText.UZ(), UiText.aEA() }, { UiText.abp(), UiText.aCG() }, { UiText.abQ(), UiText.aEa() }, { UiText.us(), UiText.uT() }, { UiText.abO(), UiText.acg() }, { UiText.abL(), UiText.acE() }, { UiText.abm(), UiText.acn() }, { UiText.abN(), UiText.abN() }, { UiText.abV(), UiText.abV() }, { UiText.abu(), UiText.aCf() }, { UiText.aEB(), UiText.acv() }, { UiText.abw(), UiText.aEb() }, { UiText.abR(), UiText.Bz() }, { UiText.abr(), UiText.acG() }, { UiText.abS(), UiText.acG() }, { UiText.abs(), UiText.aEC() }, { UiText.abT(), UiText.Bz() }, { UiText.abt(), UiText.acG() }, { UiText.aEc(), UiText.aCz() }, { UiText.aED(), UiText.acA() }, { UiText.ZY(), UiText.Zy() }, { UiText.aEd(), UiText.aCg() }, { UiText.aEE(), UiText.aCH() }, { UiText.aEe(), UiText.acb() }, { UiText.aEF(), UiText.acC() }, { UiText.abv(), UiText.aEf() } };

        /// <summary>
        /// Null gives empty. Input is trimmed before lookup, and an unknown alias comes back
        /// trimmed but otherwise unchanged, keeping its case; for example, "  xyz " gives "xyz".
        /// </summary>
        public static string NormalizeAlias(string aa)
        {
            if (aa == null) return UiText.Empty2();
            string ab;
            return MAKE.TryGetValue(aa.Trim(), out ab) ? ab : aa.Trim();
        }
    }
}
