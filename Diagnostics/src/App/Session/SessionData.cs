using System.Collections.Generic;
using FlashTool;

namespace App.Session
{
    /// <summary>The DEF section of the sensor panel, taken from one snapshot (MeasurementMapper).</summary>
    internal sealed class MeasurementSet
    {
        public double Nl, Def, NhietDef, NongDo;
        public bool CoNl, CoDef, CoNhiet, CoNongDo;
        public string Nguon = Resources.UiText.Empty2();
    }

    /// <summary>One lamp of the status panel.</summary>
    internal sealed class StatusItem
    {
        public SystemKind Hinh;
        public ItemState Tt;
        public ItemColor Muc;
        public string Chu = Resources.UiText.Empty2();
        public bool Nhay;
    }

    /// <summary>One line of the vehicle details: label, value (null when absent), reason text.</summary>
    internal sealed class ReportRow
    {
        public string Nhan, GiaTri, LyDo;
        public bool LaMelviRo;
    }

    /// <summary>What a finished session leaves: its identity, counts and the files it wrote.</summary>
    internal sealed class ReportResult
    {
        public string Vin, SoMay, DauXuong, CalibrationDescription;
        public double GiayGhi;
        public long SoKhung;
        public int SoLoi;
        public bool ChayThu, NghienCuu;
        /// <summary>Paths of the report, the power-curve page and the session folder; null when not written.</summary>
        public string BienBan, DynoHtml, ThuMuc;
        public string GhiChuGui = Resources.UiText.Empty2();
    }
}
