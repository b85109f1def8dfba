using System.Diagnostics;
using System.Globalization;
using App.Session;
using UiText = Resources.UiText;

namespace FlashTool;

/// <summary>
/// The scan runner. A scan job opens an RP1210 adapter (the driver by its API name, a device
/// number), connects a J1939 client and, on its own thread, feeds every received frame to
/// DiagnosticsRecorder (values, identity, faults), NetworkScanner (the ECUs on the bus) and the
/// channel tracker, while the identity requests, PgnRequestScheduler's periodic requests and the
/// module reads go out. GetSnapshot hands the session on as a BattleReport; RequestClear clears
/// the faults (DM11 and DM3) while the job runs. The job ends after ScanSeconds, or on RequestStop.
/// </summary>
internal sealed partial class SessionRecorder
{
    /// <summary>How long a scan job listens to the bus before it ends.</summary>
    public const double ScanSeconds = 4;
    /// <summary>Seconds after a clear request before DM1/DM2 are asked again, and before the result.</summary>
    private const double ClearRereadSeconds = 0.3, ClearResultSeconds = 2;

    private readonly object _khoa = new object();
    private readonly DiagnosticsRecorder _giai = new DiagnosticsRecorder();
    private readonly NetworkScanner _mang = new NetworkScanner();
    private readonly PgnRequestScheduler _lich = new PgnRequestScheduler();
    private readonly AdapterTools.ChannelTracker _kenh = new AdapterTools.ChannelTracker();
    private readonly Queue<uint> _hoi = new Queue<uint>();
    private readonly ManualResetEvent _xong = new ManualResetEvent(false);
    private readonly Stopwatch _dongHo = new Stopwatch();
    private readonly Action<string> _bao;
    private DeviceConfig _cfg;
    private List<CanChannel> _phu = new List<CanChannel>();
    private SimpleChannel _j1708;
    private byte _sa = AdapterTools.ToolAddress;
    private volatile bool _dung, _lamMoi, _dangChay;
    private ClearRequest _xoa;
    private long _soKhung;
    private int _loiDoc;
    private double _lucKhung = -1, _lucRpm = -1, _lucGhi = -1, _guiCuoi = -1;

    /// <summary>The power curve drawn from the engine's own torque and speed (SPN 513, 190, 544).</summary>
    public PowerCurve Dyno { get; } = new PowerCurve();

    private SessionRecorder(Action<string> status)
    {
        _bao = status ?? (_ => { });
    }

    /// <summary>True from the start of the job until its adapter is closed.</summary>
    public bool DangChay => _dangChay;

    /// <summary>A replay of a recorded session (no adapter, no clearing). A scan job is always live.</summary>
    public bool ChayThu => false;

    private double Now => _dongHo.Elapsed.TotalSeconds;

    /// <summary>
    /// Starts a scan job on its own thread and returns its runner. api null means the adapter saved
    /// as selected, else the first installed driver; dev below 0 means the driver's first device.
    /// The job's logs and reports go to a subfolder of folder named token (a time stamp when token
    /// is null). status gets progress lines; done gets (connected, summary, faults on the bus).
    /// </summary>
    public static SessionRecorder StartScanJob(string folder, string api, int dev, string token, Action<string> status, Action<bool, string, int> done)
    {
        var r = new SessionRecorder(status);
        r._dangChay = true;
        var t = new Thread(() => r.Run(folder, api, dev, token, done)) { IsBackground = true, Name = "SessionRecorder" };
        t.Start();
        return r;
    }

    public void RequestStop() { _dung = true; }

    /// <summary>True once the job has stopped, waiting at most ms milliseconds.</summary>
    public bool WaitForStop(int ms) { return _xong.WaitOne(ms); }

    /// <summary>Asks the bus again for faults and identity, and restarts the module reads.</summary>
    public void RequestRefresh() { _lamMoi = true; }

