/*
 * Provides the main window's titles, buttons, prompts and adapter-menu texts. Each property builds
 * its text on every read by passing a Vietnamese and an English UiText pair to
 * Localization.Translate, with no caching. ConnectionState and ActivationState pick between an Off
 * pair and an On pair by a bool. PrefixLabel adds a translated prefix only to non-empty text, and
 * ServerKn embeds SessionConfig.Server, read at access time.
 */
using FlashTool;
using App.Session;
using Resources;

namespace Rendering
{
    internal static class UiLabels
    {
        public static string Title { get { return Localization.Translate(UiText.TitleVi(), UiText.TitleEn()); } }
        public static string ConnectButton { get { return Localization.Translate(UiText.ConnectButtonVi(), UiText.ConnectButtonEn()); } }
        public static string GoiYKichHoat { get { return Localization.Translate(UiText.GoiYKichHoatVi(), UiText.GoiYKichHoatEn()); } }
        public static string NutChayThu { get { return Localization.Translate(UiText.NutChayThuVi(), UiText.NutChayThuEn()); } }
        public static string GdNhan { get { return Localization.Translate(UiText.GdNhanVi(), UiText.GdNhanEn()); } }
        public static string GdSang { get { return Localization.Translate(UiText.GdSangVi(), UiText.GdSangEn()); } }
        public static string ThemeDark { get { return Localization.Translate(UiText.ThemeDarkVi(), UiText.ThemeDarkEn()); } }
        public static string ThemeDevice { get { return Localization.Translate(UiText.ThemeDeviceVi(), UiText.ThemeDeviceEn()); } }
        public static string GioiThieu { get { return Localization.Translate(UiText.GioiThieuVi(), UiText.GioiThieuEn()); } }

        public static string TieuDeKh { get { return Localization.Translate(UiText.TieuDeKhVi(), UiText.TieuDeKhEn()); } }
        public static string NhanServer { get { return Localization.Translate(UiText.NhanServerVi(), UiText.NhanServerEn()); } }
        public static string NhanMa { get { return Localization.Translate(UiText.NhanMaVi(), UiText.NhanMaEn()); } }
        public static string SwitchLabel { get { return Localization.Translate(UiText.SwitchLabelVi(), UiText.SwitchLabelEn()); } }
        public static string NutKichHoat { get { return Localization.Translate(UiText.NutKichHoatVi(), UiText.NutKichHoatEn()); } }
        public static string CancelCodeButton { get { return Localization.Translate(UiText.CancelCodeButtonVi(), UiText.CancelCodeButtonEn()); } }
        public static string NutCapLai { get { return Localization.Translate(UiText.NutCapLaiVi(), UiText.NutCapLaiEn()); } }
        public static string TieuDeCongCu { get { return Localization.Translate(UiText.TieuDeCongCuVi(), UiText.TieuDeCongCuEn()); } }
        public static string TieuDeCheDo { get { return Localization.Translate(UiText.TieuDeCheDoVi(), UiText.TieuDeCheDoEn()); } }
        public static string NutNgat { get { return Localization.Translate(UiText.NutNgatVi(), UiText.NutNgatEn()); } }
        public static string HoiNgat { get { return Localization.Translate(UiText.HoiNgatVi(), UiText.HoiNgatEn()); } }
        public static string DangNgat { get { return Localization.Translate(UiText.DangNgatVi(), UiText.DangNgatEn()); } }
        public static string DaNgat { get { return Localization.Translate(UiText.DaNgatVi(), UiText.DaNgatEn()); } }
        public static string AdapterTuDong { get { return Localization.Translate(UiText.AdapterTuDongVi(), UiText.AdapterTuDongEn()); } }
        public static string AdapterTayDong { get { return Localization.Translate(UiText.AdapterTayDongVi(), UiText.AdapterTayDongEn()); } }
        public static string AdapterTayThieu { get { return Localization.Translate(UiText.AdapterTayThieuVi(), UiText.AdapterTayThieuEn()); } }

        public static string AdapterMenuTieuDe { get { return Localization.Translate(UiText.AdapterMenuTieuDeVi(), UiText.AdapterMenuTieuDeEn()); } }
        public static string AdapterKhongLuu { get { return Localization.Translate(UiText.AdapterKhongLuuVi(), UiText.AdapterKhongLuuEn()); } }
        public static string AdapterBamChon { get { return Localization.Translate(UiText.AdapterBamChonVi(), UiText.AdapterBamChonEn()); } }
        public static string AdapterBamChonLink { get { return Localization.Translate(UiText.AdapterBamChonLinkVi(), UiText.AdapterBamChonLinkEn()); } }
        public static string AdapterTayLanSau { get { return Localization.Translate(UiText.AdapterTayLanSauVi(), UiText.AdapterTayLanSauEn()); } }
        public static string AdapterNutChon { get { return Localization.Translate(UiText.AdapterNutChonVi(), UiText.AdapterNutChonEn()); } }
        public static string AdapterNhomLink { get { return Localization.Translate(UiText.AdapterNhomLinkVi(), UiText.AdapterNhomLinkEn()); } }
        public static string ChiDoc { get { return Localization.Translate(UiText.ChiDocVi(), UiText.ChiDocEn()); } }
        /// <summary>
        /// An empty str returns UiText.Empty2() with no prefix; a null str throws at the Length
        /// check. Example: "abc" becomes the translated prefix followed by "abc", with nothing
        /// added between.
        /// </summary>
        public static string PrefixLabel(string str)
        {
            if (str.Length <= 0)
            {
                return UiText.Empty2();
            }
            return Localization.Translate(UiText.PrefixLabelVi(), UiText.PrefixLabelEn()) + str;
        }
        /// <summary>
        /// false gives the translated Off text and true the translated On text.
        /// </summary>
        public static string ConnectionState(bool flag)
        {
            if (!flag)
            {
                return Localization.Translate(UiText.ConnectionStateOffVi(), UiText.ConnectionStateOffEn());
            }
            return Localization.Translate(UiText.ConnectionStateOnVi(), UiText.ConnectionStateOnEn());
        }

        /// <summary>
        /// Same pattern as ConnectionState: false gives the translated Off text and true the
        /// translated On text.
        /// </summary>
        public static string ActivationState(bool flag)
        {
            if (!flag)
            {
                return Localization.Translate(UiText.ActivationStateOffVi(), UiText.ActivationStateOffEn());
            }
            return Localization.Translate(UiText.ActivationStateOnVi(), UiText.ActivationStateOnEn());
        }

        /// <summary>
        /// When SessionConfig.Server is non-empty the result is translated start + Server +
        /// translated end; when it is empty, only the separate None text is returned. Example:
        /// Server "srv1" gives start, then "srv1", then end. Server is read on each access, so a
        /// later change shows on the next read.
        /// </summary>
        public static string ServerKn { get { return (SessionConfig.Server.Length > 0 ? Localization.Translate(UiText.ServerKnStartVi(), UiText.ServerKnStartEn()) + SessionConfig.Server + Localization.Translate(UiText.ServerKnEndVi(), UiText.ServerKnEndEn()) : Localization.Translate(UiText.ServerKnNoneVi(), UiText.ServerKnNoneEn())); } }
    }
}
