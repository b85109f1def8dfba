using System;
using System.Globalization;
using System.Text;
using FlashTool;
using Rendering;

namespace App.Session {
    /// <summary>
    /// Builds vehicle titles, summary rows and connection-status texts from a BattleReport.
    /// </summary>
    internal static class VehicleReport {
        /// <summary>
        /// Used both as the row count of BuildReportLines and as the minimum VIN length for
        /// GetModelYear. All three arrays there must hold exactly this many entries.
        /// </summary>
        public const int SO_DONG = 10;
        public static string GetCalibrationText(BattleReport c) {
            // The placeholder is used only when the description is empty and the read status is
            // one of the two listed values. Otherwise the description, even if empty, goes through
            // GetStatusMessage.
            if (string.IsNullOrEmpty(c.CalibrationDescription) &&
                (c.CalibrationReadStatus == Resources.UiText.eJ() || c.CalibrationReadStatus == Resources.UiText.amO())) {
                return Resources.UiText.aPA();
            }

            return DiagnosticTextReader.GetStatusMessage(c.CalibrationDescription);
        }
        /// <summary>
        /// Returns null only when both the software version and the calibration code are null. If
        /// only one is present, it is returned, with a suffix when it is the calibration code.
        /// </summary>
        public static string GetSoftwareCalibrationId(BattleReport c) {
            if (c.PhienBanPm == null) {
                return c.MaCal == null ? null : c.MaCal + Resources.UiText.aPa();
            }

            return c.MaCal == null ? c.PhienBanPm : c.PhienBanPm + Resources.UiText.aPB() + c.MaCal;
        }
        /// <summary>
        /// d is the source address to look for in Hop, e the number checked in PgnSet and
        /// Acknowledgements, f a name inserted into the text, and g a mode flag.
        /// </summary>
        public static string GetStatusMessage(BattleReport c, int d, int e, string f, bool g) {
            EcuSummary h = null;
            if (c.Hop != null) {
                foreach (EcuSummary l in c.Hop) {
                    if (l.SourceAddress == d) {
                        h = l;
                        break;
                    }
                }
            }

            // With no matching ECU and g set, a separate message is shown during the first 10
            // session seconds.
            if (h == null) {
                return g && c.GiayPhien < 10
                    ? Localization.Translate(Resources.UiText.aPd(), Resources.UiText.aPE())
                    : Localization.Translate(Resources.UiText.aPb() + f + Resources.UiText.aPC(), Resources.UiText.aPc() + f + Resources.UiText.aPD());
            }

            // Presence in PgnSet is checked before acknowledgements, so it takes precedence.
            if (h.PgnSet.Contains(e)) {
                return Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPF(), Resources.UiText.aPf() + f);
            }

