using System;
using Rendering;

namespace App.Session
{
    /// <summary>
    /// Reads what a 17-character VIN itself carries: the maker from the world manufacturer
    /// identifier (TextCatalog), the model year from position 10, and, for North American VINs
    /// (first character 1 to 5), the check digit in position 9, which must match.
    /// </summary>
    internal static class VinDecoder
    {
        private const string YearCodes = "ABCDEFGHJKLMNPRSTVWXY123456789";

        /// <summary>Null for a VIN that is not 17 valid characters or fails its check digit.</summary>
        public static VehicleInfo Decode(string vin)
        {
            if (vin == null) return null;
            vin = vin.Trim().ToUpperInvariant();
            if (vin.Length != 17) return null;
            foreach (char ch in vin) if (Value(ch) < 0) return null;
            if (vin[0] >= '1' && vin[0] <= '5' && CheckDigit(vin) != vin[8]) return null;
            var info = new VehicleInfo { Hang = FlashTool.TextCatalog.GetPrefixCode(vin) };
            int year = ModelYear(vin[9]);
            if (year > 0) info.Year = year.ToString();
            return info;
        }

        /// <summary>The series (model line) a VIN names, or null when it is not known.</summary>
        public static string GetSeriesName(string vin) => Decode(vin)?.Series;

        /// <summary>Transliterated value of a VIN character; -1 for I, O, Q and anything else.</summary>
        internal static int Value(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            int i = "ABCDEFGH".IndexOf(c);
            if (i >= 0) return i + 1;
            i = "JKLMN".IndexOf(c);
            if (i >= 0) return i + 1;
            if (c == 'P') return 7;
            if (c == 'R') return 9;
            i = "STUVWXYZ".IndexOf(c);
            return i >= 0 ? i + 2 : -1;
        }

        /// <summary>The check digit (0-9 or X) of a 17-character VIN.</summary>
        internal static char CheckDigit(string vin)
        {
            int[] weights = { 8, 7, 6, 5, 4, 3, 2, 10, 0, 9, 8, 7, 6, 5, 4, 3, 2 };
            int sum = 0;
            for (int i = 0; i < 17; i++) sum += Value(vin[i]) * weights[i];
            int r = sum % 11;
            return r == 10 ? 'X' : (char)('0' + r);
        }

        /// <summary>The latest year up to next year that the code stands for (codes repeat every 30 years).</summary>
        internal static int ModelYear(char code)
        {
            int i = YearCodes.IndexOf(code);
            if (i < 0) return 0;
            int year = 1980 + i;
            while (year + 30 <= DateTime.Now.Year + 1) year += 30;
            return year;
        }
    }
}
