using System;
using App.Session;
using Diagnostics;

namespace Views;

/// <summary>
/// Một kim đồng hồ cached. PhienBan tự +1 khi một giá trị hiển thị đổi (DongHo so version để vẽ lại).
/// </summary>
internal sealed class Needle : NotifyPropertyChangedBase
{
    /// <summary>
    /// Key identifies the needle in DashboardState and in the snapshot's readings.
    /// </summary>
    public string Key;
    /// <summary>Nhãn hiển thị.</summary>
    public string Name;
    /// <summary>Đơn vị SI của giá trị đọc.</summary>
    public string UnitSymbol;
    /// <summary>Cấu hình thước (min/max/vùng).</summary>
    public readonly AxisSettings Spec;

    /// <summary>Giá trị hiện tại.</summary>
    private double _gt;
    /// <summary>Có giá trị.</summary>
    private bool _co;
    /// <summary>Mức báo động.</summary>
    private int _baoDong;
    /// <summary>
    /// Lower bound starts at the axis's VungDoTu and is changed only by SetLowerBoundValue.
    /// </summary>
    private double _doTu;
    public double Value => _gt;
    public bool IsValid => _co;
    public int BaoDong => _baoDong;
    public string LyDoBaoDong => _lyDo;
    public double LowerBound => _doTu;
    public double VungTu => _vungTu;
    public double VungDen => _vungDen;
    /// <summary>Đơn vị hiển thị.</summary>
    public string Unit { get; set; }
    public double Min => Spec.Min;
    public double Max => Spec.Max;

    /// <summary>Số lần giá trị hiển thị đổi; DongHo so để biết vẽ lại.</summary>
    public int PhienBan { get; private set; }

    private string _lyDo = string.Empty;
    /// <summary>
    /// NaN on both ends means no safe range is set.
    /// </summary>
    private double _vungTu = double.NaN, _vungDen = double.NaN;

    /// <summary>
    /// When donVi is null, the display unit falls back to the axis unit.
    /// </summary>
    public Needle(string khoa, string ten, string donViSi, AxisSettings t, string donVi = null)
    {
        Key = khoa;
        Name = ten;
        UnitSymbol = donViSi;
        Spec = t;
        _doTu = t.VungDoTu;
        // Đơn vị hiển thị: mặc định đơn vị thước
        Unit = donVi ?? t.DonVi;
    }

    /// <summary>
    /// PhienBan goes up at most once per call, even when both the value and validity change.
    /// </summary>
    public void SetReading(double value, bool co)
    {
        if (this.SetField(ref _gt, value, "_gt") | this.SetField(ref _co, co, "_co")) PhienBan++; // | (không ||): luôn chạy cả hai
    }

    public void SetAlarm(int mucDo, string lyDo)
    {
        // A null reason is stored as empty, so null and empty never count as a change.
        if (this.SetField(ref _baoDong, mucDo, "_baoDong") | this.SetField(ref _lyDo, lyDo ?? string.Empty, "_lyDo")) PhienBan++;
    }

    public void SetLowerBoundValue(double doTu)
    {
        // NaN never equals NaN, so without this guard every NaN call would bump PhienBan and force
        // a redraw.
        if (double.IsNaN(doTu) && double.IsNaN(_doTu)) return;
        if (doTu != _doTu) { _doTu = doTu; PhienBan++; }
    }

    /// <summary>Đổi vùng an toàn.</summary>
    public void SetRange(double tu, double den)
    {
        // An unchanged range, with NaN matching NaN, returns without bumping PhienBan.
        if ((_vungTu.Equals(tu) || double.IsNaN(_vungTu) && double.IsNaN(tu)) &&
            (_vungDen.Equals(den) || double.IsNaN(_vungDen) && double.IsNaN(den))) return;
        _vungTu = tu; _vungDen = den; PhienBan++;
    }
}
