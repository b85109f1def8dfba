/*
 * Defines the fixed table of inspection items and turns a BattleReport into display values for
 * them. InspectionItems is built once through CreateItem, and FindItem looks an item up by key.
 * EvaluateResult takes a key, reads one or two entries from the report's Gt map, converts and
 * formats them with UnitConverter, and falls back to a localized text when nothing is present. Its
 * QZ branch calls UpdateLowVoltage, whose two instance fields carry a low-voltage latch from one
 * call to the next, so each EvaluateResult call for that key advances the latch. HasActiveFault
 * and GetFaultSeverity scan the report's DsLoi fault list by SPN and FMI.
 */
using System.Globalization;
using FlashTool;

namespace App.Session {
    internal sealed class InspectionRules {
        /// <summary>
        /// Session second at which the voltage first came back to or above the threshold after a
        /// low reading; -1 means no such time is recorded.
        /// </summary>
        private double _acQuyTrenTu = -1;
        /// <summary>
        /// Latched low-voltage flag. Any reading under the threshold sets it, and UpdateLowVoltage
        /// clears it only after 15 recovered seconds.
        /// </summary>
        private bool _acQuyThap;
        /// <summary>
        /// Fixed table of 21 items, each built by CreateItem from resource texts. The sixth
        /// argument is the group (0 or 1), and the two optional flags become ThayKim and Them.
        /// FindItem searches the table in this order.
        /// </summary>
        public static readonly DisplayParameter[] InspectionItems = new[] {
            CreateItem(Resources.UiText.Qn(), Resources.UiText.aoJ(), Resources.UiText.aoj(), Resources.UiText.WG(), Resources.UiText.nP(), 0),
            CreateItem(Resources.UiText.Qu(), Resources.UiText.aoK(), Resources.UiText.aok(), Resources.UiText.WG(), Resources.UiText.nP(), 0),
            CreateItem(Resources.UiText.Qi(), Resources.UiText.aoL(), Resources.UiText.aJr(), Resources.UiText.an(), Resources.UiText.nP(), 0),
            CreateItem(Resources.UiText.qB(), Resources.UiText.Wx(), Resources.UiText.WY(), Resources.UiText.qb(), Resources.UiText.HO(), 0),
            CreateItem(Resources.UiText.QZ(), Resources.UiText.aol(), Resources.UiText.aoM(), Resources.UiText.Qy(), Resources.UiText.HO(), 0),
            CreateItem(Resources.UiText.aoB(), Resources.UiText.aom(), Resources.UiText.aoN(), Resources.UiText.QQ(), Resources.UiText.xK(), 0, false, true),
            CreateItem(Resources.UiText.aOY(), Resources.UiText.aon(), Resources.UiText.aoO(), Resources.UiText.QQ(), Resources.UiText.nP(), 0, false, true),
            CreateItem(Resources.UiText.aob(), Resources.UiText.aoo(), Resources.UiText.aoP(), Resources.UiText.WG(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.aoc(), Resources.UiText.aop(), Resources.UiText.aoQ(), Resources.UiText.QQ(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.qg(), Resources.UiText.aoq(), Resources.UiText.aoq(), Resources.UiText.an(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.qG(), Resources.UiText.aoR(), Resources.UiText.aor(), Resources.UiText.an(), Resources.UiText.nP(), 1, false, true),
            CreateItem(Resources.UiText.aOz(), Resources.UiText.aoS(), Resources.UiText.aos(), Resources.UiText.an(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.aoD(), Resources.UiText.aoT(), Resources.UiText.aot(), Resources.UiText.WG(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.Rh(), Resources.UiText.aoU(), Resources.UiText.aou(), Resources.UiText.WG(), Resources.UiText.nP(), 1, false, true),
            CreateItem(Resources.UiText.aoE(), Resources.UiText.aoV(), Resources.UiText.aov(), Resources.UiText.Rd(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.aoC(), Resources.UiText.aoW(), Resources.UiText.aow(), Resources.UiText.QQ(), Resources.UiText.HO(), 1),
            CreateItem(Resources.UiText.aoA(), Resources.UiText.aoX(), Resources.UiText.aox(), Resources.UiText.Empty2(), Resources.UiText.nP(), 1),
            CreateItem(Resources.UiText.QM(), Resources.UiText.aoY(), Resources.UiText.aJP(), Resources.UiText.WG(), Resources.UiText.nP(), 0, true),
            CreateItem(Resources.UiText.Qr(), Resources.UiText.aoy(), Resources.UiText.aoZ(), Resources.UiText.QQ(), Resources.UiText.nP(), 0, true),
            CreateItem(Resources.UiText.QU(), Resources.UiText.aoz(), Resources.UiText.aJk(), Resources.UiText.QQ(), Resources.UiText.nP(), 0, true),
            CreateItem(Resources.UiText.qF(), Resources.UiText.aJl(), Resources.UiText.xf(), Resources.UiText.Qg(), Resources.UiText.nP(), 0, true)
        };
        /// <summary>
        /// Positional helper: key is the key, labelVi and labelEn the two labels, unitSymbol the unit symbol, format the number
        /// format and groupId the group.
        /// </summary>
        private static DisplayParameter CreateItem(string key, string labelVi, string labelEn, string unitSymbol, string format, int groupId, bool thayKim = false, bool them = false) {
            // The two flags default to false, so only the items that pass them get ThayKim or Them
            // set.
            return new DisplayParameter { Key = key, NhanVi = labelVi, NhanEn = labelEn, UnitSymbol = unitSymbol, DinhDang = format, Nhom = groupId, ThayKim = thayKim, Them = them };
        }
        /// <summary>
        /// Linear search by exact, case-sensitive string equality. With duplicate keys, the first
        /// entry in table order wins, and an unknown key returns null.
        /// </summary>
        public static DisplayParameter FindItem(string key) {
            foreach (DisplayParameter item in InspectionItems) {
                if (item.Key == key) {
                    return item;
                }
            }

            return null;
        }
        /// <summary>
        /// Applies hysteresis to the voltage and returns the latched flag. The threshold is 11.9
        /// when report.MayNo is set and 10.5 otherwise. A reading under the threshold latches the
        /// flag and clears any recovery time. The first reading at or above it only records
        /// GiayPhien, and the flag clears once a later reading comes 15 or more seconds after that.
        /// Example with threshold 10.5: 10.2 at second 90 sets the flag, 12.0 at 100 records 100,
        /// 12.1 at 114 still returns true, and 12.1 at 115 returns false. A dip below the threshold
        /// at 110 would restart the wait.
        /// </summary>
        public bool UpdateLowVoltage(double voltage, BattleReport report) {
            double threshold = report.MayNo ? 11.9 : 10.5;
            if (voltage < threshold) {
                _acQuyThap = true;
                _acQuyTrenTu = -1;
            } else if (_acQuyThap) {
                if (_acQuyTrenTu < 0) {
                    _acQuyTrenTu = report.GiayPhien;
                } else if ((report.GiayPhien - _acQuyTrenTu) >= 15) {
                    _acQuyThap = false;
                    _acQuyTrenTu = -1;
                }
            }

            return _acQuyThap;
        }
        /// <summary>
        /// Maps an item key to a display value from the report's Gt readings. Resource values are
        /// not compile-time constants, so each case matches through a when guard. unit is the unit and
        /// is read only by the default branch. Whenever no reading is present, the localized
        /// fallback text is returned.
        /// </summary>
        public DisplayValue EvaluateResult(BattleReport report, string key, string unit) {
            // Built once per call and returned by every branch that finds no usable reading.
            string fallback = Localization.Translate(Resources.UiText.aNI(), Resources.UiText.aNi());
            double reading;
            switch (key) {
                // Only this branch updates the voltage latch, so the warning flag depends on how
                // often and in what order this key is evaluated.
                case var _ when key == Resources.UiText.QZ():
                    if (report.Gt.TryGetValue(Resources.UiText.QZ(), out reading)) {
                        DisplayValue result = DisplayValue.FromNumber(reading);
                        result.CanhBao = UpdateLowVoltage(reading, report);
                        return result;
                    }

                    return DisplayValue.FromPlain(fallback);
                // Paired readings: each half is converted and formatted on its own, and a missing
                // half is shown as aI. The fallback is used only when both are missing. Example:
                // qw present and qX missing gives the converted qw text, then nb, then aI.
                case var _ when key == Resources.UiText.aOY(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.qw(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.qX(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? UnitConverter.ConvertUnit(reading, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string separator = Resources.UiText.nb();
                    string otherText = hasOther ? UnitConverter.ConvertUnit(other, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + separator + otherText, true);
                }
                // Same pairing pattern as above, with both halves converted to the qE unit.
                case var _ when key == Resources.UiText.aOZ(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.qr(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.qS(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? UnitConverter.ConvertUnit(reading, Resources.UiText.qE()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string separator = Resources.UiText.nb();
                    string otherText = hasOther ? UnitConverter.ConvertUnit(other, Resources.UiText.qE()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + separator + otherText, true);
                }
                // Unlike the other pairs, the first half is not unit-converted; it is formatted
                // with HG in the invariant culture plus anU. The second half is converted to qR
                // and followed by aL and its normalized unit symbol. This text is passed with
                // false.
                case var _ when key == Resources.UiText.aOy(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.Na(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.NB(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? reading.ToString(Resources.UiText.HG(), CultureInfo.InvariantCulture) + Resources.UiText.anU() : Resources.UiText.aI();
                    string separator = Resources.UiText.nb();
                    string otherText = hasOther ? UnitConverter.ConvertUnit(other, Resources.UiText.qR()).ToString(Resources.UiText.HG(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + separator + otherText, false);
                }
                // The format for each half depends on UnitConverter.IsMetric: metric uses HO then
                // xK, and otherwise nP then HO.
                case var _ when key == Resources.UiText.aoa(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.QV(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.Qv(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? UnitConverter.ConvertUnit(reading, Resources.UiText.QQ()).ToString(UnitConverter.IsMetric ? Resources.UiText.HO() : Resources.UiText.nP()) : Resources.UiText.aI();
                    string separator = Resources.UiText.nb();
                    string otherText = hasOther ? UnitConverter.ConvertUnit(other, Resources.UiText.QQ()).ToString(UnitConverter.IsMetric ? Resources.UiText.xK() : Resources.UiText.HO()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + separator + otherText, true);
                }
                // Tries qh, qH and qg in that order and returns on the first hit, each with its
                // own presentation: qh as a plain number, qH with aoe and a translated suffix, and
                // qg with aoG.
                case var _ when key == Resources.UiText.qg():
                    if (report.Gt.TryGetValue(Resources.UiText.qh(), out reading)) {
                        return DisplayValue.FromNumber(reading);
                    }

                    if (report.Gt.TryGetValue(Resources.UiText.qH(), out reading)) {
                        return DisplayValue.FromText(reading.ToString(Resources.UiText.nP()) + Resources.UiText.aoe() + Localization.Translate(Resources.UiText.aoF(), Resources.UiText.aof()), false);
                    }

                    if (report.Gt.TryGetValue(Resources.UiText.qg(), out reading)) {
                        return DisplayValue.FromText(reading.ToString(Resources.UiText.nP()) + Resources.UiText.aoG(), false);
                    }

                    // When none of the three readings is present, an active fault on SPN 641 or
                    // 2795 selects a translated message instead of the generic fallback.
                    if (HasActiveFault(report, 641) || HasActiveFault(report, 2795)) {
                        return DisplayValue.FromPlain(
                            Localization.Translate(Resources.UiText.aog(), Resources.UiText.aoH()));
                    }

                    return DisplayValue.FromPlain(fallback);
                // The metric branch scales the QS reading by 4.01463 and formats it with HO and
                // aoI. Otherwise the raw reading is formatted with xK and aoh. Both use the
                // invariant culture.
                case var _ when key == Resources.UiText.aoB(): {
                    if (report.Gt.TryGetValue(Resources.UiText.QS(), out reading)) {
                        string text = UnitConverter.IsMetric ? (reading * 4.01463).ToString(Resources.UiText.HO(), CultureInfo.InvariantCulture) + Resources.UiText.aoI() : reading.ToString(Resources.UiText.xK(), CultureInfo.InvariantCulture) + Resources.UiText.aoh();
                        return DisplayValue.FromText(text, false);
                    }

                    return DisplayValue.FromPlain(fallback);
                }
                case var _ when key == Resources.UiText.aob():
                    // The || short-circuits, so RV is read only when RW is missing, and reading then
                    // holds the RV value.
                    if (report.Gt.TryGetValue(Resources.UiText.RW(), out reading) || report.Gt.TryGetValue(Resources.UiText.RV(), out reading)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(reading, Resources.UiText.WG()));
                    }

                    return DisplayValue.FromPlain(fallback);
                // Converted to QQ, formatted with xK when metric and HO otherwise in the invariant
                // culture, and passed with true.
                case var _ when key == Resources.UiText.aoC(): {
                    if (report.Gt.TryGetValue(Resources.UiText.qj(), out reading)) {
                        double converted = UnitConverter.ConvertUnit(reading, Resources.UiText.QQ());
                        return DisplayValue.FromText(converted.ToString(UnitConverter.IsMetric ? Resources.UiText.xK() : Resources.UiText.HO(), CultureInfo.InvariantCulture), true);
                    }

                    return DisplayValue.FromPlain(fallback);
                }
                // Same short-circuit lookup as the aob branch: rD first, and rc only when rD is
                // absent. The value found is converted to QQ.
                case var _ when key == Resources.UiText.aoc():
                    if (report.Gt.TryGetValue(Resources.UiText.rD(), out reading) || report.Gt.TryGetValue(Resources.UiText.rc(), out reading)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(reading, Resources.UiText.QQ()));
                    }

                    return DisplayValue.FromPlain(fallback);
                // Pair without unit conversion; both halves use nP.
                case var _ when key == Resources.UiText.aOz(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.Ry(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.RZ(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    return DisplayValue.FromText((hasReading ? reading.ToString(Resources.UiText.nP()) : Resources.UiText.aI()) + Resources.UiText.nb() + (hasOther ? other.ToString(Resources.UiText.nP()) : Resources.UiText.aI()), true);
                }
                // Pair with both halves converted to WG and formatted with nP.
                case var _ when key == Resources.UiText.aoD(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.Rv(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.Rx(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? UnitConverter.ConvertUnit(reading, Resources.UiText.WG()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string separator = Resources.UiText.nb();
                    string otherText = hasOther ? UnitConverter.ConvertUnit(other, Resources.UiText.WG()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + separator + otherText, true);
                }
                case var _ when key == Resources.UiText.aoE(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.RD(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.RE(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    // The percentage is shown only when both readings exist and reading is at least 20,
                    // which keeps the divisor well away from zero. Example: reading = 40 and other = 30
                    // gives (40 - 30) / 40 * 100 = 25. If other is larger than reading the result is
                    // negative.
                    if ((hasReading & hasOther) && reading >= 20) {
                        return DisplayValue.FromText(reading.ToString(Resources.UiText.nP()) +
                            Resources.UiText.HD() +
                            other.ToString(Resources.UiText.nP()) +
                            Resources.UiText.aoi() +
                            ((reading - other) / reading * 100).ToString(Resources.UiText.nP()) +
                            Resources.UiText.uG(), false);
                    }

                    return DisplayValue.FromText((hasReading ? reading.ToString(Resources.UiText.nP()) : Resources.UiText.aI()) +
                        Resources.UiText.HD() +
                        (hasOther ? other.ToString(Resources.UiText.nP()) : Resources.UiText.aI()), true);
                }
                // Asymmetric pair: the first half is converted to WG and followed by its
                // normalized unit symbol. The second half is formatted with HO and uG, without
                // conversion.
                case var _ when key == Resources.UiText.aod(): {
                    bool hasReading = report.Gt.TryGetValue(Resources.UiText.RF(), out reading);
                    bool hasOther = report.Gt.TryGetValue(Resources.UiText.ra(), out double other);
                    if (!hasReading && !hasOther) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    string readingText = hasReading ? UnitConverter.ConvertUnit(reading, Resources.UiText.WG()).ToString(Resources.UiText.nP()) + UnitConverter.NormalizeUnit(Resources.UiText.WG()) : Resources.UiText.aI();
                    return DisplayValue.FromText(readingText + Resources.UiText.nb() + (hasOther ? other.ToString(Resources.UiText.HO()) + Resources.UiText.uG() : Resources.UiText.aI()), false);
                }
                // A null from StatusBuilder.BuildTimeSummary selects the fallback. Otherwise its
                // text is shown with Mono cleared after FromText.
                case var _ when key == Resources.UiText.aoA(): {
                    string summary = StatusBuilder.BuildTimeSummary(report);
                    if (summary == null) {
                        return DisplayValue.FromPlain(fallback);
                    }

                    DisplayValue result = DisplayValue.FromText(summary, false);
                    result.Mono = false;
                    return result;
                }
                default:
                    // Unlisted keys are looked up directly in Gt and converted with the unit
                    // passed in by the caller.
                    if (report.Gt.TryGetValue(key, out reading)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(reading, unit));
                    }

                    return DisplayValue.FromPlain(fallback);
            }
        }
        /// <summary>
        /// True when any non-SID-based fault code carries SPN spn. A null fault list counts as no
        /// fault.
        /// </summary>
        public static bool HasActiveFault(BattleReport report, int spn) {
            // Returns on the first matching code, so later codes are not examined. SID-based codes
            // never match, whatever their number.
            if (report.DsLoi != null) {
                foreach (FaultCode fault in report.DsLoi) {
                    if (!fault.IsSidBased && fault.SuspectParameterNumber == spn) {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Ranks the faults on SPN spn. FMI strongFmi scores 2, FMI weakFmi or otherWeakFmi scores 1, and anything else scores
        /// 0. Returns the highest score, with detail describing the first code that reached it; the
        /// strict &gt; keeps the earlier code on a tie. If strongFmi equals weakFmi, such a code still scores 2.
        /// With no match, or a null list, it returns 0 and detail stays Empty2.
        /// </summary>
        public static int GetFaultSeverity(BattleReport report, int spn, int strongFmi, int weakFmi, int otherWeakFmi, out string detail) {
            // best starts at 0 and the comparison is strict, so a matching code whose FMI scores 0
            // never changes detail. Example with strongFmi 3, weakFmi 4, otherWeakFmi 5 and codes
            // on spn with FMIs 4, 3, 4: the first gives 1, the second raises it to 2 and sets
            // detail from FMI 3, and the third scores 1 and is ignored, so the result is 2.
            int best = 0;
            detail = Resources.UiText.Empty2();
            if (report.DsLoi != null) {
                foreach (FaultCode fault in report.DsLoi) {
                    if (!fault.IsSidBased && fault.SuspectParameterNumber == spn) {
                        int score = fault.FailureModeIdentifier == strongFmi ? 2 : (fault.FailureModeIdentifier == weakFmi || fault.FailureModeIdentifier == otherWeakFmi) ? 1 : 0;
                        if (score > best) {
                            best = score;
                            // detail joins tU, the SPN, bG and the FMI of the code that set the
                            // current best.
                            detail = Resources.UiText.tU() + spn.ToString() + Resources.UiText.bG() + fault.FailureModeIdentifier.ToString();
                        }
                    }
                }
            }

            return best;
        }
    }
}
