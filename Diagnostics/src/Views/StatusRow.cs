/*
 * Holds one status row: Update sets the state, colour, blink flag and text through SetField, each
 * raising its own PropertyChanged. PhienBan is bumped once when any of them changed.
 */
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
        public SystemKind Hinh { get; }
        public string Name { get; }

        public ItemState Status { get { return _tt; } }

        public ItemColor Level { get { return _muc; } }
        public bool Nhay { get { return _nhay; } }

        public string Text { get { return _chu; } set { SetField(ref _chu, value, Resources.UiText.BnM()); } }

        public int PhienBan { get; private set; }

        private bool _nhay;
        private ItemState _tt = ItemState.KhongCo;
        private ItemColor _muc = ItemColor.Vang;
        private string _chu = Resources.UiText.Empty2();

        public StatusRow(SystemKind o, string t)
        {
            Hinh = o;
            Name = t;
        }

        public void Update(ItemState tt, ItemColor muc, string chu, bool nhay)
        {
            // The non-short-circuit | makes all four SetField calls run; with || a change in the
            // first would skip the rest. A null chu becomes empty text.
            if (SetField(ref _tt, tt, Resources.UiText.Bnm()) | SetField(ref _muc, muc, Resources.UiText.BnN()) | SetField(ref _nhay, nhay, Resources.UiText.Bnn()) | SetField(ref _chu, chu ?? Resources.UiText.Empty2(), Resources.UiText.BnM())) PhienBan++;
        }
    }
}
