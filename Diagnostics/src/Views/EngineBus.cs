using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Views
{
    /// <summary>State of an ECU service session (EngineController).</summary>
    internal enum SessionState { Disconnected, Checking, Ready, Starting, Engine, Stopping, Stopped, Completed, Unknown }

    /// <summary>Base of the controllers that drive one device over a bus.</summary>
    internal abstract class DeviceBase
    {
    }

    /// <summary>One received J1939 message: parameter group, source address and data.</summary>
    internal sealed class CanFrame
    {
        public int Pgn;
        public int Source;
        public int Destination = 0xFF;
        public byte[] Data;
    }

    /// <summary>
    /// A J1939 bus as a session uses it: TryReceive(out frame, ms) waits up to ms for the next message,
    /// Send(pgn, destination, data) sends one, Close() releases the bus.
    /// </summary>
    internal interface ICanBus
    {
        bool TryReceive(out CanFrame frame, int timeoutMs);
        void Send(int pgn, int destination, byte[] data);
        void Close();
    }

    /// <summary>
    /// Diagnostic requests (ISO 15765-2 transport) to one ECU over J1939, on PGN 0xDA00 (normal
    /// fixed addressing). Frames that are not this ECU's transport frames go to onFrame. A negative
    /// response 7F xx 78 (response pending) keeps the wait going; any other answer is returned.
    /// </summary>
    internal sealed class IsoTpChannel
    {
        public const int Pgn = 0xDA00;
        private readonly ICanBus bus;
        private readonly Action<CanFrame> onFrame;
        private readonly Action<string> log;
        private readonly int target;

        public IsoTpChannel(ICanBus bus, Action<CanFrame> onFrame, Action<string> log, int target)
        {
            this.bus = bus;
            this.onFrame = onFrame ?? (_ => { });
            this.log = log ?? (_ => { });
            this.target = target;
        }

        /// <summary>
        /// Sends request and returns the ECU's answer, waiting up to timeoutSeconds (renewed by each
        /// response-pending). beforeSend runs just before the first frame goes out; if it throws,
        /// nothing is sent.
        /// </summary>
        public byte[] ExchangeMessage(byte[] request, string what, int timeoutSeconds, Action beforeSend)
        {
            if (request == null || request.Length == 0 || request.Length > 4095) throw new ArgumentException("request length", nameof(request));
            beforeSend?.Invoke();
            log(what + " >> " + BitConverter.ToString(request));
            var clock = Stopwatch.StartNew();
            long limit = Math.Max(1, timeoutSeconds) * 1000L;
            if (request.Length <= 7)
            {
                byte[] sf = Pad(new byte[] { (byte)request.Length }, request, 0, request.Length);
                bus.Send(Pgn, target, sf);
            }
            else
            {
                bus.Send(Pgn, target, Pad(new byte[] { (byte)(0x10 | (request.Length >> 8)), (byte)request.Length }, request, 0, 6));
                CanFrame fc = WaitFor(f => (f.Data[0] & 0xF0) == 0x30, clock, limit, what);
                int blockSize = fc.Data.Length > 1 ? fc.Data[1] : 0;
                int sep = fc.Data.Length > 2 && fc.Data[2] <= 127 ? fc.Data[2] : 0;
                int sent = 6, seq = 1, inBlock = 0;
                while (sent < request.Length)
                {
                    int n = Math.Min(7, request.Length - sent);
                    bus.Send(Pgn, target, Pad(new byte[] { (byte)(0x20 | (seq & 0x0F)) }, request, sent, n));
                    sent += n; seq++; inBlock++;
                    if (sep > 0) System.Threading.Thread.Sleep(sep);
                    if (blockSize > 0 && inBlock == blockSize && sent < request.Length)
                    {
                        WaitFor(f => (f.Data[0] & 0xF0) == 0x30, clock, limit, what);
                        inBlock = 0;
                    }
                }
            }
            while (true)
            {
                byte[] answer = Receive(clock, limit, what);
                if (answer.Length >= 3 && answer[0] == 0x7F && answer[1] == request[0] && answer[2] == 0x78)
                {
                    clock.Restart();
                    continue;
                }
                log(what + " << " + BitConverter.ToString(answer));
                return answer;
            }
        }

        private static byte[] Pad(byte[] head, byte[] src, int offset, int count)
        {
            var f = new byte[8];
            for (int i = 0; i < f.Length; i++) f[i] = 0xAA;
            Array.Copy(head, f, head.Length);
            Array.Copy(src, offset, f, head.Length, count);
            return f;
        }

        private byte[] Receive(Stopwatch clock, long limit, string what)
        {
            CanFrame first = WaitFor(f => (f.Data[0] & 0xF0) == 0x00 || (f.Data[0] & 0xF0) == 0x10, clock, limit, what);
            if ((first.Data[0] & 0xF0) == 0x00)
            {
                int len = first.Data[0] & 0x0F;
                if (len == 0 || len > first.Data.Length - 1) throw new InvalidOperationException(what + ": bad single frame");
                var r = new byte[len];
                Array.Copy(first.Data, 1, r, 0, len);
                return r;
            }
            int total = ((first.Data[0] & 0x0F) << 8) | first.Data[1];
            var buf = new List<byte>(total);
            for (int i = 2; i < first.Data.Length && buf.Count < total; i++) buf.Add(first.Data[i]);
            bus.Send(Pgn, target, new byte[] { 0x30, 0x00, 0x00, 0xAA, 0xAA, 0xAA, 0xAA, 0xAA });
            int expect = 1;
            while (buf.Count < total)
            {
                CanFrame cf = WaitFor(f => (f.Data[0] & 0xF0) == 0x20, clock, limit, what);
                if ((cf.Data[0] & 0x0F) != (expect & 0x0F)) throw new InvalidOperationException(what + ": consecutive frame out of order");
                expect++;
                for (int i = 1; i < cf.Data.Length && buf.Count < total; i++) buf.Add(cf.Data[i]);
            }
            return buf.ToArray();
        }

        private CanFrame WaitFor(Func<CanFrame, bool> match, Stopwatch clock, long limit, string what)
        {
            while (clock.ElapsedMilliseconds < limit)
            {
                int left = (int)Math.Max(1, Math.Min(50, limit - clock.ElapsedMilliseconds));
                if (!bus.TryReceive(out CanFrame f, left) || f == null) continue;
                if (f.Pgn == Pgn && f.Source == target && f.Data != null && f.Data.Length > 0 && match(f)) return f;
                onFrame(f);
            }
            throw new TimeoutException(what + ": no response");
        }
    }

    /// <summary>
    /// Live values a regeneration session relies on, each with the time it was read: DPF active
    /// regeneration status (DPFC1, PGN 0xFD7C), engine speed (EEC1, 0xF004), wheel-based speed and
    /// parking brake (CCVS1, 0xFEF1).
    /// </summary>
    internal sealed class VehicleData
    {
        /// <summary>How long a sample counts as live.</summary>
        public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(3);

        /// <summary>0 not active, 1 active, 2 needed, 3 not available.</summary>
        public int Active = 3;
        public DateTime DpfAt;
        public double Rpm = double.NaN;
        public DateTime RpmAt;
        public double Speed = double.NaN;
        /// <summary>0 released, 1 set, 2 error, 3 not available.</summary>
        public int ParkingBrake = 3;
        public DateTime SpeedAt;

        public static bool IsFresh(DateTime at, DateTime now) => at != default(DateTime) && at <= now && now - at <= FreshFor;

        public void Update(CanFrame f, DateTime now)
        {
            if (f == null || f.Data == null) return;
            byte[] d = f.Data;
            if (f.Source != 0x00 && f.Pgn != 0xFEF1) return;
            switch (f.Pgn)
            {
                case 0xFD7C:
                    if (d.Length >= 1) { Active = d[0] & 0x03; DpfAt = now; }
                    break;
                case 0xF004:
                    if (d.Length >= 5)
                    {
                        int raw = d[3] | (d[4] << 8);
                        Rpm = raw > 0xFAFF ? double.NaN : raw * 0.125;
                        RpmAt = now;
                    }
                    break;
                case 0xFEF1:
                    if (d.Length >= 4)
                    {
                        int raw = d[1] | (d[2] << 8);
                        Speed = raw > 0xFAFF ? double.NaN : raw / 256.0;
                        ParkingBrake = (d[0] >> 2) & 0x03;
                        SpeedAt = now;
                    }
                    break;
            }
        }

        /// <summary>Why a stationary regeneration may not start now, or null when it may.</summary>
        public string GetStartBlocker(DateTime now)
        {
            if (!IsFresh(SpeedAt, now) || double.IsNaN(Speed)) return "vehicle speed not known";
            if (Speed > 0) return "vehicle moving";
            if (ParkingBrake != 1) return "parking brake not set";
            if (!IsFresh(RpmAt, now) || double.IsNaN(Rpm) || Rpm <= 0) return "engine not running";
            return null;
        }
    }
}
