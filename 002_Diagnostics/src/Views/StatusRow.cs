using System.Runtime.CompilerServices;
using App.Session;
using Diagnostics;

namespace Views
{
    /// <summary>
    /// Mot dong trang thai trong bang.
    /// </summary>
    internal sealed class StatusRow : NotifyPropertyChangedBase
    {
        public Dial Hinh { get; }
        public string Name { get; }

        public ActiveState Status { get { return _tt; } }

        public LampColor Level { get { return _muc; } }
        public bool Nhay { get { return _nhay; } }

        /// <summary>
        /// Setting Text directly notifies but leaves PhienBan unchanged; only Update bumps it.
        /// </summary>
        public string Text { get { return _chu; } set { SetField(ref _chu, value, Resources.UiText.BnM()); } }

        public int PhienBan { get; private set; }

        private bool _nhay;
        private ActiveState _tt = ActiveState.KhongCo;
        private LampColor _muc = LampColor.Vang;
        private string _chu = Resources.UiText.Empty2();

        public StatusRow(Dial o, string t)
        {
            Hinh = o;
            Name = t;
        }

        public void Update(ActiveState tt, LampColor muc, string chu, bool nhay)
        {
            // A single | makes all four setters run, and each one notifies. PhienBan rises at most
            // once per call, and only if something changed.
            if (SetField(ref _tt, tt, Resources.UiText.Bnm()) | SetField(ref _muc, muc, Resources.UiText.BnN()) | SetField(ref _nhay, nhay, Resources.UiText.Bnn()) | SetField(ref _chu, chu ?? Resources.UiText.Empty2(), Resources.UiText.BnM())) PhienBan++;
        }
    }
}
