using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using FlashTool;
using UiText = Resources.UiText;

namespace App.Session
{
    /// <summary>Progress of one step of a test sequence.</summary>
    internal enum StepState { ChoLam, DangLam, Dat, BoQua }

    /// <summary>Which test a step belongs to.</summary>
    internal enum StepMode { Ca, Duong, Xuong }

    /// <summary>What EvaluateStep tells the operator.</summary>
    internal sealed class StepResult
    {
        public string Chu;
        public bool Tot;
    }

    /// <summary>
    /// "signal op threshold". The threshold is Value, or, when Ref names another signal, that
    /// signal's value plus Value. Operators: ">=" (also UiText.aLu) and "&lt;=" (also UiText.aLV),
    /// "&gt;" and "&lt;".
    /// </summary>
    internal sealed class Condition
    {
        public string Name, Operator, Ref;
        public double Value;

        public double ResolveThreshold(Dictionary<string, double> gt)
        {
            if (string.IsNullOrEmpty(Ref)) return Value;
            return gt != null && gt.TryGetValue(Ref, out double r) ? r + Value : double.NaN;
        }

        internal static bool IsKnownOperator(string op) => Compare(0, op, 0).HasValue;

        private static bool? Compare(double v, string op, double t)
        {
            if (op == ">=" || op == UiText.aLu()) return v >= t;
            if (op == "<=" || op == UiText.aLV()) return v <= t;
            if (op == ">") return v > t;
            if (op == "<") return v < t;
            return null;
        }

        internal bool IsLowerBound => Operator == ">=" || Operator == ">" || Operator == UiText.aLu();

        /// <summary>False when the signal or the reference is missing.</summary>
        public bool Evaluate(Dictionary<string, double> gt)
        {
            if (gt == null || Name == null || !gt.TryGetValue(Name, out double v)) return false;
            double t = ResolveThreshold(gt);
            return !double.IsNaN(t) && Compare(v, Operator, t) == true;
        }
    }

    /// <summary>Statistics of one signal over the time a step's conditions held, with its limits.</summary>
    internal sealed class Measurement
    {
        public string Name, Nhan;
        /// <summary>Limits; NaN when there is none.</summary>
        public double Min = double.NaN, Max = double.NaN;
        public long Count;
        public double DoMin = double.NaN, DoMax = double.NaN;
        private double _sum;

        public double Average => Count == 0 ? double.NaN : _sum / Count;

        public void Add(double v)
        {
            if (Count == 0 || v < DoMin) DoMin = v;
            if (Count == 0 || v > DoMax) DoMax = v;
            _sum += v;
            Count++;
        }

        public void Clear() { Count = 0; _sum = 0; DoMin = DoMax = double.NaN; }

        /// <summary>1 when the average is within the limits, 0 when outside, -1 with no limits or no data.</summary>
        public int Evaluate()
        {
            if (Count == 0 || (double.IsNaN(Min) && double.IsNaN(Max))) return -1;
            double a = Average;
            return (!double.IsNaN(Min) && a < Min) || (!double.IsNaN(Max) && a > Max) ? 0 : 1;
        }
    }

    /// <summary>
    /// One step: the operator brings the vehicle into the state the wait conditions describe and
    /// holds it GiuGiay seconds (TichGiay counts the time they held). Times are session seconds;
    /// -1 means not started / not ended.
    /// </summary>
    internal sealed class Step
    {
        public string Name = UiText.Empty2(), HuongDan = UiText.Empty2();
        public StepMode Mode;
        public StepState State;
        public double GiuGiay, TichGiay, BatDauGiay = -1, KetThucGiay = -1;
        public bool CanSkip = true, ClearsOnEnd;
        public string ClearedBy, Reason;
        public List<Condition> WaitConditions = new List<Condition>();
        public List<Measurement> Kiem = new List<Measurement>();

