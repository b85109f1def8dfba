using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using App.Session;
using FlashTool;
using Rendering;
using Views;
using UiText = global::Resources.UiText;

namespace Diagnostics
{
    /// <summary>
    /// The parked regeneration screen (hosted by FlashHostControl), the face of EngineController: it
    /// opens the adapter chosen in the adapter menu as the controller's bus and shows the engine's
    /// identity, state and live values. It holds SessionGate2's regeneration state while it owns the
    /// vehicle (RegenerationSession from connect until the bus is released, RegenerationCritical while
    /// the controller says a cycle may be running) and will not close before the bus is released.
    /// Commands run one at a time off the UI thread; the values are read again every second.
    /// </summary>
    internal sealed class RegenerationForm : Form
    {
        private readonly ScrollablePanel panel = new ScrollablePanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(12, 12) };
        private readonly Label adapter, state, identity, dpf, rpm, speed, brake;
        private readonly Button connect, start, stop, engineOff, disconnect, close;
        private readonly CheckBox confirm = new CheckBox { Text = UiText.RegenConfirm(), AutoSize = true };
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(620, 180) };
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly object gate = new object();
        private readonly List<string> pending = new List<string>();
        private AdapterCanBus bus;
        private EngineController engine;
        private bool busy, polling;

        public RegenerationForm()
        {
            BackColor = ThemeHelper.Background;
            ForeColor = ThemeHelper.Text;
            ClientSize = new Size(680, 520);
            adapter = Row(UiText.Adapter());
            state = Row(UiText.RegenState());
            identity = Row(UiText.RegenIdentity());
            dpf = Row(UiText.RegenDpfActive());
            rpm = Row(UiText.RegenEngineSpeed());
            speed = Row(UiText.RegenVehicleSpeed());
            brake = Row(UiText.RegenParkingBrake());
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            connect = Add(actions, UiLabels.ConnectButton, () => ConnectAsync());
            start = Add(actions, UiText.RegenStart(), () => StartAsync());
            actions.Controls.Add(confirm);
            stop = Add(actions, UiText.RegenStop(), () => StopAsync());
            engineOff = Add(actions, UiText.RegenEngineOff(), () => Run(() => engine.MarkPhysicallyOff()));
            disconnect = Add(actions, UiText.Disconnect(), () => Run(Release));
            close = Add(actions, UiText.Close(), Close);
            table.Controls.Add(actions);
            table.SetColumnSpan(actions, 2);
            table.Controls.Add(log);
            table.SetColumnSpan(log, 2);
            panel.Controls.Add(table);
            Controls.Add(panel);
            poll.Tick += (_, _) => Poll();
            poll.Start();
            ShowState();
        }

        internal EngineController Engine => engine;

        internal bool Confirmed { get => confirm.Checked; set => confirm.Checked = value; }

        internal string IdentityText => identity.Text;

        internal string LogText => log.Text;

        /// <summary>
        /// Takes the vehicle (refused while anyone else holds it), opens the bus and lets the
        /// controller read the engine. A failed connect releases everything it took.
        /// </summary>
        internal Task<bool> ConnectAsync() => Run(() =>
        {
            if (engine != null) return;
            if (!SessionGate2.CheckIdle(out string owner)) throw new InvalidOperationException(owner);
            SessionGate2.RegenerationSession = true;
            try
            {
                bus = AdapterCanBus.OpenSelected();
                engine = new EngineController(bus, Log, v => SessionGate2.RegenerationCritical = v);
                engine.Connect();
            }
            catch
            {
                if (engine != null) { try { Release(); } catch (Exception x) { Log(x.Message); } }
                else ReleaseGate();
                throw;
            }
        });

        /// <summary>Starts a cycle; the controller refuses it unless the confirmation box is ticked.
        /// The box is cleared again, so every start is confirmed on its own.</summary>
        internal Task<bool> StartAsync()
        {
            bool confirmed = confirm.Checked;
            confirm.Checked = false;
            return Run(() => engine.Start(confirmed));
        }

        internal Task<bool> StopAsync() => Run(() => engine.Stop());

        /// <summary>Disconnects the controller (refused while a cycle may run) and frees the vehicle.</summary>
        private void Release()
        {
            if (engine == null) return;
            engine.Disconnect();
            engine = null;
            ReleaseGate();
        }

        private void ReleaseGate()
        {
            bus?.Close();
            bus = null;
            SessionGate2.RegenerationCritical = false;
            SessionGate2.RegenerationSession = false;
        }

        /// <summary>Every second while connected: asks for the values again, reads what came and the status.</summary>
        private void Poll()
        {
            if (busy || polling || engine == null) return;
            polling = true;
            Run(() =>
            {
                if (engine == null) return;
                engine.RequestIdentity();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 300) engine.ReadFrame(20);
                engine.PollStatus();
            }, true);
        }

        /// <summary>
        /// Runs one controller command on a worker, one at a time (a command waits for the poll under
        /// way); the screen is refreshed on the UI thread afterwards and an error goes to the log. The
        /// task says whether the command succeeded. A poll leaves the buttons as they are.
        /// </summary>
        private Task<bool> Run(Action work, bool isPoll = false)
        {
            var done = new TaskCompletionSource<bool>();
            if (busy && !isPoll || IsDisposed) { done.SetResult(false); return done.Task; }
            if (!isPoll) { busy = true; ShowState(); }
            Task.Run(() => { lock (gate) work(); }).ContinueWith(t => Post(() =>
            {
                if (isPoll) polling = false; else busy = false;
                if (t.Exception != null) Log(t.Exception.GetBaseException().Message);
                if (!IsDisposed) ShowState();
                done.SetResult(t.Exception == null);
            }));
            return done.Task;
        }

        private void Post(Action a)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
            else a();
        }

        private void Log(string line)
        {
            lock (pending) pending.Add(line);
        }

        private void ShowState()
        {
            lock (pending)
            {
                foreach (string line in pending) log.AppendText(line + Environment.NewLine);
                pending.Clear();
            }
            var e = engine;
            bool on = e != null, running = on && e.PotentiallyRunning;
            adapter.Text = bus != null ? bus.Api + UiText.StatusSeparator() + bus.Device.ToString(CultureInfo.InvariantCulture) : UiText.Empty2();
            state.Text = on ? e.State + UiText.StatusSeparator() + e.Detail : SessionState.Disconnected.ToString();
            identity.Text = on ? e.Identity ?? UiText.Empty2() : UiText.Empty2();
            dpf.Text = on ? e.Data.Active.ToString(CultureInfo.InvariantCulture) : UiText.Empty2();
            rpm.Text = on ? Number(e.Data.Rpm) : UiText.Empty2();
            speed.Text = on ? Number(e.Data.Speed) : UiText.Empty2();
            brake.Text = on ? e.Data.ParkingBrake.ToString(CultureInfo.InvariantCulture) : UiText.Empty2();
            connect.Enabled = !busy && !on;
            start.Enabled = confirm.Enabled = !busy && on && !running;
            stop.Enabled = engineOff.Enabled = !busy && running;
            disconnect.Enabled = !busy && on && !running;
            close.Enabled = !busy;
        }

        private static string Number(double v) => double.IsNaN(v) ? UiText.Empty2() : v.ToString("F1", CultureInfo.InvariantCulture);

        private Label Row(string caption)
        {
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 6, 12, 6) });
            var value = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 6) };
            table.Controls.Add(value);
            return value;
        }

        private static Button Add(FlowLayoutPanel actions, string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => click();
            actions.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Closing releases the bus first, after the command under way; it is refused while the
        /// controller refuses to disconnect (a cycle may still be running), and the reason goes to the log.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            try { lock (gate) Release(); }
            catch (Exception x) { e.Cancel = true; Log(x.Message); ShowState(); }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            poll.Stop();
            poll.Dispose();
            base.OnFormClosed(e);
        }
    }
}