    /// <summary>
    /// Sends DM11 (clear active faults) and DM3 (clear previously active faults) to every ECU, then
    /// asks DM1 and DM2 again. sent gets (sent, error); done gets (conclusion, faults remaining,
    /// an ECU refused). False when the job is not running or a clear is still under way.
    /// </summary>
    public bool RequestClear(Action<bool, string> sent, Action<string, int, bool> done)
    {
        lock (_khoa)
        {
            if (!_dangChay || ChayThu || _cfg == null || _xoa != null) return false;
            _xoa = new ClearRequest { Sent = sent, Done = done, Luc = -1 };
            return true;
        }
    }

    /// <summary>The engine speed (rpm) in the latest values, 0 when none came.</summary>
    public double ReadSnapshotMetric()
    {
        lock (_khoa) return _giai.TryGetStat(UiText.Ni(), out double rpm) ? rpm : 0;
    }

    public BattleReport GetSnapshot()
    {
        lock (_khoa)
        {
            double now = Now;
            var r = new BattleReport
            {
                Vin = _giai.GetEcuName(),
                DauXuong = _giai.GetHardwareId(),
                MaEcm = _giai.GetDescription(),
                SoMay = _giai.GetPartNumber(),
                PhienBanPm = _giai.GetIdentityOrDefault(UiText.OG()),
                CalibrationDescription = _giai.Calibration.Description,
                CalibrationReadStatus = DiagnosticTextReader.GetStatusMessage(_giai.Calibration.Description),
                Den = _giai.GetSerialNumber(),
                DsLoi = _giai.GetFaults(),
                DsLoiCu = _giai.GetOldFaults(),
                DsLoiVv = _giai.GetVvFaults(),
                Ff = _giai.GetOperatingPoints(),
                SoLoi = _giai.SoLoi,
                Gt = _giai.GetStatValues(ParameterTables.ParameterNames),
                GtHop = _giai.GetStatsBySource(),
                ChuHop = _giai.GetIdentitiesBySource(),
                Hop = _mang.BuildSnapshots(),
                GiayPhien = now,
                GiayKhongKhung = now - Math.Max(0, _lucKhung),
                GiayKhongRpm = now - Math.Max(0, _lucRpm),
                SoKhung = _soKhung,
                LoiDoc = _loiDoc,
                GhiMo = _lucGhi >= 0 && _dangChay,
                GiayGhiMo = _lucGhi >= 0 ? now - _lucGhi : 0,
                // The recorder's IsOverheating is its engine-running test (speed above 300 seen).
                MayNo = _giai.IsOverheating(),
            };
            foreach (EcuSummary e in r.Hop)
            {
                r.HangHop[e.SourceAddress] = e.Hang;
                if (e.SourceAddress == 0) r.MaCal = e.Cal;
                // The first transmission (address 3): its model from the component identity.
                if (e.SourceAddress == 3 && e.Comp != null) r.HopSo = e.Comp.Split('*').Length > 1 ? e.Comp.Split('*')[1] : e.Comp;
            }
            FillModules(r);
            return r;
        }
    }

    private void Log(string line)
    {
        AdapterTools.Log(line);
        _bao(line);
    }

    private void Run(string folder, string api, int dev, string token, Action<bool, string, int> done)
    {
        DriverLibrary lib = null;
        bool ok = false;
        string ketQua = null;
        try
        {
            ok = Connect(ref api, ref dev, out lib, out ketQua);
            if (ok)
            {
                string dir = OpenFolder(folder, token);
                Loop();
                ketQua = Finish(dir);
            }
        }
        catch (Exception ex)
        {
            ketQua = ex.Message;
            ok = false;
        }
        finally
        {
            foreach (CanChannel c in _phu) c.Dispose();
            _j1708?.Dispose();
            if (_cfg != null && _cfg.ClientId >= 0) try { lib.ClientDisconnect(_cfg.ClientId); } catch { }
            lib?.Dispose();
            ClearRequest xoa;
            lock (_khoa) { _dangChay = false; xoa = _xoa; _xoa = null; }
            xoa?.Done?.Invoke(Localization.Translate("Phiên đã dừng trước khi xoá xong", "The session stopped before the clear finished"), -1, false);
            int conLai;
            lock (_khoa) conLai = ok ? _giai.GetCurrentFaults().Count + _giai.SoLoiCu : -1;
            try { done?.Invoke(ok, ketQua, conLai); }
            finally { _xong.Set(); }
        }
    }

