/*
 * Holds the dashboard's display state and rebuilds it from each BattleReport snapshot. The
 * constructor fills the dial rows, six needles and two gauge groups once, and Apply then updates
 * those objects in place. The measurement section, the entry list and the fault summary are
 * different: each gets a string key, and its content is replaced and its PhienBan counter raised
 * only when that key changes. Readers can compare the counters to know when to redraw. Apply also
 * rewrites the fault counts, the fault line and the two title lines on every call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Session;
using FlashTool;
using Rendering;
using Views;

namespace Diagnostics;

/// <summary>
/// Trạng thái bảng đồng hồ: đèn, kim, ô và dòng lỗi dựng lại từ mỗi snapshot. Các PhienBan* chỉ tăng khi khóa đổi.
/// </summary>
internal sealed class DashboardState
{
    /// <summary>
    /// Replaced in Apply only when the fault key changes, together with a rise in PhienBanMa.
    /// </summary>
    public FaultSummary DongMa = new FaultSummary();
    /// <summary>
    /// Assigned only in Apply, when the measurement key changes.
    /// </summary>
    public MeasurementSet Section;
    /// <summary>Đèn cache.</summary>
    public readonly List<StatusRow> Dials = new System.Collections.Generic.List<StatusRow>(14);
    /// <summary>
    /// Holds items whose Nhom is 0; SecondaryGauges holds every other item flagged HienTrenTapLo.
    /// </summary>
    public readonly List<MetricItem> PrimaryGauges = new List<MetricItem>();
    public readonly List<MetricItem> SecondaryGauges = new List<MetricItem>();
    /// <summary>Kim đồng hồ cached.</summary>
    public readonly List<Needle> Needles = new System.Collections.Generic.List<Needle>(6);
    /// <summary>
    /// Apply swaps in a new list instead of mutating this one, so a list a reader already holds
    /// does not change under it.
    /// </summary>
    public List<LoadoutSlot> Entries = new List<LoadoutSlot>();
    /// <summary>Số lỗi đang active.</summary>
    public int SoActive;
    /// <summary>Số lỗi đã lưu.</summary>
    public int SoStored;
    public string DongLoi = string.Empty;
    /// <summary>
    /// Rises each time Entries is replaced; PhienBanMuc and PhienBanMa do the same for Section and
    /// DongMa.
    /// </summary>
    public int PhienBanHop;

    public int PhienBanMuc;

    public int PhienBanMa;

    public string Title = Resources.UiText.Empty2();
    /// <summary>Dòng phụ dưới Title.</summary>
    public string XeChiTiet = Resources.UiText.Empty2();

    private readonly InspectionRules _o = new InspectionRules();
    /// <summary>
    /// The last key seen for each part; the first Apply counts as a change unless its key equals
    /// this initial value.
    /// </summary>
    private string _khoaHop = Resources.UiText.Empty2();
    private string _khoaMa = Resources.UiText.Empty2();
    private string _khoaMuc = Resources.UiText.Empty2();

    public DashboardState()
    {
        // One row per kind, in DisplayOrder order; FindDial looks rows up by kind in this list.
        foreach (var h in StatusBuilder.DisplayOrder)
            Dials.Add(new StatusRow(h, StatusBuilder.GetSystemSummary(h)));
        // The needle keys chosen here are the ones UpdateNeedles tests for its special cases.
        Needles.Add(new Needle(Resources.UiText.QM(), Resources.UiText.Beo(), Resources.UiText.WG(), AxisPresets.CreateWideAxis()));
        Needles.Add(new Needle(Resources.UiText.Qr(), Resources.UiText.BeP(), Resources.UiText.QQ(), AxisPresets.CreateHighRangeAxis()));
        Needles.Add(new Needle(Resources.UiText.Ni(), Resources.UiText.Bep(), Resources.UiText.Qg(), AxisPresets.CreateSpeedAxis(), Resources.UiText.vV()));
        Needles.Add(new Needle(Resources.UiText.qd(), Resources.UiText.BeQ(), Resources.UiText.qE(), AxisPresets.CreateFlowAxis()));
        Needles.Add(new Needle(Resources.UiText.QU(), Resources.UiText.Beq(), Resources.UiText.QQ(), AxisPresets.CreatePressureAxis()));
        Needles.Add(new Needle(Resources.UiText.qF(), Resources.UiText.BeR(), Resources.UiText.YZ(), AxisPresets.CreateTemperatureAxis()));
        foreach (var lo in InspectionRules.InspectionItems)
        {
            if (!lo.HienTrenTapLo) continue;
            (lo.Nhom == 0 ? PrimaryGauges : SecondaryGauges).Add(new MetricItem(lo.Key, lo.NhanEn, lo));
        }
    }

    /// <summary>Kim theo khóa — null nếu không có.</summary>
    public Needle FindNeedle(string khoa)
    {
        // Linear search that returns the first needle whose key matches.
        foreach (var c in Needles)
            if (c.Key == khoa)
                return c;
        return null;
    }

    /// <summary>Đèn theo hình — null nếu không có.</summary>
    public StatusRow FindDial(SystemKind hinh)
    {
        foreach (var d in Dials)
            if (d.Hinh == hinh)
                return d;
        return null;
    }

    /// <summary>Cập nhật toàn bộ trạng thái từ một snapshot.</summary>
    public void Apply(BattleReport mon, SequenceRunner he = null)
    {
        // A null snapshot leaves all state untouched.
        if (mon == null) return;
        foreach (var e in StatusBuilder.BuildStatusItems(mon))
            this.FindDial(e.Hinh).Update(e.Tt, e.Muc, e.Chu, e.Nhay);
        UpdateNeedles(mon, Needles, he);
        foreach (var c in PrimaryGauges)
            c.ApplyUpdate(_o.EvaluateResult(mon, c.Key, c.Format.UnitSymbol));
        foreach (var c in SecondaryGauges)
            c.ApplyUpdate(_o.EvaluateResult(mon, c.Key, c.Format.UnitSymbol));
        var muc = MeasurementMapper.MapMeasurement(mon);
        var def = this.FindDial(SystemKind.Def);
        // The key joins every measurement field plus the DEF dial's status and blink flag with a
        // separator, so a change in any of them replaces Section.
        var khoaMuc = muc.Nl + Resources.UiText.ah() + muc.CoNl + Resources.UiText.ah() + muc.Nguon + Resources.UiText.ah() + muc.Def + Resources.UiText.ah() + muc.CoDef + Resources.UiText.ah() + muc.NongDo + Resources.UiText.ah() + muc.CoNongDo + Resources.UiText.ah() + muc.NhietDef + Resources.UiText.ah() + muc.CoNhiet + Resources.UiText.ah() + def.Status + Resources.UiText.ah() + def.Nhay;
        if (khoaMuc != _khoaMuc)
        {
            _khoaMuc = khoaMuc;
            Section = muc;
            PhienBanMuc++;
        }
        // The key is the entry keys, each followed by ';'. Reordering the same keys gives a new
        // key, but changed content under unchanged keys does not.
        var hop = ReportBuilder.BuildEntries(mon);
        var sb = new System.Text.StringBuilder();
        foreach (var h in hop)
            sb.Append(h.Key).Append(';');
        var khoaHop = sb.ToString();
        if (khoaHop != _khoaHop)
        {
            _khoaHop = khoaHop;
            Entries = hop;
            PhienBanHop++;
        }
        var khoaMa = FaultReporter.BuildFaultKey(mon);
        if (khoaMa != _khoaMa)
        {
            _khoaMa = khoaMa;
            DongMa = FaultReporter.SummarizeFaults(mon);
            PhienBanMa++;
        }
        SoActive = mon.DsLoi.Count;
        SoStored = mon.DsLoiCu.Count;
        // Example: 0 active and 2 stored gives the stored-only text with 2; 0 and 0 gives a fixed
        // text; 3 active and 2 stored gives both counts.
        DongLoi = SoActive == 0
            ? (SoStored > 0 ? Resources.UiText.BeT() + SoStored.ToString() + Resources.UiText.aVb() : Resources.UiText.Bes())
            : SoActive.ToString() + Resources.UiText.Ber() + SoStored.ToString() + Resources.UiText.BeS();
        BuildTitle(mon, out Title, out XeChiTiet);
    }

    /// <summary>Cập nhật giá trị, báo động và vùng của từng kim.</summary>
    public static void UpdateNeedles(BattleReport mon, IEnumerable<Needle> kims, SequenceRunner he)
    {
        foreach (var kim in kims)
        {
            // A missing value sets the reading to 0 and marks it invalid.
            bool co = mon.Gt.TryGetValue(kim.Key, out double gt);
            // This needle's raw value is divided by 1000 instead of going through UnitConverter,
            // so 85000 shows as 85.
            if (kim.Key == Resources.UiText.qF())
                kim.SetReading(co ? gt / 1000d : 0d, co);
            else
                kim.SetReading(co ? UnitConverter.ConvertUnit(gt, kim.UnitSymbol) : 0d, co);
            string lyDo;
            // Only two needles take an alarm level and reason.
            if (kim.Key == Resources.UiText.Qr())
            {
                int muc = AxisPresets.ReadGradeCode(mon, out lyDo);
                kim.SetAlarm(muc, lyDo);
            }
            if (kim.Key == Resources.UiText.QM())
            {
                int muc = AxisPresets.ReadClassCode(mon, out lyDo);
                kim.SetAlarm(muc, lyDo);
            }
            if (kim.Key == Resources.UiText.qd())
                kim.SetLowerBoundValue(AxisPresets.ReadConvertedValue(mon));
            // The range is set only with a runner that is not finished and whose current step
            // yields thresholds; otherwise NaN clears it. Repeated NaN does not raise the needle's
            // version.
            if (kim.Key == Resources.UiText.Ni())
            {
                var buoc = he != null ? he.BuocHienTai : null;
                if (buoc != null && !he.Xong && buoc.TryGetThresholdsWith(out double tu, out double den, mon.Gt))
                    kim.SetRange(tu, den);
                else
                    kim.SetRange(double.NaN, double.NaN);
            }
        }
    }

    /// <summary>Tách tên xe thành dòng chính (hai phần đầu) và dòng phụ (phần còn lại).</summary>
    public static void BuildTitle(BattleReport mon, out string tiTi, out string tenXeChiTiet)
    {
        // Example with separator s: parts A, B, C, D give title "A s B" and detail "C s D".
        var fullName = VehicleReport.BuildVehicleTitle(mon);
        var parts = fullName.Split(new[] { Resources.UiText.nb() }, StringSplitOptions.None);
        if (parts.Length >= 3)
        {
            tiTi = parts[0] + Resources.UiText.nb() + parts[1];
            tenXeChiTiet = string.Join(Resources.UiText.nb(), parts, 2, parts.Length - 2);
            // When the third part is exactly 17 characters long, a fixed prefix goes before the
            // detail line.
            if (parts[2].Length == 17)
                tenXeChiTiet = Resources.UiText.avo() + tenXeChiTiet;
        }
        else
        {
            // With fewer than three parts, the whole name is the title, or a fallback text if it
            // is empty, and the detail line is cleared.
            tiTi = fullName.Length > 0 ? fullName : Resources.UiText.BEj();
            tenXeChiTiet = Resources.UiText.Empty2();
        }
    }
}
