/*
 * Connects a SessionRecorder in Runner to the UI. A 100 ms DispatcherTimer calls UpdateFromRunner
 * through ErrorReporter.InvokeSafely, so each tick runs on the UI thread and errors become reports
 * instead of stopping the tick. Each tick copies a snapshot into Reading and advances Meter while
 * connected and unfinished, then fires pulse handlers. Status text lives in TrangThai, and every
 * change, including those from SessionUiBridge, invokes the status handlers.
 */
using Avalonia.Threading;
using System;
using System.IO;
using FlashTool;
using App.Session;
using Rendering;

namespace Diagnostics
{
    internal sealed class SpeedTestSession
    {
        public string TrangThai { get; private set; } = Resources.UiText.Empty2();

        /// <summary>
        /// Starting with empty delegates lets Nhip() and DoiTrangThai() be called without null
        /// checks.
        /// </summary>
        private Action Nhip = delegate { };
        private Action DoiTrangThai = delegate { };
        private readonly DispatcherTimer _t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        private bool _xongTest;
        private SessionUiBridge _uiBuoc;

        public SpeedTestSession()
        {
            _t.Tick += OnTick;
        }

        public static string ThuMucPhien
        {
            get { return Launcher.Args.GetOption(Resources.UiText.BeM(), Path.Combine(AppContext.BaseDirectory, Resources.UiText.Bem())); }
        }

        public void SetStatusWithSpeed(string nguon, double toc) { SetStatus(Resources.UiText.Bel()); }

        public void Start()
        {
            // When CanBridge.DuocChay is false, a status is set and ShowReady is skipped.
            if (!CanBridge.DuocChay) { TrangThai = Resources.UiText.BeN(); DoiTrangThai(); return; }
            ShowReady();
        }

        internal void ShowReady() { SetStatus(Resources.UiText.Bel()); }

        public bool DangSong
        {
            // True only while a runner exists, is running and is not a ChayThu run.
            get { return Runner != null && !Runner.ChayThu && Runner.DangChay; }
        }

        internal void SetStatus(string mo)
        {
            TrangThai = mo ?? Resources.UiText.Empty2();
            DoiTrangThai();
        }

        public void StopTest() { var e = Runner; if (e != null && e.DangChay) e.RequestStop(); }
        public bool NgatTay { get; private set; }

        public void CancelByUser()
        {
            // Runs at most once, since NgatTay stays true, and only for a live run. The status is
            // set before the stop is requested.
            if (!DriverSelector.IsLiveRun(Runner) || NgatTay) return;
            NgatTay = true;
            TrangThai = UiLabels.DangNgat; DoiTrangThai();
            Runner.RequestStop();
        }

        public void Reset()
        {
            var e = Runner; if (e == null || !e.DangChay) return;
            // Blocks the caller for up to 5000 ms while the runner stops.
            e.RequestStop(); e.WaitForStop(5000);
        }

        public ReportResult Result { get; private set; }
        public bool IsConnected { get; private set; }
        public double Speed { get; private set; }

        public int ErrorCount { get; private set; }

        public Sequence Settings { get; private set; }
        public SequenceRunner Meter { get; private set; }
        public BattleReport Reading { get; private set; }
        public string Nguon { get; private set; }
        public SessionRecorder Runner { get; private set; }

        /// <summary>
        /// Combine and Remove return new delegates; removing a handler that was never added leaves
        /// the list unchanged.
        /// </summary>
        public void AddPulseHandler(Action e) { Nhip = (Action)Delegate.Combine(Nhip, e); }
        public void RemovePulseHandler(Action e) { Nhip = (Action)Delegate.Remove(Nhip, e); }
        public void AddStatusHandler(Action e) { DoiTrangThai = (Action)Delegate.Combine(DoiTrangThai, e); }
        public void RemoveStatusHandler(Action e) { DoiTrangThai = (Action)Delegate.Remove(DoiTrangThai, e); }
        public bool DangDong { get; private set; }

        public void Close() { DangDong = true; StopTest(); }

        /// <summary>
        /// -1 means Meter.Xong has not yet been seen.
        /// </summary>
        private double _xongLuc = -1;

        private void UpdateFromRunner()
        {
            if (Runner == null) return;
            var e = Runner.GetSnapshot();
            Reading = e;
            if (IsConnected && !_xongTest && Meter != null && Meter.Index >= 0)
            {
                Meter.Update(e.GiayPhien, e.Gt);
                // Logged, then cleared so the same message is not logged again on the next tick.
                if (Meter.ThongBao != null) { AdapterTools.Log(Resources.UiText.Ben() + Meter.ThongBao); Meter.ThongBao = null; }
                // The bridge is created on first need and reused afterwards.
                if (Meter.CanKhoiDongXoa) { Meter.CanKhoiDongXoa = false; TestRunHelper.ReportProgress(Runner, Meter, _uiBuoc ?? (_uiBuoc = new SessionUiBridge(this))); }
                if (Meter.Xong)
                {
                    // Example: Xong is first seen at GiayPhien 40.0, so _xongLuc becomes 40; at
                    // 42.0 the gap reaches 2 and _xongTest stops further Meter updates.
                    if (_xongLuc < 0) _xongLuc = e.GiayPhien;
                    if (e.GiayPhien - _xongLuc >= 2) _xongTest = true;
                }
            }
            // Fires on every tick while a runner exists, even after the test is done.
            Nhip();
        }

        public double Giay { get { return Reading == null ? 0 : Reading.GiayPhien; } }

        private void OnTick(object sender, EventArgs e) { ErrorReporter.InvokeSafely(UpdateFromRunner, Resources.UiText.BeO()); }

        /// <summary>
        /// Gives TestRunHelper a view: Hint updates the session status, while HintSet and Dismiss
        /// are ignored. CurrentSeconds takes a fresh snapshot on each call.
        /// </summary>
        private sealed class SessionUiBridge : IScanView
        {
            private readonly SpeedTestSession _p;
            public SessionUiBridge(SpeedTestSession p) { _p = p; }
            public bool HintSet { set { } }
            public string Hint { set { _p.TrangThai = value; _p.DoiTrangThai(); } }
            public double CurrentSeconds() { return _p.Runner == null ? 0 : _p.Runner.GetSnapshot().GiayPhien; }
            public void PostToUi(Action d) { Dispatcher.UIThread.Post(d); }
            public void Dismiss() { }
        }
    }
}