    /// <summary>Opens the driver and a J1939 client on the device, claims an address and asks for identity.</summary>
    private bool Connect(ref string api, ref int dev, out DriverLibrary lib, out string error)
    {
        lib = null;
        List<ConnectionSettings> drivers = DriverLibrary.LoadDriverConfigs(out _, out _);
        if (string.IsNullOrEmpty(api) && !AdapterTools.TryReadSelectedAdapter(out api, out dev))
        {
            ConnectionSettings first = drivers.Find(d => d.Devices.Count > 0);
            api = first?.Api;
            dev = first != null ? first.Devices[0].Id : -1;
        }
        if (string.IsNullOrEmpty(api)) { error = Localization.Translate("Chưa có driver RP1210 nào", "No RP1210 driver is installed"); return false; }
        ConnectionSettings driver = AdapterTools.FindDriver(drivers, api) ?? new ConnectionSettings { Api = api, Name = api };
        if (dev < 0 && driver.Devices.Count > 0) dev = driver.Devices[0].Id;
        int id = dev;
        DeviceInfo device = driver.Devices.Find(d => d.Id == id);
        // The protocol is the driver's own J1939 ProtocolString, as its ini lists it.
        string protocol = driver.ProtocolString("J1939");
        Log(Localization.Translate("Mở ", "Opening ") + driver.Api + " " + dev.ToString(CultureInfo.InvariantCulture) + " (" + protocol + ")");
        lib = new DriverLibrary(driver.Api);
        if (lib.ClientConnect == null || lib.SendMessage == null || lib.ReadMessage == null)
        {
            error = driver.Api + ": " + string.Join(", ", lib.Missing.ToArray());
            return false;
        }
        short cid = lib.ClientConnect(IntPtr.Zero, (short)dev, protocol, 0, 0, 0);
        if (DriverLibrary.IsOutOfRange(cid)) { error = lib.GetErrorText(cid); return false; }
        _cfg = new DeviceConfig { Vendor = driver, Api = lib, ClientId = cid, DeviceId = dev, DeviceName = device != null ? device.Description : driver.Name, ProtocolUsed = protocol, SoKenhJ1939 = device != null ? device.J1939Channels : 1 };
        if (lib.SendCommand != null)
        {
            short rc = lib.SendCommand(3, cid, new byte[0], 0);   // Set_All_Filters_States_to_Pass
            if (DriverLibrary.IsOutOfRange(rc)) Log(lib.GetErrorText(rc));
        }
        _sa = AdapterTools.FindFreeAddress(lib, cid, string.Empty);
        AdapterTools.SendAddressClaimRequests(lib, cid, _sa, string.Empty);
        _phu = CanChannel.OpenChannels(_cfg, Log);
        _j1708 = SimpleChannel.OpenFirstChannel(_cfg, Log);
        AdapterTools.SaveLastAdapter(driver.Api, dev, _cfg.DeviceName);
        _mang.Log = Log;
        StartModules();
        _dongHo.Start();
        QueueScanRequests();
        Log(Localization.Translate("Đã kết nối, đang đọc bus", "Connected, reading the bus"));
        error = null;
        return true;
    }

    /// <summary>The identity and fault groups asked of every ECU at the start and on refresh.</summary>
    private void QueueScanRequests()
    {
        foreach (uint pgn in NetworkScanner.RequestPgns) if (!_hoi.Contains(pgn)) _hoi.Enqueue(pgn);
        if (!_hoi.Contains(65227u)) _hoi.Enqueue(65227u);
    }