            if (h.Acknowledgements.TryGetValue(e, out int l1)) {
                // Only codes 3, 1 and 2 have their own text. Any other code falls through to the
                // final message.
                switch (l1) {
                    case 3:
                        return g ? Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPH(), Resources.UiText.aPe() + f + Resources.UiText.aPh()) : Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPG(), Resources.UiText.aPe() + f + Resources.UiText.aPg());
                    case 1:
                        return Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPI(), Resources.UiText.aPi() + f + Resources.UiText.aPJ());
                    case 2:
                        return Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPj(), Resources.UiText.aPe() + f + Resources.UiText.aPK());
                }
            }

            return g ? Localization.Translate(Resources.UiText.aPl() + f + Resources.UiText.El(), Resources.UiText.aPM() + f + Resources.UiText.El()) : Localization.Translate(Resources.UiText.aPe() + f + Resources.UiText.aPk(), Resources.UiText.aPL() + f);
        }
        public static string GetVinDescription(string c) {
            string l1 = TextCatalog.GetPrefixCode(c);
            // Returns null when the VIN prefix is not recognized; the series name is appended only
            // when known.
            if (l1 == null) {
                return null;
            }

            string l2 = VinDecoder.GetSeriesName(c);
            return l2 == null ? l1 : l1 + Resources.UiText.aL() + l2;
        }
        /// <summary>
        /// Joins the VIN description and model year, the category with the ECM code, the VIN, and
        /// the ECU count. A separator is added only when the builder already holds text, so none
        /// leads the title.
        /// </summary>
        public static string BuildVehicleTitle(BattleReport c) {
            StringBuilder l1 = new StringBuilder();
            string l2 = GetVinDescription(c.Vin);
            if (l2 != null) {
                int l3 = GetModelYear(c.Vin);
                l1.Append(l2);
                if (l3 > 0) {
                    l1.Append(' ').Append(l3);
                }
            }

            string l4 = GetVehicleCategory(c.DauXuong);
            if (l4 != null) {
                if (l1.Length > 0) {
                    l1.Append(Resources.UiText.nb());
                }

                l1.Append(l4);
                // The ECM code is appended only when a category was found.
                if (!string.IsNullOrEmpty(c.MaEcm)) {
                    l1.Append(' ').Append(c.MaEcm);
                }
            }

            if (c.Vin != null) {
                if (l1.Length > 0) {
                    l1.Append(Resources.UiText.nb());
                }

                l1.Append(c.Vin);
            }

            int l5 = 0;
            foreach (EcuSummary l6 in c.Hop) {
                // Only ECUs with a source address below 248 are counted.
                if (l6.SourceAddress < 248) {
                    l5++;
                }
            }

            if (l5 > 0) {
                if (l1.Length > 0) {
                    l1.Append(Resources.UiText.nb());
                }

                // The second translation is chosen by count so that 1 gets its own wording.
                l1.Append(l5).Append(Localization.Translate(Resources.UiText.aPm(), l5 == 1 ? Resources.UiText.aPn() : Resources.UiText.aPN()));
            }

            return l1.ToString();
        }
        public static string TieuDeXeNho => Localization.Translate(Resources.UiText.aPO(), Resources.UiText.aPo());
        /// <summary>
        /// Fills two parallel seven-entry arrays, labels in d and values in e, matched by index.
        /// Values may be null.
        /// </summary>
        public static void BuildReportRows(BattleReport c, out string[] d, out string[] e) {
            string l1 = null;
            string l2 = GetVinDescription(c.Vin);
            if (l2 != null) {
                int l3 = GetModelYear(c.Vin);
                l1 = l2 + (l3 > 0
                    ? Resources.UiText.aL() + l3
                    : Resources.UiText.Empty2());
            }

            d = new[] {
                Localization.Translate(Resources.UiText.aPP(), Resources.UiText.aPp()),
                Resources.UiText.Cx(),
                Localization.Translate(Resources.UiText.aPQ(), Resources.UiText.aPq()),
                Localization.Translate(Resources.UiText.aPR(), Resources.UiText.aPr()),
                Localization.Translate(Resources.UiText.aPS(), Resources.UiText.aPs()),
                Localization.Translate(Resources.UiText.aPT(), Resources.UiText.aPt()),
                Localization.Translate(Resources.UiText.aPU(), Resources.UiText.cH())
            };
            e = new[] {
                l1,
                c.Vin,
                c.SoMay,
                c.MaEcm,
                GetSoftwareCalibrationId(c),
                c.HopSo,
                GetCalibrationText(c)
            };
        }
        /// <summary>
        /// Checks run in a fixed order and the first match wins. c false gives Mo. d false gives
        /// Mo, with the text depending on e. When e is false, 3 or more seconds without frames
        /// gives Vang. An Ni reading of 100 or more with 3 or more seconds without RPM gives Vang.
        /// Then e gives Diem, an Ni reading of 100 or more gives Xanh, and anything else gives
        /// Vang.
        /// </summary>
        public static string GetStatusText(bool c, bool d, bool e, BattleReport f, out ChipState g) {
            if (!c) {
                g = ChipState.Mo;
                return Localization.Translate(Resources.UiText.aPu(), Resources.UiText.Ge());
            }

            if (!d) {
                g = ChipState.Mo;
                return e ? Localization.Translate(Resources.UiText.aPW(), Resources.UiText.aPw()) : Localization.Translate(Resources.UiText.aPV(), Resources.UiText.aPv());
            }

            if (!e
                && f != null
                && f.GiayKhongKhung >= 3) {
                g = ChipState.Vang;
                return Localization.Translate(Resources.UiText.aPX(), Resources.UiText.aPx()) +
                    f.GiayKhongKhung.ToString(Resources.UiText.nP()) +
                    Localization.Translate(Resources.UiText.aPY(), Resources.UiText.aPy()) +
                    (f.LoiDoc != 0
                        ? Localization.Translate(Resources.UiText.aPZ(), Resources.UiText.aPz()) + f.LoiDoc.ToString()
                        : Resources.UiText.Empty2()) +
                    Localization.Translate(Resources.UiText.apA(), Resources.UiText.apa());
            }

            // Starts at 0 because f may be null. l2 is formatted only when l1 holds.
            double l2 = 0;
            bool l1 = f != null && f.Gt.TryGetValue(Resources.UiText.Ni(), out l2) && l2 >= 100;
            if (!e & l1 && f.GiayKhongRpm >= 3) {
                g = ChipState.Vang;
                return Localization.Translate(Resources.UiText.apB(), Resources.UiText.apb()) +
                    f.GiayKhongRpm.ToString(Resources.UiText.nP()) +
                    Localization.Translate(Resources.UiText.apC(), Resources.UiText.apc());
            }

            string l3 = l1 ? Resources.UiText.nb() + l2.ToString(Resources.UiText.nP()) + Localization.Translate(Resources.UiText.Ok(), Resources.UiText.uF()) : Resources.UiText.Empty2();
            if (e) {
                g = ChipState.Diem;
                return Localization.Translate(Resources.UiText.apD(), Resources.UiText.apd()) + l3;
            }

            if (l1) {
                g = ChipState.Xanh;
                return Localization.Translate(Resources.UiText.apE(), Resources.UiText.ape()) + l3;
            }

            g = ChipState.Vang;
            return Localization.Translate(Resources.UiText.apF(), Resources.UiText.apf());
        }
        public static string GetEngineDescription(string c) {
            VehicleInfo l = VinDecoder.Decode(c);
            // Returns null when the VIN cannot be decoded or has no engine name. The displacement
            // part is added only when present.
            return l == null || l.DongCo == null ? null : l.DongCo +
                (l.DungTich != null
                    ? Resources.UiText.nb() + l.DungTich + Resources.UiText.apG()
                    : Resources.UiText.Empty2()) +
                Localization.Translate(Resources.UiText.apg(), Resources.UiText.apH());
        }
        /// <summary>
        /// The model year comes from the tenth VIN character's position in a lookup string.
        /// Positions below 21 map to 2010 onward, and 21 onward map to 2001 onward. Example:
        /// position 5 gives 2015, and position 25 gives 2005. A year more than one past the current
        /// year is moved back 30, so 2030 becomes 2000. An unknown character or a short or null VIN
        /// gives 0.
        /// </summary>
        public static int GetModelYear(string c) {
            if (c == null || c.Length < SO_DONG) {
                return 0;
            }

            int l = Resources.UiText.aph().IndexOf(char.ToUpperInvariant(c[9]));
            if (l < 0) {
                return 0;
            }

            int l1 = l < 21 ? 2010 + l : 2001 + (l - 21);
            if (l1 > DateTime.Now.Year + 1) {
                l1 -= 30;
            }

            return l1;
        }
        /// <summary>
        /// Matches trimmed, upper-cased prefixes in order, and the first match wins. An unmatched
        /// value returns the trimmed input with its original case. Null returns null.
        /// </summary>
        public static string GetVehicleCategory(string c) {
            if (c == null) {
                return null;
            }

            string l = c.Trim().ToUpperInvariant();
            return l.StartsWith(Resources.UiText.Uy()) || l.StartsWith(Resources.UiText.UZ())
                ? Resources.UiText.Zw()
                : l.StartsWith(Resources.UiText.abp()) ? Resources.UiText.apI() : l.StartsWith(Resources.UiText.abt()) || l.StartsWith(Resources.UiText.abS()) ? Resources.UiText.acG() : l.StartsWith(Resources.UiText.abK()) || l.StartsWith(Resources.UiText.adz()) ? Resources.UiText.acl() : l.StartsWith(Resources.UiText.aEc()) || l.StartsWith(Resources.UiText.api()) ? Resources.UiText.aCz() : l.StartsWith(Resources.UiText.aED()) ? Resources.UiText.acA() : l.StartsWith(Resources.UiText.ZY()) ? Resources.UiText.Zy() : c.Trim();
        }
        public static ReportRow[] BuildReportLines(BattleReport c, bool d) {
            string l1 = null;
            string l2 = GetVinDescription(c.Vin);
            if (l2 != null) {
                int l3 = GetModelYear(c.Vin);
                VehicleInfo l4 = VinDecoder.Decode(c.Vin);
                // The model part appears only when both Series and Model are decoded.
                string l5 = l4 == null || l4.Series == null || l4.Model == null ? Resources.UiText.Empty2() : Resources.UiText.Ov() + l4.Model + Resources.UiText.w();
                l1 = l2 + l5 + (l3 > 0 ? Localization.Translate(Resources.UiText.apJ(), Resources.UiText.apj()) + l3.ToString() : Resources.UiText.Empty2());
            }

            string l6 = GetCalibrationText(c);
            string l7 = null;
            string l8 = null;
            if (c.Gt.TryGetValue(Resources.UiText.Nb(), out double l9)) {
                // True when Nb is missing from GtHop entry 23 but present in entry 49. An extra
                // note is then appended to the value.
                bool ba = (!c.GtHop.TryGetValue(23, out var l10) || !l10.ContainsKey(Resources.UiText.Nb()))
                    && c.GtHop.TryGetValue(49, out l10)
                    && l10.ContainsKey(Resources.UiText.Nb());
                l7 = UnitConverter.ConvertUnit(l9, Resources.UiText.qR()).ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) + (ba
                    ? Localization.Translate(Resources.UiText.apk(), Resources.UiText.apL())
                    : Resources.UiText.Empty2());
            } else if (c.Gt.TryGetValue(Resources.UiText.NB(), out l9)) {
                l7 = UnitConverter.ConvertUnit(l9, Resources.UiText.qR()).ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) + Localization.Translate(Resources.UiText.apl(), Resources.UiText.apM());
            }

            if (c.Gt.TryGetValue(Resources.UiText.Na(), out double l11)) {
                l8 = l11.ToString(Resources.UiText.apK(), CultureInfo.InvariantCulture) + Resources.UiText.anU();
            }

            // l12 labels, l13 values and l18 status texts are index-aligned and must each hold
            // SO_DONG entries. Index 6 is the calibration row.
            string[] l12 = new[] {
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
            string[] l13 = new[] {
                l1,
                c.Vin,
                GetVehicleCategory(c.DauXuong) ?? GetEngineDescription(c.Vin),
                c.SoMay,
                c.MaEcm,
                GetSoftwareCalibrationId(c),
                l6,
                c.HopSo,
                l7,
                l8
            };
            string l14 = Resources.UiText.Gy();
            string l15 = Localization.Translate(Resources.UiText.apr(), Resources.UiText.apS());
            string l16 = GetStatusMessage(c, 0, 65259, l14, d);
            string l17 = d
                ? Localization.Translate(Resources.UiText.apt(), Resources.UiText.apU())
                : Localization.Translate(Resources.UiText.aps(), Resources.UiText.apT());
            // Rows 2, 3, 4 and 6 share one status message. Rows 5, 7 and 9 each query a different
            // number or address.
            string[] l18 = new[] {
                l17,
                l17,
                l16,
                l16,
                l16,
                GetStatusMessage(c, 0, 65242, l14, d),
                l16,
                GetStatusMessage(c, 3, 65259, l15, d),
                d
                    ? Localization.Translate(Resources.UiText.apv(), Resources.UiText.apW())
                    : Localization.Translate(Resources.UiText.apu(), Resources.UiText.apV()),
                GetStatusMessage(c, 0, 65253, l14, d)
            };
            ReportRow[] l19 = new ReportRow[SO_DONG];
            for (int z = 0; z < SO_DONG; z++) {
                l19[z] = new ReportRow {
                    Nhan = l12[z],
                    GiaTri = l13[z],
                    LyDo = l18[z],
                    LaMelviRo = z == 6 && DiagnosticTextReader.ContainsStandaloneToken(c.CalibrationDescription)
                };
            }

            return l19;
        }
    }
}
