namespace App.Session
{
    /// <summary>Dashboard lamp systems (the dials of the status panel).</summary>
    internal enum SystemKind { Def, Derate, Hest, TaiSinh, KhiNen, Abs, PhanhTay, KiemTraMay, DungMay, CanhBao, BaoVe }

    /// <summary>Lamp state: lit, off, or no data.</summary>
    internal enum ItemState { KhongCo, Tat, Bat }

    /// <summary>Lamp colour.</summary>
    internal enum ItemColor { Vang, Cam, Do, Diem }

    /// <summary>Kind of a displayed value: none, number, text, or empty slot.</summary>
    internal enum ValueKind { Khong, So, Chu, Trong }

    /// <summary>Severity colour of a report entry.</summary>
    internal enum AlertLevel { Mo, Vang, Cam }

    /// <summary>Colour of a summary cell.</summary>
    internal enum CellColor { Xanh, Vang, Do, ChuaDm1 }

    /// <summary>Colour of the main window's status chip.</summary>
    internal enum ChipState { Mo, Xanh, Vang, Diem }

    /// <summary>Theme choice saved in the settings.</summary>
    internal enum ThemeMode { Sang = 0, Toi = 1, HeThong = 2, Light = Sang, Dark = Toi }

    /// <summary>State of the update check shown on the Home screen.</summary>
    internal enum StatusKind { Khong, DangTai, SanSang, ChiBao }
}