    private string OpenFolder(string folder, string token)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        string dir = Path.Combine(folder, string.IsNullOrEmpty(token) ? DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) : token);
        try
        {
            Directory.CreateDirectory(dir);
            _giai.OpenLogFiles(dir);
            _lucGhi = Now;
        }
        catch (Exception ex) { Log(dir + ": " + ex.Message); }
        return dir;
    }

    private bool Send(uint pgn, byte destination)
    {
        return CanChannel.SendToChannels(_kenh, _cfg.Api, _cfg.ClientId, _phu, pgn, destination);
    }

    private void Loop()
    {
        var buf = new byte[2048];
        var dh = new TimestampUnwrapper();
        while (!_dung && (Now < ScanSeconds || _xoa != null))
        {
            int n = 0;
            for (; n < 64; n++)
            {
                short len = _cfg.Api.ReadMessage(_cfg.ClientId, buf, (short)buf.Length, 0);
                if (len < 0) { lock (_khoa) _loiDoc++; break; }
                if (len == 0) break;
                OnFrame(AdapterTools.ParseFrameWithClock(buf, len, true, false, _cfg.Vendor.TimestampWeightUs, dh), buf);
            }
            foreach (CanChannel c in _phu) c.ReadFrames(buf, 64, (f, b, len) => OnFrame(f, b));
            _j1708?.ReadFrames(buf, 64, (f, b, len) => OnJ1708(f, b));
            double now = Now;
            if (_lamMoi) { _lamMoi = false; QueueScanRequests(); if (!_hoi.Contains(65226u)) _hoi.Enqueue(65226u); RestartModules(); }
            // One request at a time, at least 30 ms apart, as the schedulers pace theirs.
            if (_hoi.Count > 0 && (_guiCuoi < 0 || now - _guiCuoi >= 0.03)) { _guiCuoi = now; Send(_hoi.Dequeue(), 255); }
            lock (_khoa)
            {
                _mang.RequestFromBus(now, _cfg.Api, _cfg.ClientId, new List<int>(_mang.GetActiveAddresses()));
                _lich.RunCycle(now, () => _xoa == null, Send, Log);
                _giai.RecordSample((long)now);
            }
            PollModules(now);
            StepClear(now);
            if (n == 0) Thread.Sleep(5);
        }
    }

    private void OnFrame(FrameRecord f, byte[] b)
    {
        if (!f.IsValid) { lock (_khoa) _loiDoc++; return; }
        int pgn = f.ParameterGroupNumber, sa = f.SourceAddress;
        lock (_khoa)
        {
            double now = Now;
            _soKhung++;
            _lucKhung = now;
            _kenh.Record(f.Kenh, sa);
            _giai.ProcessPgnFrame(pgn, sa, b, f.Off, f.Len, f.ThoiDiemMs);
            _mang.ProcessFrameOnChannel(pgn, sa, b, f.Off, f.Len, f.DestinationAddress, f.Kenh);
            if (pgn == 61444)
            {
                _lucRpm = now;
                if (Dyno.Tref <= 0 && _giai.TryGetStat(UiText.NA(), out double tref) && tref > 0) Dyno.SetReferenceTorque(tref);
                if (sa == 0 && _giai.TryGetStat(UiText.Ni(), out double rpm) && _giai.TryGetStat(UiText.QG(), out double pc)) Dyno.AddSample(rpm, pc);
            }
            // An ECU that does not acknowledge the clear with 0 (ACK) refused it.
            if (pgn == 59392 && _xoa != null && AdapterTools.TryParseFrameHeader(b, f.Off, f.Len, out int c, out int ackPgn) && (ackPgn == 65235 || ackPgn == 65228) && c != 0)
                _xoa.TuChoi = true;
        }
        OnModuleFrame(f, b);
    }

    private void OnJ1708(FrameRecord f, byte[] b)
    {
        if (!f.IsValid) return;
        lock (_khoa)
        {
            _soKhung++;
            _lucKhung = Now;
            _giai.ProcessFrame(b, f.Off, f.Len, f.ThoiDiemMs);
            _mang.ProcessTransportFrame(b, f.Off, f.Len);
        }
    }

    /// <summary>Sends the clear, then forgets the faults held and asks DM1/DM2 again, then reports what remains.</summary>
    private void StepClear(double now)
    {
        ClearRequest x = _xoa;
        if (x == null) return;
        if (x.Luc < 0)
        {
            x.Luc = now;
            bool dm11 = Send(65235, 255), dm3 = Send(65228, 255);
            x.Sent?.Invoke(dm11 || dm3, dm11 || dm3 ? string.Empty : Localization.Translate("không gửi được DM11/DM3", "DM11/DM3 not sent"));
            if (!dm11 && !dm3) { lock (_khoa) _xoa = null; x.Done?.Invoke(Localization.Translate("Chưa xoá", "Not cleared"), -1, false); }
            return;
        }
        if (!x.DocLai && now - x.Luc >= ClearRereadSeconds)
        {
            x.DocLai = true;
            lock (_khoa) { _giai.ClearFaults(); _giai.ClearOldFaults(); }
            Send(65226, 255);
            Send(65227, 255);
            return;
        }
        if (x.DocLai && now - x.Luc >= ClearResultSeconds)
        {
            int conLai;
            lock (_khoa) { conLai = _giai.GetCurrentFaults().Count + _giai.SoLoiCu; _xoa = null; }
            x.Done?.Invoke(Localization.Translate("Còn " + conLai.ToString(CultureInfo.InvariantCulture) + " mã lỗi", conLai.ToString(CultureInfo.InvariantCulture) + " fault codes remain"), conLai, x.TuChoi);
        }
    }

    /// <summary>Writes the session's reports to dir and returns the summary line.</summary>
    private string Finish(string dir)
    {
        StopModules();
        string tomTat;
        lock (_khoa) tomTat = _mang.GetSummary() + " " + _giai.SoLoi.ToString(CultureInfo.InvariantCulture) + "/" + _giai.SoLoiCu.ToString(CultureInfo.InvariantCulture);
        if (dir == null) return tomTat;
        BattleReport r = GetSnapshot();
        string luc = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        Try(() => _giai.SaveReports(dir));
        Try(() => _mang.WriteReport(dir, luc, _sa, _cfg.Vendor.Api + " " + _cfg.DeviceId.ToString(CultureInfo.InvariantCulture)));
        Try(() => Dyno.ExportHtml(dir, r.MaEcm, r.Vin, luc));
        WriteModuleReport(dir);
        return tomTat;
    }

    private void Try(Action a)
    {
        try { lock (_khoa) a(); }
        catch (Exception ex) { Log(ex.Message); }
    }

    /// <summary>Sends a payload to a module on PGN 0xDA00 (ISO-TP over J1939) on the given channel.</summary>
    private bool SendToModule(byte address, int channel, byte[] payload)
    {
        if (channel <= 1) return AdapterTools.SendFrameData(_cfg.Api, _cfg.ClientId, 0xDA00, address, _sa, payload);
        CanChannel c = _phu.Find(k => k.SoKenh == channel);
        return c != null && c.SendFrame(0xDA00, address, payload);
    }

    private int OwnAddress(int channel)
    {
        CanChannel c = channel <= 1 ? null : _phu.Find(k => k.SoKenh == channel);
        return c != null ? c.SourceAddress : _sa;
    }

    partial void StartModules();
    partial void PollModules(double now);
    partial void OnModuleFrame(FrameRecord f, byte[] b);
    partial void RestartModules();
    partial void StopModules();
    partial void FillModules(BattleReport r);
    partial void WriteModuleReport(string dir);

    private sealed class ClearRequest
    {
        public Action<bool, string> Sent;
        public Action<string, int, bool> Done;
        public double Luc;
        public bool DocLai, TuChoi;
    }
}