        /// <summary>The engine-speed range the wait conditions ask for; NaN for an open side.</summary>
        public bool TryGetThresholdsWith(out double tu, out double den, Dictionary<string, double> gt)
        {
            tu = den = double.NaN;
            foreach (Condition c in WaitConditions)
            {
                if (c.Name != UiText.Ni()) continue;
                double t = c.ResolveThreshold(gt);
                if (double.IsNaN(t)) continue;
                if (c.IsLowerBound) tu = double.IsNaN(tu) ? t : Math.Max(tu, t);
                else den = double.IsNaN(den) ? t : Math.Min(den, t);
            }
            return !double.IsNaN(tu) || !double.IsNaN(den);
        }

        internal void Reset(double giay)
        {
            State = StepState.DangLam;
            BatDauGiay = giay; KetThucGiay = -1; TichGiay = 0;
            ClearedBy = Reason = null;
            foreach (Measurement m in Kiem) m.Clear();
        }

        internal Step Copy()
        {
            var s = (Step)MemberwiseClone();
            s.WaitConditions = new List<Condition>(WaitConditions);
            s.Kiem = new List<Measurement>();
            foreach (Measurement m in Kiem) s.Kiem.Add(new Measurement { Name = m.Name, Nhan = m.Nhan, Min = m.Min, Max = m.Max });
            return s;
        }
    }

    /// <summary>
    /// A test sequence (scenario), read from a JSON file or the built-in default:
    /// {"name":..,"steps":[{"name":..,"guide":..,"mode":"road"|"shop"|"",
    /// "hold":s,"canSkip":b,"clearsOnEnd":b,"wait":[{"signal":..,"op":..,"value":n,"ref":..}],
    /// "measure":[{"signal":..,"label":..,"min":n,"max":n}]}]}. CanhBaoNap lists what the load
    /// could not use (unknown signal or operator); such a condition or measurement is left out.
    /// </summary>
    internal sealed class Sequence
    {
        public string Name = UiText.Empty2();
        public List<Step> Buoc = new List<Step>();
        public List<string> CanhBaoNap = new List<string>();

        public static Sequence Load(string path)
        {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = doc.RootElement;
                var seq = new Sequence { Name = Text(root, "name") ?? Path.GetFileNameWithoutExtension(path) };
                if (!root.TryGetProperty("steps", out JsonElement steps) || steps.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("steps");
                foreach (JsonElement e in steps.EnumerateArray())
                {
                    var step = new Step
                    {
                        Name = Text(e, "name") ?? UiText.Empty2(),
                        HuongDan = Text(e, "guide") ?? UiText.Empty2(),
                        GiuGiay = Number(e, "hold", 0),
                        CanSkip = !e.TryGetProperty("canSkip", out JsonElement cs) || cs.ValueKind != JsonValueKind.False,
                        ClearsOnEnd = e.TryGetProperty("clearsOnEnd", out JsonElement ce) && ce.ValueKind == JsonValueKind.True,
                    };
                    string mode = Text(e, "mode");
                    step.Mode = mode == "road" ? StepMode.Duong : mode == "shop" ? StepMode.Xuong : StepMode.Ca;
                    if (e.TryGetProperty("wait", out JsonElement wait))
                        foreach (JsonElement w in wait.EnumerateArray())
                        {
                            var c = new Condition { Name = Text(w, "signal"), Operator = Text(w, "op"), Ref = Text(w, "ref"), Value = Number(w, "value", 0) };
                            if (seq.Check(step, c.Name) && seq.Check(step, c.Ref ?? c.Name) && (Condition.IsKnownOperator(c.Operator) || seq.Warn(step, c.Operator)))
                                step.WaitConditions.Add(c);
                        }
                    if (e.TryGetProperty("measure", out JsonElement measure))
                        foreach (JsonElement m in measure.EnumerateArray())
                        {
                            var k = new Measurement { Name = Text(m, "signal"), Min = Number(m, "min", double.NaN), Max = Number(m, "max", double.NaN) };
                            k.Nhan = Text(m, "label") ?? k.Name;
                            if (seq.Check(step, k.Name)) step.Kiem.Add(k);
                        }
                    seq.Buoc.Add(step);
                }
                return seq;
            }
        }

