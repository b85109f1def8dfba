using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UiText = Resources.UiText;

namespace FlashTool
{
    /// <summary>One cause row of the fault catalogue.</summary>
    internal class LookupRow
    {
        public string Hang = UiText.Empty2();
        public int Spn = -1, Fmi = -1;
        public string Code = UiText.Empty2();
        /// <summary>0 information, 1 warning, 2 stop.</summary>
        public int Level;
        public string Name = UiText.Empty2();
        public string Description = UiText.Empty2();
        public string Nguon = UiText.Empty2();
    }

    /// <summary>
    /// Fault catalogue: maker families (the codes TextCatalog resolves), cause rows per SPN and
    /// FMI, and the standard J1939 FMI texts. The rows are read once from LevelCatalog.tsv beside
    /// the program (tab-separated: family, SPN, FMI or *, code, level, name, description, source);
    /// without that file the catalogue is empty and callers fall back to their own texts.
    /// </summary>
    internal static class LevelCatalog
    {
        public const string FileName = "LevelCatalog.tsv";

        private static List<LookupRow> _rows;

        private static List<LookupRow> Rows => _rows ?? (_rows = Load(Path.Combine(AppContext.BaseDirectory, FileName)));

        /// <summary>Number of rows in the catalogue.</summary>
        public static int SoCap => Rows.Count;

