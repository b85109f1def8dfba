/*
 * Builds the text shown for a vehicle from a BattleReport: a one-line title, label and value rows,
 * a status chip text with its ChipState, and per-row status messages. GetVinDescription,
 * GetModelYear, GetVehicleCategory, GetCalibrationText and GetSoftwareCalibrationId derive single
 * values, which BuildVehicleTitle, BuildReportRows and BuildReportLines combine. GetStatusMessage
 * finds an ECU entry in the report's Hop list by source address and picks a message from its
 * PgnSet and Acknowledgements. The class keeps no state, and texts pass through
 * Localization.Translate at call time.
 */
using System;
using System.Globalization;
using System.Text;
using FlashTool;
using Rendering;

namespace App.Session {
    internal static class VehicleReport {
        /// <summary>
        /// Row count for BuildReportLines, whose three arrays must each have this many entries.
        /// GetModelYear also uses it as the minimum VIN length because it reads the character at
        /// index 9.
        /// </summary>
        public const int SO_DONG = 10;
        /// <summary>
        /// Returns aPA only when there is no calibration description and the read status equals eJ
        /// or amO. In every other case, including an empty description with another status, the
        /// description goes to DiagnosticTextReader.GetStatusMessage.
        /// </summary>
        public static string GetCalibrationText(BattleReport report) {
            if (string.IsNullOrEmpty(report.CalibrationDescription) &&
                (report.CalibrationReadStatus == Resources.UiText.eJ() || report.CalibrationReadStatus == Resources.UiText.amO())) {
                return Resources.UiText.aPA();
            }

            return DiagnosticTextReader.GetStatusMessage(report.CalibrationDescription);
        }
        /// <summary>
        /// Four cases: both null gives null; only MaCal gives MaCal followed by aPa; only
        /// PhienBanPm gives it alone; and both give PhienBanPm, aPB, MaCal.
        /// </summary>
        public static string GetSoftwareCalibrationId(BattleReport report) {
            if (report.PhienBanPm == null) {
                return report.MaCal == null ? null : report.MaCal + Resources.UiText.aPa();
            }

            return report.MaCal == null ? report.PhienBanPm : report.PhienBanPm + Resources.UiText.aPB() + report.MaCal;
        }
        /// <summary>
        /// sourceAddress is the source address to look for in Hop, pgn the number checked in PgnSet and
        /// Acknowledgements, name a name inserted into the text, and runnerActive a mode flag.
        /// </summary>
        public static string GetStatusMessage(BattleReport report, int sourceAddress, int pgn, string name, bool runnerActive) {
            // Takes the first entry in Hop with the given source address. A null Hop is treated
            // like no match.
            EcuSummary ecu = null;
            if (report.Hop != null) {
                foreach (EcuSummary candidate in report.Hop) {
                    if (candidate.SourceAddress == sourceAddress) {
                        ecu = candidate;
                        break;
                    }
                }
            }

            // With no matching ECU and runnerActive set, a separate message is shown during the first 10
            // session seconds.
            if (ecu == null) {
                return runnerActive && report.GiayPhien < 10
                    ? Localization.Translate(Resources.UiText.aPd(), Resources.UiText.aPE())
                    : Localization.Translate(Resources.UiText.aPb() + name + Resources.UiText.aPC(), Resources.UiText.aPc() + name + Resources.UiText.aPD());
            }

            // Checks run in order, so finding pgn in PgnSet takes precedence over any
            // acknowledgement code for it.
            if (ecu.PgnSet.Contains(pgn)) {
                return Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPF(), Resources.UiText.aPf() + name);
            }