        private static string Text(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static double Number(JsonElement e, string key, double missing) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : missing;

        private bool Warn(Step step, string what)
        {
            CanhBaoNap.Add(step.Name + ": " + what);
            return false;
        }

        private bool Check(Step step, string signal)
        {
            foreach (SignalDefinition[] g in ParameterTables.ParameterGroups.Values)
                foreach (SignalDefinition d in g)
                    if (d.Name == signal) return true;
            return Warn(step, signal ?? "?");
        }

        /// <summary>The steps of this test (road or shop) plus the common ones; the name gets the mode's suffix.</summary>
        public Sequence FilterForMode(bool testDuong)
        {
            var s = new Sequence
            {
                Name = Name + (testDuong ? Localization.Translate(UiText.aLY(), UiText.aLy()) : Localization.Translate(UiText.aLX(), UiText.aLx())),
                CanhBaoNap = new List<string>(CanhBaoNap),
            };
            foreach (Step b in Buoc)
                if (b.Mode == StepMode.Ca || b.Mode == (testDuong ? StepMode.Duong : StepMode.Xuong)) s.Buoc.Add(b.Copy());
            return s;
        }

        private static Condition C(string name, string op, double value) => new Condition { Name = name, Operator = op, Value = value };

        private static Measurement M(string name, double min, double max) =>
            new Measurement { Name = name, Nhan = name, Min = min, Max = max };

        /// <summary>
        /// The built-in check: warm-up, idle, high idle, a loaded run on the road, then a return to
        /// idle that ends with clearing the fault memory. Limits are in the bus units (rpm, kPa, °C).
        /// </summary>
        public static Sequence LoadDefault()
        {
            string rpm = UiText.Ni(), coolant = UiText.QM(), oil = UiText.Qr(), boost = UiText.QU(), speed = UiText.qd(), load = UiText.Qi();
            var s = new Sequence { Name = Localization.Translate("Kiểm tra động cơ", "Engine check") };
            s.Buoc.Add(new Step
            {
                Name = Localization.Translate("Hâm nóng", "Warm-up"),
                HuongDan = Localization.Translate("Nổ máy chạy không tải đến khi nước làm mát đạt 60 °C.", "Run at idle until the coolant reaches 60 °C."),
                GiuGiay = 5,
                WaitConditions = { C(rpm, ">=", 500), C(coolant, ">=", 60) },
                Kiem = { M(coolant, double.NaN, 105) },
            });
            s.Buoc.Add(new Step
            {
                Name = Localization.Translate("Không tải", "Idle"),
                HuongDan = Localization.Translate("Giữ máy ở không tải.", "Hold the engine at idle."),
                GiuGiay = 10,
                WaitConditions = { C(rpm, ">=", 550), C(rpm, "<=", 900) },
                Kiem = { M(rpm, 550, 900), M(oil, 70, double.NaN) },
            });
            s.Buoc.Add(new Step
            {
                Name = Localization.Translate("Ga cao", "High idle"),
                HuongDan = Localization.Translate("Đạp ga giữ trên 1800 vòng/phút.", "Hold the engine above 1800 rpm."),
                GiuGiay = 5,
                Mode = StepMode.Xuong,
                WaitConditions = { C(rpm, ">=", 1800) },
                Kiem = { M(oil, 200, double.NaN), M(coolant, double.NaN, 105) },
            });
            s.Buoc.Add(new Step
            {
                Name = Localization.Translate("Chạy có tải", "Loaded run"),
                HuongDan = Localization.Translate("Chạy trên 50 km/h với tải trên 80 %.", "Drive above 50 km/h with more than 80 % load."),
                GiuGiay = 20,
                Mode = StepMode.Duong,
                WaitConditions = { C(speed, ">=", 50), C(load, ">=", 80) },
                Kiem = { M(boost, 100, double.NaN), M(coolant, double.NaN, 105), M(oil, 200, double.NaN) },
            });
            s.Buoc.Add(new Step
            {
                Name = Localization.Translate("Kết thúc", "Finish"),
                HuongDan = Localization.Translate("Về không tải; bộ nhớ lỗi sẽ được xóa.", "Return to idle; the fault memory is then cleared."),
                GiuGiay = 3,
                ClearsOnEnd = true,
                WaitConditions = { C(rpm, "<=", 900) },
            });
            return s;
        }
    }

