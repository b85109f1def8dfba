/*
 * Bindable row for one step. Every property except Number stores into its backing field through
 * SetField, passing that field's name. Number is a plain auto-property that does not go through
 * SetField.
 */
using App.Session;
using Diagnostics;

namespace Views;

/// <summary>Một dòng bước hiển thị.</summary>
internal sealed class StepInfo : NotifyPropertyChangedBase
{
    /// <summary>Số thứ tự hiển thị.</summary>
    public int Number { get; set; }

    /// <summary>
    /// The string fields start empty rather than null, so bound text has a value before the first
    /// assignment.
    /// </summary>
    private string _ten = string.Empty;
    public string Name
    {
        get => _ten;
        set => this.SetField(ref _ten, value, "_ten");
    }

    private string _tt = string.Empty;
    public string TrangThai
    {
        get => _tt;
        set => this.SetField(ref _tt, value, "_tt");
    }

    private string _chi = string.Empty;
    public string ChiTiet
    {
        get => _chi;
        set => this.SetField(ref _chi, value, "_chi");
    }

    private bool _hien;
    public bool LaHienTai
    {
        get => _hien;
        set => this.SetField(ref _hien, value, "_hien");
    }

    /// <summary>
    /// Starts at StepState's default value until a state is assigned.
    /// </summary>
    private StepState _trang;
    public StepState Trang
    {
        get => _trang;
        set => this.SetField(ref _trang, value, "_trang");
    }

    /// <summary>
    /// TichGiay and GiuGiay start at 0 until they are set.
    /// </summary>
    private double _tich;
    public double TichGiay
    {
        get => _tich;
        set => this.SetField(ref _tich, value, "_tich");
    }

    private double _giu;
    public double GiuGiay
    {
        get => _giu;
        set => this.SetField(ref _giu, value, "_giu");
    }
}