            // Only codes 3, 1 and 2 have their own messages, and only code 3 varies with
            // runnerActive. Any other code, or none, falls through to the closing message.
            if (ecu.Acknowledgements.TryGetValue(pgn, out int ackCode)) {
                switch (ackCode) {
                    case 3:
                        return runnerActive ? Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPH(), Resources.UiText.aPe() + name + Resources.UiText.aPh()) : Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPG(), Resources.UiText.aPe() + name + Resources.UiText.aPg());
                    case 1:
                        return Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPI(), Resources.UiText.aPi() + name + Resources.UiText.aPJ());
                    case 2:
                        return Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPj(), Resources.UiText.aPe() + name + Resources.UiText.aPK());
                }
            }

            return runnerActive ? Localization.Translate(Resources.UiText.aPl() + name + Resources.UiText.El(), Resources.UiText.aPM() + name + Resources.UiText.El()) : Localization.Translate(Resources.UiText.aPe() + name + Resources.UiText.aPk(), Resources.UiText.aPL() + name);
        }
        /// <summary>
        /// Returns null when TextCatalog.GetPrefixCode finds no prefix code. Otherwise returns that
        /// code, followed by aL and the series name when VinDecoder.GetSeriesName returns one.
        /// </summary>
        public static string GetVinDescription(string vin) {
            string maker = TextCatalog.GetPrefixCode(vin);
            if (maker == null) {
                return null;
            }

            string series = VinDecoder.GetSeriesName(vin);
            return series == null ? maker : maker + Resources.UiText.aL() + series;
        }
        /// <summary>
        /// Appends up to four parts. Each is preceded by nb only when the title already holds text,
        /// so the title never starts with a separator.
        /// </summary>
        public static string BuildVehicleTitle(BattleReport report) {
            StringBuilder title = new StringBuilder();
            string vinDescription = GetVinDescription(report.Vin);
            if (vinDescription != null) {
                // The year is added only when GetModelYear returns a positive value, and MaEcm is
                // added only after a category.
                int modelYear = GetModelYear(report.Vin);
                title.Append(vinDescription);
                if (modelYear > 0) {
                    title.Append(' ').Append(modelYear);
                }
            }

            string category = GetVehicleCategory(report.DauXuong);
            if (category != null) {
                if (title.Length > 0) {
                    title.Append(Resources.UiText.nb());
                }

                title.Append(category);
                if (!string.IsNullOrEmpty(report.MaEcm)) {
                    title.Append(' ').Append(report.MaEcm);
                }
            }

            if (report.Vin != null) {
                if (title.Length > 0) {
                    title.Append(Resources.UiText.nb());
                }

                title.Append(report.Vin);
            }

            // Counts only entries with a source address below 248. Example: addresses 0, 3 and 249
            // give 2, which selects the aPN form; a count of exactly 1 selects aPn.
            int ecuCount = 0;
            foreach (EcuSummary ecu in report.Hop) {
                if (ecu.SourceAddress < 248) {
                    ecuCount++;
                }
            }

            if (ecuCount > 0) {
                if (title.Length > 0) {
                    title.Append(Resources.UiText.nb());
                }

                title.Append(ecuCount).Append(Localization.Translate(Resources.UiText.aPm(), ecuCount == 1 ? Resources.UiText.aPn() : Resources.UiText.aPN()));
            }

            return title.ToString();
        }
        /// <summary>
        /// A property, so the text is translated again on every read.
        /// </summary>
        public static string TieuDeXeNho => Localization.Translate(Resources.UiText.aPO(), Resources.UiText.aPo());
        /// <summary>
        /// Fills two parallel seven-entry arrays, labels and values, matched by index.
        /// Values may be null.
        /// </summary>
        public static void BuildReportRows(BattleReport report, out string[] labels, out string[] values) {
            // vehicleText stays null when no VIN description is found. Otherwise the year is
            // joined with aL, or Empty2 is appended when the year is 0.
            string vehicleText = null;
            string vinDescription = GetVinDescription(report.Vin);
            if (vinDescription != null) {
                int modelYear = GetModelYear(report.Vin);
                vehicleText = vinDescription + (modelYear > 0
                    ? Resources.UiText.aL() + modelYear
                    : Resources.UiText.Empty2());
            }

            // Same order as values below. Index 1 uses Cx directly, without translation.
            labels = new[] {
                Localization.Translate(Resources.UiText.aPP(), Resources.UiText.aPp()),
                Resources.UiText.Cx(),
                Localization.Translate(Resources.UiText.aPQ(), Resources.UiText.aPq()),
                Localization.Translate(Resources.UiText.aPR(), Resources.UiText.aPr()),
                Localization.Translate(Resources.UiText.aPS(), Resources.UiText.aPs()),
                Localization.Translate(Resources.UiText.aPT(), Resources.UiText.aPt()),
                Localization.Translate(Resources.UiText.aPU(), Resources.UiText.cH())
            };
            values = new[] {
                vehicleText,
                report.Vin,
                report.SoMay,
                report.MaEcm,
                GetSoftwareCalibrationId(report),
                report.HopSo,
                GetCalibrationText(report)
            };
        }
        /// <summary>
        /// Checks run in a fixed order and the first match wins. hasRunner false gives Mo. running false gives
        /// Mo, with the text depending on testRun. When testRun is false, 3 or more seconds without frames
        /// gives Vang. An Ni reading of 100 or more with 3 or more seconds without RPM gives Vang.
        /// Then testRun gives Diem, an Ni reading of 100 or more gives Xanh, and anything else gives
        /// Vang.
        /// </summary>
        public static string GetStatusText(bool hasRunner, bool running, bool testRun, BattleReport report, out ChipState state) {
            if (!hasRunner) {
                state = ChipState.Mo;
                return Localization.Translate(Resources.UiText.aPu(), Resources.UiText.Ge());
            }

            if (!running) {
                state = ChipState.Mo;
                return testRun ? Localization.Translate(Resources.UiText.aPW(), Resources.UiText.aPw()) : Localization.Translate(Resources.UiText.aPV(), Resources.UiText.aPv());
            }

            // Skipped when report is null, so a null report falls through to the later checks and
            // ends as Diem or Vang. LoiDoc is appended, with its texts, only when it is nonzero.
            if (!testRun
                && report != null
                && report.GiayKhongKhung >= 3) {
                state = ChipState.Vang;
                return Localization.Translate(Resources.UiText.aPX(), Resources.UiText.aPx()) +
                    report.GiayKhongKhung.ToString(Resources.UiText.nP()) +
                    Localization.Translate(Resources.UiText.aPY(), Resources.UiText.aPy()) +
                    (report.LoiDoc != 0
                        ? Localization.Translate(Resources.UiText.aPZ(), Resources.UiText.aPz()) + report.LoiDoc.ToString()
                        : Resources.UiText.Empty2()) +
                    Localization.Translate(Resources.UiText.apA(), Resources.UiText.apa());
            }

            // Starts at 0 because report may be null. niReading is formatted only when niHigh holds.
            double niReading = 0;
            bool niHigh = report != null && report.Gt.TryGetValue(Resources.UiText.Ni(), out niReading) && niReading >= 100;
            // & binds tighter than &&, so this reads (!testRun & niHigh) && the RPM test. When
            // niHigh is false, the && stops before report is read, which keeps a null report from
            // being touched here.
            if (!testRun & niHigh && report.GiayKhongRpm >= 3) {
                state = ChipState.Vang;
                return Localization.Translate(Resources.UiText.apB(), Resources.UiText.apb()) +
                    report.GiayKhongRpm.ToString(Resources.UiText.nP()) +
                    Localization.Translate(Resources.UiText.apC(), Resources.UiText.apc());
            }

            // Shared suffix for the Diem and Xanh texts. Example: Ni at 850 with testRun false and
            // GiayKhongRpm 2 skips the check above and returns Xanh, with nb, 850 in nP format and
            // the Ok/uF text appended.
            string readingSuffix = niHigh ? Resources.UiText.nb() + niReading.ToString(Resources.UiText.nP()) + Localization.Translate(Resources.UiText.Ok(), Resources.UiText.uF()) : Resources.UiText.Empty2();
            if (testRun) {
                state = ChipState.Diem;
                return Localization.Translate(Resources.UiText.apD(), Resources.UiText.apd()) + readingSuffix;
            }

            if (niHigh) {
                state = ChipState.Xanh;
                return Localization.Translate(Resources.UiText.apE(), Resources.UiText.ape()) + readingSuffix;
            }

            state = ChipState.Vang;
            return Localization.Translate(Resources.UiText.apF(), Resources.UiText.apf());
        }
        /// <summary>
        /// Returns null when VinDecoder.Decode gives null or has no DongCo. DungTich, when present,
        /// is placed between nb and apG, before the translated closing text.
        /// </summary>
        public static string GetEngineDescription(string vin) {
            VehicleInfo info = VinDecoder.Decode(vin);
            return info == null || info.DongCo == null ? null : info.DongCo +
                (info.DungTich != null
                    ? Resources.UiText.nb() + info.DungTich + Resources.UiText.apG()
                    : Resources.UiText.Empty2()) +
                Localization.Translate(Resources.UiText.apg(), Resources.UiText.apH());
        }
        /// <summary>
        /// Maps the upper-cased VIN character at index 9 through its position in the aph lookup
        /// string. Positions below 21 give 2010 plus the position, and later ones give 2001 plus
        /// the offset past 21. Example: position 5 gives 2015 and position 23 gives 2003. A year
        /// more than one past the current year is moved back 30. Returns 0 for a null or short VIN
        /// or a character not in the string.
        /// </summary>
        public static int GetModelYear(string vin) {
            if (vin == null || vin.Length < SO_DONG) {
                return 0;
            }

            int position = Resources.UiText.aph().IndexOf(char.ToUpperInvariant(vin[9]));
            if (position < 0) {
                return 0;
            }

            int year = position < 21 ? 2010 + position : 2001 + (position - 21);
            if (year > DateTime.Now.Year + 1) {
                year -= 30;
            }

            return year;
        }
        /// <summary>
        /// Trims and upper-cases the text, then tests prefixes in a fixed order and returns the
        /// category for the first match. With no match it returns the trimmed text in its original
        /// case, and null stays null.
        /// </summary>
        public static string GetVehicleCategory(string text) {
            if (text == null) {
                return null;
            }

            string upper = text.Trim().ToUpperInvariant();
            return upper.StartsWith(Resources.UiText.Uy()) || upper.StartsWith(Resources.UiText.UZ())
                ? Resources.UiText.Zw()
                : upper.StartsWith(Resources.UiText.abp()) ? Resources.UiText.apI() : upper.StartsWith(Resources.UiText.abt()) || upper.StartsWith(Resources.UiText.abS()) ? Resources.UiText.acG() : upper.StartsWith(Resources.UiText.abK()) || upper.StartsWith(Resources.UiText.adz()) ? Resources.UiText.acl() : upper.StartsWith(Resources.UiText.aEc()) || upper.StartsWith(Resources.UiText.api()) ? Resources.UiText.aCz() : upper.StartsWith(Resources.UiText.aED()) ? Resources.UiText.acA() : upper.StartsWith(Resources.UiText.ZY()) ? Resources.UiText.Zy() : text.Trim();
        }
        public static ReportRow[] BuildReportLines(BattleReport report, bool runnerActive) {
            string vehicleText = null;
            string vinDescription = GetVinDescription(report.Vin);
            if (vinDescription != null) {
                int modelYear = GetModelYear(report.Vin);
                VehicleInfo info = VinDecoder.Decode(report.Vin);
                // The model part is added only when Decode succeeds and both Series and Model are
                // set. The year, when positive, follows the translated apJ/apj text.
                string modelPart = info == null || info.Series == null || info.Model == null ? Resources.UiText.Empty2() : Resources.UiText.Ov() + info.Model + Resources.UiText.w();
                vehicleText = vinDescription + modelPart + (modelYear > 0 ? Localization.Translate(Resources.UiText.apJ(), Resources.UiText.apj()) + modelYear.ToString() : Resources.UiText.Empty2());
            }

            string calibrationText = GetCalibrationText(report);
            string nbText = null;
            string naText = null;
            // Nb is preferred over NB. onlyInEntry49 holds when GtHop has no entry 23 containing
            // Nb but entry 49 does, and it adds the apk/apL note. The NB path always adds the
            // apl/apM note. Both convert to qR and format with apK in the invariant culture.
            if (report.Gt.TryGetValue(Resources.UiText.Nb(), out double nbReading)) {
                bool onlyInEntry49 = (!report.GtHop.TryGetValue(23, out var entryReadings) || !entryReadings.ContainsKey(Resources.UiText.Nb()))
                    && report.GtHop.TryGetValue(49, out entryReadings)
                    && entryReadings.ContainsKey(Resources.UiText.Nb());
                nbText = UnitConverter.ConvertUnit(nbReading, Resources.UiText.qR()).ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) + (onlyInEntry49
                    ? Localization.Translate(Resources.UiText.apk(), Resources.UiText.apL())
                    : Resources.UiText.Empty2());
            } else if (report.Gt.TryGetValue(Resources.UiText.NB(), out nbReading)) {
                nbText = UnitConverter.ConvertUnit(nbReading, Resources.UiText.qR()).ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) + Localization.Translate(Resources.UiText.apl(), Resources.UiText.apM());
            }

            // Na is formatted without unit conversion.
            if (report.Gt.TryGetValue(Resources.UiText.Na(), out double naReading)) {
                naText = naReading.ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.anU();
            }

            // labels, values and reasons (status texts) are index-aligned and must each hold
            // SO_DONG entries. Index 6 is the calibration row.
            string[] labels = new[] {
                Localization.Translate(Resources.UiText.apm(), Resources.UiText.aPp()),
                Resources.UiText.Cx(),
                Localization.Translate(Resources.UiText.apN(), Resources.UiText.hP()),
                Localization.Translate(Resources.UiText.apn(), Resources.UiText.apO()),
                Localization.Translate(Resources.UiText.aPR(), Resources.UiText.aPr()),
                Localization.Translate(Resources.UiText.apo(), Resources.UiText.apP()),
                Localization.Translate(Resources.UiText.aPU(), Resources.UiText.cH()),
                Localization.Translate(Resources.UiText.aPT(), Resources.UiText.aEx()),
                Localization.Translate(Resources.UiText.app(), Resources.UiText.apQ()),
                Localization.Translate(Resources.UiText.apq(), Resources.UiText.apR())
            };
            // Row 2 falls back to GetEngineDescription when GetVehicleCategory returns null.
            string[] values = new[] {
                vehicleText,
                report.Vin,
                GetVehicleCategory(report.DauXuong) ?? GetEngineDescription(report.Vin),
                report.SoMay,
                report.MaEcm,
                GetSoftwareCalibrationId(report),
                calibrationText,
                report.HopSo,
                nbText,
                naText
            };
            // address0Status is computed once with 65259 and shared by rows 2, 3, 4 and 6. Rows 5
            // and 9 query address 0 with other numbers, and row 7 queries address 3.
            string address0Name = Resources.UiText.Gy();
            string address3Name = Localization.Translate(Resources.UiText.apr(), Resources.UiText.apS());
            string address0Status = GetStatusMessage(report, 0, 65259, address0Name, runnerActive);
            string runnerText = runnerActive
                ? Localization.Translate(Resources.UiText.apt(), Resources.UiText.apU())
                : Localization.Translate(Resources.UiText.aps(), Resources.UiText.apT());
            // Rows 0 and 1 share runnerText, and row 8 has its own text that depends on
            // runnerActive.
            string[] reasons = new[] {
                runnerText,
                runnerText,
                address0Status,
                address0Status,
                address0Status,
                GetStatusMessage(report, 0, 65242, address0Name, runnerActive),
                address0Status,
                GetStatusMessage(report, 3, 65259, address3Name, runnerActive),
                runnerActive
                    ? Localization.Translate(Resources.UiText.apv(), Resources.UiText.apW())
                    : Localization.Translate(Resources.UiText.apu(), Resources.UiText.apV()),
                GetStatusMessage(report, 0, 65253, address0Name, runnerActive)
            };
            // LaMelviRo can be true only for row 6, and only when
            // DiagnosticTextReader.ContainsStandaloneToken accepts the calibration description.
            ReportRow[] rows = new ReportRow[SO_DONG];
            for (int i = 0; i < SO_DONG; i++) {
                rows[i] = new ReportRow {
                    Nhan = labels[i],
                    GiaTri = values[i],
                    LyDo = reasons[i],
                    LaMelviRo = i == 6 && DiagnosticTextReader.ContainsStandaloneToken(report.CalibrationDescription)
                };
            }

            return rows;
        }
    }
}
