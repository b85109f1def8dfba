using System.Globalization;
using System.Text;

namespace FlashTool
{
    /// <summary>
    /// Text helpers for the JSON reports (quoted strings and numbers) and the label lookup the
    /// Localizer consults first. CapPhep holds the licence holder's text once one is known.
    /// </summary>
    internal static class LicenseReport
    {
        public static string CapPhep { get; set; }

        /// <summary>The [vi, en] labels of a signal name, or null when there are none.</summary>
        public static string[] FindLabels(string key) => App.Session.TestReportWriter.FindSignalLabels(key);

        /// <summary>A JSON string literal; null gives null.</summary>
        public static string QuoteText(string s)
        {
            if (s == null) return "null";
            var b = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>A JSON number; NaN, infinities and null give null.</summary>
        public static string FormatNumber(double? v)
        {
            if (v == null || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) return "null";
            return v.Value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static string FormatNumber(double v) => FormatNumber((double?)v);
    }
}
