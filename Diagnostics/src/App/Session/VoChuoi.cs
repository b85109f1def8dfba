namespace App.Session
{
    /// <summary>String holders of the update panel (Tong), the flash session (PhienCh) and screen keys (Cmm).
    /// Each text is a key that returns its own name, as Resources.UiText does.</summary>
    internal static class VoChuoi
    {
        internal static class Tong
        {
            internal static string Cai => nameof(Cai);
            internal static string CanDong => nameof(CanDong);
            internal static string ChiBao => nameof(ChiBao);
            internal static string ChuaKiem => nameof(ChuaKiem);
            internal static string CoBanMoi => nameof(CoBanMoi);
            internal static string DangKiem => nameof(DangKiem);
            internal static string DangTai => nameof(DangTai);
            internal static string KhongCo => nameof(KhongCo);
            internal static string KiemTra => nameof(KiemTra);
            internal static string LoiKiem => nameof(LoiKiem);
            internal static string SanSang => nameof(SanSang);
            internal static string TieuDeCapNhat => nameof(TieuDeCapNhat);
        }

        internal static class PhienCh
        {
            internal static string DangDi => nameof(DangDi);
            internal static string DangDiEn => nameof(DangDiEn);
            internal static string KhongDiDuocBom => nameof(KhongDiDuocBom);
            internal static string KhongDiDuocBomEn => nameof(KhongDiDuocBomEn);
            internal static string KhongMoPhienFlash => nameof(KhongMoPhienFlash);
            internal static string KhongMoPhienFlashEn => nameof(KhongMoPhienFlashEn);
            internal static string KhongPhanHoi => nameof(KhongPhanHoi);
            internal static string MayCoTthLoi => nameof(MayCoTthLoi);
            internal static string ThongBaoTac => nameof(ThongBaoTac);
            internal static string ThongBaoTacEn => nameof(ThongBaoTacEn);
        }

        internal static class Cmm
        {
            /// <summary>The screen that hosts the flash view: the main window's Flash tab key.</summary>
            internal static string MayP023 => Resources.UiText.FlashTabKey();
        }
    }
}