    /// <summary>
    /// Runs a sequence against the session's snapshots. Update is called with the session time and
    /// the values: the current step's time accumulates while all its wait conditions hold (its
    /// measurements sample then), and the step passes once it reaches the hold time. A step that
    /// clears on end raises CanKhoiDongXoa and waits in DangXoa until the session reports the
    /// clear (CompleteClear) or gives it up (AbortClear).
    /// </summary>
    internal sealed class SequenceRunner
    {
        public Sequence Script { get; }
        public int Index { get; private set; }
        public bool DangXoa { get; private set; }
        public bool CanKhoiDongXoa { get; set; }
        /// <summary>A message for the session log; the reader sets it back to null.</summary>
        public string ThongBao { get; set; }
        private double _last = double.NaN;

        public SequenceRunner(Sequence script)
        {
            Script = script;
            Index = 0;
        }

        public bool Xong => Index >= Script.Buoc.Count;

        public Step BuocHienTai => Xong ? null : Script.Buoc[Index];

        /// <summary>Number of steps passed.</summary>
        public int PassedCount()
        {
            int n = 0;
            foreach (Step s in Script.Buoc) if (s.State == StepState.Dat) n++;
            return n;
        }

        public void Update(double giay, Dictionary<string, double> gt)
        {
            double dt = double.IsNaN(_last) || giay < _last ? 0 : giay - _last;
            _last = giay;
            Step s = BuocHienTai;
            if (s == null || DangXoa) return;
            if (s.State != StepState.DangLam) { s.Reset(giay); return; }
            foreach (Condition c in s.WaitConditions) if (!c.Evaluate(gt)) return;
            s.TichGiay += dt;
            foreach (Measurement m in s.Kiem) if (gt.TryGetValue(m.Name, out double v)) m.Add(v);
            if (s.TichGiay < s.GiuGiay) return;
            s.State = StepState.Dat;
            s.KetThucGiay = giay;
            ThongBao = s.Name;
            if (s.ClearsOnEnd) { DangXoa = true; CanKhoiDongXoa = true; }
            else Next(giay);
        }

        public void Skip(double giay)
        {
            Step s = BuocHienTai;
            if (s == null || !s.CanSkip) return;
            s.State = StepState.BoQua;
            s.KetThucGiay = giay;
            DangXoa = CanKhoiDongXoa = false;
            ThongBao = s.Name;
            Next(giay);
        }

        public void Restart(double giay)
        {
            Step s = BuocHienTai;
            if (s == null) return;
            DangXoa = CanKhoiDongXoa = false;
            s.Reset(giay);
        }

        public void CompleteClear(double giay, string ketLuan)
        {
            Step s = BuocHienTai;
            if (s == null) return;
            s.ClearedBy = ketLuan;
            DangXoa = false;
            Next(giay);
        }

        public void AbortClear(double giay, string lyDo)
        {
            Step s = BuocHienTai;
            if (s == null) return;
            s.Reason = lyDo;
            DangXoa = false;
            Next(giay);
        }

        private void Next(double giay)
        {
            Index++;
            if (BuocHienTai != null) BuocHienTai.Reset(giay);
        }
    }
}
