/*
 * Describes one parameter as shown on screen: Nhan picks NhanEn when Localization.Bilingual is set
 * and NhanVi otherwise, DonViHien normalizes UnitSymbol through UnitConverter, and DinhDangHien
 * can override DinhDang.
 */
using FlashTool;

namespace App.Session
{
    internal sealed class DisplayParameter
    {
        public string Key;
        public string NhanVi;
        public string NhanEn;
        public string Nhan => Localization.Bilingual ? NhanEn : NhanVi;   // theo ngôn ngữ
        public string UnitSymbol;
        public string DonViHien => UnitConverter.NormalizeUnit(UnitSymbol);
        public string DinhDang;
        public bool ThayKim, Them;
        public bool HienTrenTapLo => !ThayKim && !Them;
        public string DinhDangHien
        {
            get
            {
                // Only in metric mode: a unit equal to one of the first three symbols takes HO(),
                // a unit equal to one of the next three takes nP(), and every other unit keeps
                // DinhDang.
                string f = DinhDang; if (UnitConverter.IsMetric) { if (UnitSymbol == Resources.UiText.QQ() || UnitSymbol == Resources.UiText.qE() || UnitSymbol == Resources.UiText.qb()) f = Resources.UiText.HO(); }
                if (UnitConverter.IsMetric) { if (UnitSymbol == Resources.UiText.WG() || UnitSymbol == Resources.UiText.Qm() || UnitSymbol == Resources.UiText.ql()) f = Resources.UiText.nP(); }
                return f;
            }
        }
        public int Nhom;
    }
}
