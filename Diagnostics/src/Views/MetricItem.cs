/*
 * Holds one displayed metric whose text, unit and flags change through ApplyUpdate or SetNumber,
 * each setter going through SetField. The item handles its own PropertyChanged and increments
 * PhienBan for every raised change, so one update can raise it by up to six. Format supplies the
 * number format and unit, and defaults are used when it is null.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using App.Session;
using Diagnostics;

namespace Views
{
    internal sealed class MetricItem : NotifyPropertyChangedBase
    {
        public string Key { get; }
        public string Name { get; }

        public DisplayParameter Format { get; }

        /// <summary>
        /// The property name passed to SetField comes from resources rather than from the caller's
        /// member name.
        /// </summary>
        public string Value { get { return _gt; } set { SetField(ref _gt, value, Resources.UiText.BnO()); } }

        public string Unit { get { return _dv; } set { SetField(ref _dv, value, Resources.UiText.Bno()); } }

        public bool HasValue { get { return _co; } set { SetField(ref _co, value, Resources.UiText.BnP()); } }

        public bool CanhBao { get { return _canhBao; } set { SetField(ref _canhBao, value, Resources.UiText.Bnp()); } }

        public ValueKind Kind { get { return _kieu; } set { SetField(ref _kieu, value, Resources.UiText.BnQ()); } }

        public bool Mono { get { return _mono; } set { SetField(ref _mono, value, Resources.UiText.Bnq()); } }

        public int PhienBan { get; private set; }

        private bool _co;
        private bool _canhBao;
        private string _gt = Resources.UiText.aI();
        private string _dv = Resources.UiText.Empty2();
        private bool _mono = true;
        private ValueKind _kieu = ValueKind.Khong;

        public MetricItem(string k, string t, DisplayParameter d = null)
        {
            Key = k;
            Name = t;
            Format = d;
            PropertyChanged += OnAnyPropertyChanged;
        }

        public void ApplyUpdate(DisplayValue g)
        {
            Kind = g.Kind;
            HasValue = g.Kind != ValueKind.Khong;
            CanhBao = g.CanhBao;
            // Mono is true for every kind except Chu, where it follows g.Mono.
            Mono = g.Kind != ValueKind.Chu || g.Mono;
            if (g.Kind == ValueKind.So)
            {
                // Invariant culture keeps the decimal separator independent of the user's locale.
                Value = g.Number.ToString(Format != null ? Format.DinhDangHien : Resources.UiText.nP(), System.Globalization.CultureInfo.InvariantCulture);
                Unit = Format != null ? Format.DonViHien : Resources.UiText.Empty2();
            }
            else if (g.Kind == ValueKind.Chu)
            {
                Value = g.Text ?? Resources.UiText.Empty2();
                Unit = g.HasUnit && Format != null ? Format.DonViHien : Resources.UiText.Empty2();
            }
            else
            {
                Value = g.Text ?? Resources.UiText.Empty2();
                Unit = Resources.UiText.Empty2();
            }
        }

        public void SetNumber(double so, bool mo, string dd, string dv)
        {
            // When mo is false the kind becomes Trong with an empty value; Unit is taken from dv
            // as given.
            Kind = mo ? ValueKind.So : ValueKind.Trong;
            HasValue = mo;
            Mono = true;
            CanhBao = false;
            Value = mo ? so.ToString(dd, System.Globalization.CultureInfo.InvariantCulture) : Resources.UiText.Empty2();
            Unit = dv;
        }

        private void OnAnyPropertyChanged(object o, PropertyChangedEventArgs e) { PhienBan++; }
    }
}
