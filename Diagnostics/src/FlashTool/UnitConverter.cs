using System.Collections.Generic;
using UiText = Resources.UiText;

namespace FlashTool
{
    /// <summary>
    /// Values are read from the bus in SI units. Pressure (kPa, MPa), speed (km/h) and temperature (°C)
    /// have a US unit with its own label (psi, mph, °F). While IsMetric is
    /// set (the US display, as the axis presets read it) ConvertUnit turns them into the US unit
    /// and NormalizeUnit gives that unit's label; otherwise both return what they get.
    /// </summary>
    internal static class UnitConverter
    {
        public static bool IsMetric { get; set; }

        private sealed class Rule { public double Factor, Offset; public string Label; }

        private static Dictionary<string, Rule> _rules;

        private static Dictionary<string, Rule> Rules
        {
            get
            {
                if (_rules != null) return _rules;
                var psi = new Rule { Factor = 0.1450377, Label = UiText.xd() };
                var mph = new Rule { Factor = 0.6213712, Label = UiText.aIJ() };
                var degF = new Rule { Factor = 1.8, Offset = 32, Label = UiText.aIi() };
                var r = new Dictionary<string, Rule>();
                r[UiText.QQ()] = psi;                                            // kPa
                r[UiText.ql()] = new Rule { Factor = 145.0377, Label = UiText.xd() }; // MPa
                r[UiText.qE()] = mph;                                            // km/h
                r[UiText.WG()] = degF;                                           // °C
                r[UiText.Qm()] = degF;
                return _rules = r;
            }
        }

        public static double ConvertUnit(double value, string unit)
        {
            Rule r;
            if (!IsMetric || unit == null || !Rules.TryGetValue(unit, out r)) return value;
            return value * r.Factor + r.Offset;
        }

        public static string NormalizeUnit(string unit)
        {
            Rule r;
            if (unit == null) return UiText.Empty2();
            return IsMetric && Rules.TryGetValue(unit, out r) ? r.Label : unit;
        }
    }
}