        internal static List<LookupRow> Load(string path)
        {
            var rows = new List<LookupRow>();
            if (!File.Exists(path)) return rows;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split('\t');
                if (p.Length < 7 || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int spn)) continue;
                int fmi = -1;
                if (p[2] != "*" && !int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out fmi)) continue;
                int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level);
                rows.Add(new LookupRow { Hang = p[0], Spn = spn, Fmi = fmi, Code = p[3], Level = level, Name = p[5], Description = p[6], Nguon = p.Length > 7 ? p[7] : UiText.Empty2() });
            }
            return rows;
        }

        internal static void Reset(List<LookupRow> rows) { _rows = rows; }

        private static readonly HashSet<string> Families = new HashSet<string>
        {
            UiText.abj(), UiText.oS(), UiText.abM(), UiText.abn(), UiText.abo(), UiText.abP(), UiText.abq(), UiText.abU(),
            UiText.abW(), UiText.abX(), UiText.abY(), UiText.abz(), UiText.aCa(), UiText.aCD(), UiText.aCF(),
        };

        /// <summary>True for a maker family code as TextCatalog.ResolveDeviceType/ResolveSetting give it.</summary>
        public static bool IsLevelCode(string hang) => hang != null && Families.Contains(hang);

        /// <summary>The family's label, or empty for no family.</summary>
        public static string GetLevelLabel(string hang) => IsLevelCode(hang) ? hang : UiText.Empty2();

        /// <summary>The label put before a family's own codes.</summary>
        public static string GetLevelText(string hang)
        {
            string label = GetLevelLabel(hang);
            return label.Length > 0 ? label + UiText.aL() : UiText.Empty2();
        }

        public static string GetNameLabel(string name) => name ?? UiText.Empty2();

        /// <summary>
        /// Rows for this SPN and FMI: the family's own rows first, then rows of no family. A row with
        /// FMI * matches every FMI.
        /// </summary>
        public static List<LookupRow> GetRows(int spn, int fmi, string hang)
        {
            var own = new List<LookupRow>();
            var common = new List<LookupRow>();
            foreach (LookupRow r in Rows)
            {
                if (r.Spn != spn || (r.Fmi >= 0 && r.Fmi != fmi)) continue;
                if (r.Hang.Length == 0) common.Add(r);
                else if (r.Hang == hang) own.Add(r);
            }
            own.AddRange(common);
            return own;
        }

        public static int ClassifyRow(LookupRow row) => row == null ? 0 : Math.Max(0, Math.Min(2, row.Level));

        /// <summary>The family's own name for an SPN (any FMI), or empty.</summary>
        public static string GetSpellSuffix(string hang, int spn)
        {
            if (!IsLevelCode(hang)) return UiText.Empty2();
            foreach (LookupRow r in Rows)
                if (r.Spn == spn && r.Hang == hang && r.Name.Length > 0) return r.Name;
            return UiText.Empty2();
        }

        /// <summary>The SPN's name: the family's catalogue name, else the parameter's name; null if neither.</summary>
        public static string GetSpellName(int spn, string hang)
        {
            string own = GetSpellSuffix(hang, spn);
            if (own.Length > 0) return own;
            foreach (SignalDefinition[] group in ParameterTables.ParameterGroups.Values)
                foreach (SignalDefinition d in group)
                    if (d.SpnNumber == spn && spn > 0) return d.Name;
            return null;
        }

        /// <summary>"name - FMI text" for a fault, or empty when the SPN is not known.</summary>
        public static string BuildSummary(int spn, int fmi, string hang)
        {
            List<LookupRow> rows = GetRows(spn, fmi, hang);
            string name = rows.Count > 0 && rows[0].Description.Length > 0 ? rows[0].Description : GetSpellName(spn, hang);
            return string.IsNullOrEmpty(name) ? UiText.Empty2() : name + UiText.up() + GetSlotText(fmi);
        }

        /// <summary>Description of an OEM (UDS) fault code of a family, or empty.</summary>
        public static string DescribeCategory(string hang, string code)
        {
            foreach (LookupRow r in Rows)
                if (r.Spn < 0 && r.Hang == hang && r.Code == code) return r.Description;
            return UiText.Empty2();
        }

        private static readonly string[,] Fmi =
        {
            { "Dữ liệu hợp lệ nhưng trên dải bình thường (mức nặng)", "Data valid but above normal range (most severe)" },
            { "Dữ liệu hợp lệ nhưng dưới dải bình thường (mức nặng)", "Data valid but below normal range (most severe)" },
            { "Dữ liệu thất thường, gián đoạn hoặc sai", "Data erratic, intermittent or incorrect" },
            { "Điện áp trên bình thường hoặc chập lên nguồn", "Voltage above normal, or shorted to high source" },
            { "Điện áp dưới bình thường hoặc chập xuống mát", "Voltage below normal, or shorted to low source" },
            { "Dòng điện dưới bình thường hoặc hở mạch", "Current below normal or open circuit" },
            { "Dòng điện trên bình thường hoặc mạch chập mát", "Current above normal or grounded circuit" },
            { "Hệ cơ khí không đáp ứng hoặc lệch chỉnh", "Mechanical system not responding or out of adjustment" },
            { "Tần số, độ rộng xung hoặc chu kỳ bất thường", "Abnormal frequency or pulse width or period" },
            { "Tốc độ cập nhật bất thường", "Abnormal update rate" },
            { "Tốc độ thay đổi bất thường", "Abnormal rate of change" },
            { "Nguyên nhân gốc không xác định", "Root cause not known" },
            { "Thiết bị hoặc bộ phận hỏng", "Bad intelligent device or component" },
            { "Mất hiệu chuẩn", "Out of calibration" },
            { "Chỉ dẫn đặc biệt", "Special instructions" },
            { "Dữ liệu hợp lệ nhưng trên dải bình thường (mức nhẹ)", "Data valid but above normal range (least severe)" },
            { "Dữ liệu hợp lệ nhưng trên dải bình thường (mức vừa)", "Data valid but above normal range (moderately severe)" },
            { "Dữ liệu hợp lệ nhưng dưới dải bình thường (mức nhẹ)", "Data valid but below normal range (least severe)" },
            { "Dữ liệu hợp lệ nhưng dưới dải bình thường (mức vừa)", "Data valid but below normal range (moderately severe)" },
            { "Dữ liệu mạng nhận được bị lỗi", "Received network data in error" },
            { "Dữ liệu trôi cao", "Data drifted high" },
            { "Dữ liệu trôi thấp", "Data drifted low" },
        };

        /// <summary>The J1939 failure mode text; 22 to 30 are reserved, 31 is "not available".</summary>
        public static string GetSlotText(int fmi)
        {
            if (fmi >= 0 && fmi < Fmi.GetLength(0)) return Localization.Translate(Fmi[fmi, 0], Fmi[fmi, 1]);
            if (fmi == 31) return Localization.Translate("Không có hoặc điều kiện tồn tại", "Not available or condition exists");
            return "FMI " + fmi.ToString(CultureInfo.InvariantCulture);
        }
    }
}
