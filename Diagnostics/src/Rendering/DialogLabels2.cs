/*
 * Supplies dialog strings for code and session actions. Each property or method builds its text on
 * every access by passing a Vietnamese and an English UiText pair to Localization.Translate, and
 * nothing is cached. Methods that take a string join it to translated pieces by plain
 * concatenation, so a null argument adds nothing between them. RevokeStatus picks between two
 * translated pairs by a bool, and PhienMo reads StatusBuilder.GetLastUpdated() each time it is
 * read.
 */
using FlashTool;
using App.Session;
using Resources;

namespace Rendering
{
    internal static class DialogLabels2
    {
        public static string ChuaDanMa { get { return Localization.Translate(UiText.ChuaDanMaVi(), UiText.ChuaDanMaEn()); } }
        public static string DangKiem { get { return Localization.Translate(UiText.DangKiemVi(), UiText.DangKiemEn()); } }
        /// <summary>
        /// Result is translated start + str + translated end, joined with no added spaces; for str
        /// "A1" it is start, then "A1", then end.
        /// </summary>
        public static string DecoratedText(string str)
        {
            return Localization.Translate(UiText.DecoratedTextStartVi(), UiText.DecoratedTextStartEn()) + str + Localization.Translate(UiText.DecoratedTextEndVi(), UiText.DecoratedTextEndEn());
        }

        public static string DangMoPhien { get { return Localization.Translate(UiText.DangMoPhienVi(), UiText.DangMoPhienEn()); } }
        /// <summary>
        /// GetLastUpdated() is called on every read, so the embedded value is whatever it returns
        /// at that moment, set between two translated pieces.
        /// </summary>
        public static string PhienMo { get { return Localization.Translate(UiText.PhienMoStartVi(), UiText.PhienMoStartEn()) + StatusBuilder.GetLastUpdated() + Localization.Translate(UiText.PhienMoEndVi(), UiText.PhienMoEndEn()); } }
        /// <summary>
        /// Unlike DecoratedText, only the leading piece goes through Translate;
        /// UiText.ClosingSuffix() is appended as is, so the closing text is the same in either
        /// language.
        /// </summary>
        public static string AppendSuffix(string str)
        {
            return Localization.Translate(UiText.AppendSuffixVi(), UiText.AppendSuffixEn()) + str + UiText.ClosingSuffix();
        }

        public static string DangDoHuy { get { return Localization.Translate(UiText.DangDoHuyVi(), UiText.DangDoHuyEn()); } }
        public static string DangHuy { get { return Localization.Translate(UiText.DangHuyVi(), UiText.DangHuyEn()); } }
        public static string CodeCancelled { get { return Localization.Translate(UiText.CodeCancelledVi(), UiText.CodeCancelledEn()); } }
        public static string WrapInBrackets(string str)
        {
            return Localization.Translate(UiText.WrapInBracketsStartVi(), UiText.WrapInBracketsStartEn()) + str + Localization.Translate(UiText.WrapInBracketsEndVi(), UiText.WrapInBracketsEndEn());
        }

        /// <summary>
        /// false selects the Off pair and true the On pair; either way the chosen pair is passed
        /// through Translate.
        /// </summary>
        public static string RevokeStatus(bool flag)
        {
            if (!flag)
            {
                return Localization.Translate(UiText.RevokeStatusOffVi(), UiText.RevokeStatusOffEn());
            }
            return Localization.Translate(UiText.RevokeStatusOnVi(), UiText.RevokeStatusOnEn());
        }

        public static string DangDoCapLai { get { return Localization.Translate(UiText.DangDoCapLaiVi(), UiText.DangDoCapLaiEn()); } }
        public static string DangXinMaMoi { get { return Localization.Translate(UiText.DangXinMaMoiVi(), UiText.DangXinMaMoiEn()); } }
        public static string DaCapMaMoi { get { return Localization.Translate(UiText.DaCapMaMoiVi(), UiText.DaCapMaMoiEn()); } }
        /// <summary>
        /// Same shape as AppendSuffix: translated prefix, then str, then the untranslated
        /// UiText.ClosingSuffix().
        /// </summary>
        public static string AppendDefault(string str)
        {
            return Localization.Translate(UiText.AppendDefaultVi(), UiText.AppendDefaultEn()) + str + UiText.ClosingSuffix();
        }

        public static string ThuKhoChung { get { return Localization.Translate(UiText.ThuKhoChungVi(), UiText.ThuKhoChungEn()); } }
        public static string CancelCodePrompt { get { return Localization.Translate(UiText.CancelCodePromptVi(), UiText.CancelCodePromptEn()); } }
        public static string HoiKetThuc { get { return Localization.Translate(UiText.HoiKetThucVi(), UiText.HoiKetThucEn()); } }
        public static string HoiCapLai { get { return Localization.Translate(UiText.HoiCapLaiVi(), UiText.HoiCapLaiEn()); } }
    }
}
