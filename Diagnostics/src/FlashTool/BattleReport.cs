using System.Collections.Generic;

namespace FlashTool
{
    /// <summary>
    /// One snapshot of a scan session: identity, faults, parameter values and the ECUs seen, as
    /// the session runner hands it to the screens and reports. Null text means "not read".
    /// </summary>
    internal class BattleReport
    {
        // Identity
        public string Vin, SoMay, MaEcm, HopSo, PhienBanPm, MaCal, DauXuong;
        public string CalibrationDescription, CalibrationReadStatus;

        /// <summary>Lamp states as "k=v k=v k=v k=v" text (StatusBuilder.ParseQuadCodes).</summary>
        public string Den;

        // Faults: active (DM1), previously active (DM2), others, freeze frames, OEM records.
        public List<FaultCode> DsLoi = new List<FaultCode>();
        public List<FaultCode> DsLoiCu = new List<FaultCode>();
        public List<FaultCode> DsLoiVv = new List<FaultCode>();
        public List<EngineParameters> Ff = new List<EngineParameters>();
        public List<DeviceRecord> OemFaults = new List<DeviceRecord>();
        public string OemReadStatus = Resources.UiText.Empty2();
        public int SoLoi;

        /// <summary>Latest value of each parameter by name; per source address in GtHop.</summary>
        public Dictionary<string, double> Gt = new Dictionary<string, double>();
        public Dictionary<int, Dictionary<string, double>> GtHop = new Dictionary<int, Dictionary<string, double>>();
        public Dictionary<int, Dictionary<string, string>> ChuHop = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>Family label per source address.</summary>
        public Dictionary<int, string> HangHop = new Dictionary<int, string>();
        public List<EcuSummary> Hop = new List<EcuSummary>();

        // Session clock and recording
        public double GiayPhien, GiayGhiMo, GiayKhongKhung, GiayKhongRpm;
        public long SoKhung;
        public int LoiDoc;
        public bool GhiMo, MayNo;
    }
}
