using System.Globalization;
using FlashTool;

namespace App.Session {
    /// <summary>
    /// Holds the fixed table of inspection items and turns a live report into one display value per
    /// item. It also keeps the low-battery latch, so one instance should serve one session.
    /// </summary>
    internal sealed class InspectionRules {
        /// <summary>
        /// Session second at which voltage first came back above the threshold while latched low.
        /// -1 means no recovery timer is running.
        /// </summary>
        private double _acQuyTrenTu = -1;
        private bool _acQuyThap;
        /// <summary>
        /// Order here is display order. The int argument is the group (0 or 1). The two trailing
        /// flags default to false.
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
        /// Positional helper: c is the key, d and e the two labels, f the unit symbol, g the number
        /// format and h the group.
        /// </summary>
        private static DisplayParameter CreateItem(string c, string d, string e, string f, string g, int h, bool i = false, bool j = false) {
            return new DisplayParameter { Key = c, NhanVi = d, NhanEn = e, UnitSymbol = f, DinhDang = g, Nhom = h, ThayKim = i, Them = j };
        }
        /// <summary>
        /// Linear scan with ordinal string equality. Returns the first item whose Key matches, or
        /// null when none does.
        /// </summary>
        public static DisplayParameter FindItem(string c) {
            foreach (DisplayParameter a in InspectionItems) {
                if (a.Key == c) {
                    return a;
                }
            }

            return null;
        }
        /// <summary>
        /// Latching low-voltage flag with hysteresis. A reading below the threshold latches it at
        /// once. It clears only after readings stay at or above the threshold for 15 session
        /// seconds. Example: the voltage recovers at second 100, so this call starts the timer; a
        /// later call at second 115 or after clears the flag. Any dip below the threshold in
        /// between restarts the wait.
        /// </summary>
        public bool UpdateLowVoltage(double c, BattleReport d) {
            // The threshold depends on the MayNo flag: 11.9 when set, 10.5 otherwise.
            double a = d.MayNo ? 11.9 : 10.5;
            if (c < a) {
                _acQuyThap = true;
                // A new dip discards any recovery already in progress.
                _acQuyTrenTu = -1;
            } else if (_acQuyThap) {
                // The first call above the threshold only records the time. Clearing needs a later
                // call, so one good sample never clears the flag.
                if (_acQuyTrenTu < 0) {
                    _acQuyTrenTu = d.GiayPhien;
                } else if ((d.GiayPhien - _acQuyTrenTu) >= 15) {
                    _acQuyThap = false;
                    _acQuyTrenTu = -1;
                }
            }

            return _acQuyThap;
        }
        /// <summary>
        /// Maps an item key d to a display value from the report's Gt readings. Resource values are
        /// not compile-time constants, so each case matches through a when guard. e is the unit and
        /// is read only by the default branch. Whenever no reading is present, the localized
        /// fallback text a is returned.
        /// </summary>
        public DisplayValue EvaluateResult(BattleReport c, string d, string e) {
            string a = Localization.Translate(Resources.UiText.aNI(), Resources.UiText.aNi());
            double b;
            switch (d) {
                case var _ when d == Resources.UiText.QZ():
                    if (c.Gt.TryGetValue(Resources.UiText.QZ(), out b)) {
                        DisplayValue d1 = DisplayValue.FromNumber(b);
                        // Updates the battery latch as a side effect, so the hysteresis advances
                        // only when this item is evaluated.
                        d1.CanhBao = UpdateLowVoltage(b, c);
                        return d1;
                    }

                    return DisplayValue.FromPlain(a);
                case var _ when d == Resources.UiText.aOY(): {
                    bool l1 = c.Gt.TryGetValue(Resources.UiText.qw(), out b);
                    bool l2 = c.Gt.TryGetValue(Resources.UiText.qX(), out double l3);
                    // Pair items show the aI placeholder on a missing side. The fallback text is
                    // used only when both readings are absent.
                    if (!l1 && !l2) {
                        return DisplayValue.FromPlain(a);
                    }

                    string l4 = l1 ? UnitConverter.ConvertUnit(b, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string l5 = Resources.UiText.nb();
                    string l6 = l2 ? UnitConverter.ConvertUnit(l3, Resources.UiText.QQ()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(l4 + l5 + l6, true);
                }
                case var _ when d == Resources.UiText.aOZ(): {
                    bool l7 = c.Gt.TryGetValue(Resources.UiText.qr(), out b);
                    bool l8 = c.Gt.TryGetValue(Resources.UiText.qS(), out double l9);
                    if (!l7 && !l8) {
                        return DisplayValue.FromPlain(a);
                    }

                    string la = l7 ? UnitConverter.ConvertUnit(b, Resources.UiText.qE()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string lb = Resources.UiText.nb();
                    string lc = l8 ? UnitConverter.ConvertUnit(l9, Resources.UiText.qE()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(la + lb + lc, true);
                }
                case var _ when d == Resources.UiText.aOy(): {
                    bool l9 = c.Gt.TryGetValue(Resources.UiText.Na(), out b);
                    bool la = c.Gt.TryGetValue(Resources.UiText.NB(), out double lb);
                    if (!l9 && !la) {
                        return DisplayValue.FromPlain(a);
                    }

                    string l5 = l9 ? b.ToString(Resources.UiText.HG(), CultureInfo.InvariantCulture) + Resources.UiText.anU() : Resources.UiText.aI();
                    string l6 = Resources.UiText.nb();
                    string l7 = la ? UnitConverter.ConvertUnit(lb, Resources.UiText.qR()).ToString(Resources.UiText.HG(), CultureInfo.InvariantCulture) + Resources.UiText.aL() + UnitConverter.NormalizeUnit(Resources.UiText.qR()) : Resources.UiText.aI();
                    return DisplayValue.FromText(l5 + l6 + l7, false);
                }
                case var _ when d == Resources.UiText.aoa(): {
                    bool l5 = c.Gt.TryGetValue(Resources.UiText.QV(), out b);
                    bool l6 = c.Gt.TryGetValue(Resources.UiText.Qv(), out double l7);
                    if (!l5 && !l6) {
                        return DisplayValue.FromPlain(a);
                    }

                    string l8 = l5 ? UnitConverter.ConvertUnit(b, Resources.UiText.QQ()).ToString(UnitConverter.IsMetric ? Resources.UiText.HO() : Resources.UiText.nP()) : Resources.UiText.aI();
                    string l9 = Resources.UiText.nb();
                    string la = l6 ? UnitConverter.ConvertUnit(l7, Resources.UiText.QQ()).ToString(UnitConverter.IsMetric ? Resources.UiText.xK() : Resources.UiText.HO()) : Resources.UiText.aI();
                    return DisplayValue.FromText(l8 + l9 + la, true);
                }
                case var _ when d == Resources.UiText.qg():
                    // Sources are tried in a fixed priority: qh as a plain number, then qH, then
                    // qg. Only then are active faults on SPN 641 or 2795 checked, and the fallback
                    // text comes last.
                    if (c.Gt.TryGetValue(Resources.UiText.qh(), out b)) {
                        return DisplayValue.FromNumber(b);
                    }

                    if (c.Gt.TryGetValue(Resources.UiText.qH(), out b)) {
                        return DisplayValue.FromText(b.ToString(Resources.UiText.nP()) + Resources.UiText.aoe() + Localization.Translate(Resources.UiText.aoF(), Resources.UiText.aof()), false);
                    }

                    if (c.Gt.TryGetValue(Resources.UiText.qg(), out b)) {
                        return DisplayValue.FromText(b.ToString(Resources.UiText.nP()) + Resources.UiText.aoG(), false);
                    }

                    if (HasActiveFault(c, 641) || HasActiveFault(c, 2795)) {
                        return DisplayValue.FromPlain(
                            Localization.Translate(Resources.UiText.aog(), Resources.UiText.aoH()));
                    }

                    return DisplayValue.FromPlain(a);
                case var _ when d == Resources.UiText.aoB(): {
                    if (c.Gt.TryGetValue(Resources.UiText.QS(), out b)) {
                        // In metric mode the reading is multiplied by 4.01463 and given a
                        // different suffix and format. Example: 5 shows as 20.07315 before
                        // formatting.
                        string l5 = UnitConverter.IsMetric ? (b * 4.01463).ToString(Resources.UiText.HO(), CultureInfo.InvariantCulture) + Resources.UiText.aoI() : b.ToString(Resources.UiText.xK(), CultureInfo.InvariantCulture) + Resources.UiText.aoh();
                        return DisplayValue.FromText(l5, false);
                    }

                    return DisplayValue.FromPlain(a);
                }
                case var _ when d == Resources.UiText.aob():
                    // The || short-circuits, so RV is read only when RW is missing, and b then
                    // holds the RV value.
                    if (c.Gt.TryGetValue(Resources.UiText.RW(), out b) || c.Gt.TryGetValue(Resources.UiText.RV(), out b)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(b, Resources.UiText.WG()));
                    }

                    return DisplayValue.FromPlain(a);
                case var _ when d == Resources.UiText.aoC(): {
                    if (c.Gt.TryGetValue(Resources.UiText.qj(), out b)) {
                        double l1 = UnitConverter.ConvertUnit(b, Resources.UiText.QQ());
                        return DisplayValue.FromText(l1.ToString(UnitConverter.IsMetric ? Resources.UiText.xK() : Resources.UiText.HO(), CultureInfo.InvariantCulture), true);
                    }

                    return DisplayValue.FromPlain(a);
                }
                case var _ when d == Resources.UiText.aoc():
                    if (c.Gt.TryGetValue(Resources.UiText.rD(), out b) || c.Gt.TryGetValue(Resources.UiText.rc(), out b)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(b, Resources.UiText.QQ()));
                    }

                    return DisplayValue.FromPlain(a);
                case var _ when d == Resources.UiText.aOz(): {
                    bool l1 = c.Gt.TryGetValue(Resources.UiText.Ry(), out b);
                    bool l2 = c.Gt.TryGetValue(Resources.UiText.RZ(), out double l3);
                    if (!l1 && !l2) {
                        return DisplayValue.FromPlain(a);
                    }

                    return DisplayValue.FromText((l1 ? b.ToString(Resources.UiText.nP()) : Resources.UiText.aI()) + Resources.UiText.nb() + (l2 ? l3.ToString(Resources.UiText.nP()) : Resources.UiText.aI()), true);
                }
                case var _ when d == Resources.UiText.aoD(): {
                    bool l1 = c.Gt.TryGetValue(Resources.UiText.Rv(), out b);
                    bool l2 = c.Gt.TryGetValue(Resources.UiText.Rx(), out double l3);
                    if (!l1 && !l2) {
                        return DisplayValue.FromPlain(a);
                    }

                    string l6 = l1 ? UnitConverter.ConvertUnit(b, Resources.UiText.WG()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    string l7 = Resources.UiText.nb();
                    string l8 = l2 ? UnitConverter.ConvertUnit(l3, Resources.UiText.WG()).ToString(Resources.UiText.nP()) : Resources.UiText.aI();
                    return DisplayValue.FromText(l6 + l7 + l8, true);
                }
                case var _ when d == Resources.UiText.aoE(): {
                    bool l1 = c.Gt.TryGetValue(Resources.UiText.RD(), out b);
                    bool l2 = c.Gt.TryGetValue(Resources.UiText.RE(), out double l3);
                    if (!l1 && !l2) {
                        return DisplayValue.FromPlain(a);
                    }

                    // The percentage is shown only when both readings exist and b is at least 20,
                    // which keeps the divisor well away from zero. Example: b = 40 and l3 = 30
                    // gives (40 - 30) / 40 * 100 = 25. If l3 is larger than b the result is
                    // negative.
                    if ((l1 & l2) && b >= 20) {
                        return DisplayValue.FromText(b.ToString(Resources.UiText.nP()) +
                            Resources.UiText.HD() +
                            l3.ToString(Resources.UiText.nP()) +
                            Resources.UiText.aoi() +
                            ((b - l3) / b * 100).ToString(Resources.UiText.nP()) +
                            Resources.UiText.uG(), false);
                    }

                    return DisplayValue.FromText((l1 ? b.ToString(Resources.UiText.nP()) : Resources.UiText.aI()) +
                        Resources.UiText.HD() +
                        (l2 ? l3.ToString(Resources.UiText.nP()) : Resources.UiText.aI()), true);
                }
                case var _ when d == Resources.UiText.aod(): {
                    bool l1 = c.Gt.TryGetValue(Resources.UiText.RF(), out b);
                    bool l2 = c.Gt.TryGetValue(Resources.UiText.ra(), out double l3);
                    if (!l1 && !l2) {
                        return DisplayValue.FromPlain(a);
                    }

                    string l4 = l1 ? UnitConverter.ConvertUnit(b, Resources.UiText.WG()).ToString(Resources.UiText.nP()) + UnitConverter.NormalizeUnit(Resources.UiText.WG()) : Resources.UiText.aI();
                    return DisplayValue.FromText(l4 + Resources.UiText.nb() + (l2 ? l3.ToString(Resources.UiText.HO()) + Resources.UiText.uG() : Resources.UiText.aI()), false);
                }
                case var _ when d == Resources.UiText.aoA(): {
                    string l1 = StatusBuilder.BuildTimeSummary(c);
                    // A null summary means no time data, so the fallback text is shown.
                    if (l1 == null) {
                        return DisplayValue.FromPlain(a);
                    }

                    DisplayValue l2 = DisplayValue.FromText(l1, false);
                    // This text is displayed without the Mono setting, unlike the other FromText
                    // results.
                    l2.Mono = false;
                    return l2;
                }
                default:
                    // Unlisted keys are looked up directly in Gt and converted with the unit e
                    // passed in by the caller.
                    if (c.Gt.TryGetValue(d, out b)) {
                        return DisplayValue.FromNumber(UnitConverter.ConvertUnit(b, e));
                    }

                    return DisplayValue.FromPlain(a);
            }
        }
        /// <summary>
        /// True when any non-SID-based fault code carries SPN d. A null fault list counts as no
        /// fault.
        /// </summary>
        public static bool HasActiveFault(BattleReport c, int d) {
            if (c.DsLoi != null) {
                foreach (FaultCode l1 in c.DsLoi) {
                    if (!l1.IsSidBased && l1.SuspectParameterNumber == d) {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Ranks the faults on SPN d. FMI e scores 2, FMI f or g scores 1, and anything else scores
        /// 0. Returns the highest score, with h describing the first code that reached it; the
        /// strict &gt; keeps the earlier code on a tie. If e equals f, such a code still scores 2.
        /// With no match, or a null list, it returns 0 and h stays Empty2.
        /// </summary>
        public static int GetFaultSeverity(BattleReport c, int d, int e, int f, int g, out string h) {
            int i = 0;
            h = Resources.UiText.Empty2();
            if (c.DsLoi != null) {
                foreach (FaultCode l1 in c.DsLoi) {
                    if (!l1.IsSidBased && l1.SuspectParameterNumber == d) {
                        int l = l1.FailureModeIdentifier == e ? 2 : (l1.FailureModeIdentifier == f || l1.FailureModeIdentifier == g) ? 1 : 0;
                        if (l > i) {
                            i = l;
                            h = Resources.UiText.tU() + d.ToString() + Resources.UiText.bG() + l1.FailureModeIdentifier.ToString();
                        }
                    }
                }
            }

            return i;
        }
    }
}
