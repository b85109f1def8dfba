using App.Session;
using FlashTool;
using Rendering;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>
/// The scan runner (SessionRecorder) against the stand-in RP1210 driver (stubs/rp1210): engine 00
/// with active faults 110/0, 100/1 and previous 94/18; transmission 03 with 191/2 and previous 177/0.
/// </summary>
public class ScanJobTests : IDisposable
{
    private readonly string _cwd = Environment.CurrentDirectory;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "scanjob-" + Guid.NewGuid().ToString("N"));

    public ScanJobTests() { Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory; }

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void ScanJobOnTheSelectedAdapterEndsWithIdentityFaultsAndValues()
    {
        // The adapter chosen in the list is saved; the job, started as TestRunHelper starts it (no api, dev -1), uses it.
        Assert.True(DriverSelector.IsSameDevice(Assert.Single(DriverSelector.BuildDeviceState().Items)));
        bool? ok = null; int onBus = -1;
        SessionRecorder r = SessionRecorder.StartScanJob(_dir, null, -1, "job", null, (o, _, n) => { ok = o; onBus = n; });
        Assert.True(r.WaitForStop(20000));
        Assert.True(ok);
        Assert.False(r.DangChay);

        BattleReport s = r.GetSnapshot();
        Assert.Equal("1XKYD49X8NJ401736", s.Vin);
        Assert.Equal(("STANDIN", "ENG-1000", "SN100001", "ENG 1.0.2", "TRN-200"), (s.DauXuong, s.MaEcm, s.SoMay, s.PhienBanPm, s.HopSo));
        Assert.Equal(new[] { 0, 3 }, s.Hop.Select(e => e.SourceAddress));
        Assert.Equal(new[] { "0:100/1", "0:110/0", "3:191/2" }, Codes(s.DsLoi));
        Assert.Equal(new[] { "0:94/18", "3:177/0" }, Codes(s.DsLoiCu));
        Assert.Equal(5, onBus);
        Assert.InRange(s.Gt[Resources.UiText.Ni()], 640, 760);          // engine speed, per source too
        Assert.InRange(s.GtHop[0][Resources.UiText.Ni()], 640, 760);
        Assert.True(File.Exists(Path.Combine(_dir, "job", Resources.UiText.Un())));   // time series of the session
        // The written files show what the stand-in sent: fault numbers, the modules' addresses, engine speed.
        string faults = File.ReadAllText(Path.Combine(_dir, "job", Resources.UiText.yx()));
        Assert.All(new[] { "110", "100", "191" }, spn => Assert.Contains(spn, faults));
        Assert.Contains(PacketCodec.DescribeSlot(3), File.ReadAllText(Path.Combine(_dir, "job", Resources.UiText.aaO())));
        Assert.Contains(File.ReadAllLines(Path.Combine(_dir, "job", Resources.UiText.yp())),   // engine time/date, source 00
            line => line.StartsWith(string.Format(Resources.UiText.yV(), "00", "Uz", "uA" + DateTime.UtcNow.Year)));
        string[] series = File.ReadAllLines(Path.Combine(_dir, "job", Resources.UiText.Un()));
        string speed = series.Last().Split(',')[Array.IndexOf(series[0].Split(','), Resources.UiText.Ni())];
        Assert.InRange(double.Parse(speed, System.Globalization.CultureInfo.InvariantCulture), 640, 760);
        Assert.True(AdapterTools.TryReadLastAdapter(out string api, out int dev, out _));
        Assert.Equal(("STUB1939", 1), (api, dev));
    }

    [Fact]
    public void ClearRequestClearsActiveAndPreviousFaults()
    {
        SessionRecorder r = SessionRecorder.StartScanJob(null, "STUB1939", 1, null, null, null);
        var until = DateTime.UtcNow.AddSeconds(3);
        while (r.GetSnapshot().SoLoi < 3 && DateTime.UtcNow < until) Thread.Sleep(50);
        Assert.Equal(3, r.GetSnapshot().SoLoi);

        bool? sent = null; int remaining = -1; bool refused = true;
        var done = new ManualResetEvent(false);
        Assert.True(r.RequestClear((g, _) => sent = g, (_, n, t) => { remaining = n; refused = t; done.Set(); }));
        Assert.False(r.RequestClear(null, null));                       // one clear at a time
        Assert.True(done.WaitOne(6000));
        Assert.True(sent);
        Assert.Equal((0, false), (remaining, refused));
        BattleReport s = r.GetSnapshot();
        Assert.Empty(s.DsLoi);
        Assert.Empty(s.DsLoiCu);

        r.RequestStop();
        Assert.True(r.WaitForStop(5000));
        Assert.False(r.RequestClear(null, null));                       // nothing to clear through once stopped
    }

    [Fact]
    public void ScanJobOnAMissingDriverEndsNotConnected()
    {
        string error = null; int onBus = 0;
        SessionRecorder r = SessionRecorder.StartScanJob(null, "ABSENT", 1, null, null, (o, e, n) => { error = o ? null : e; onBus = n; });
        Assert.True(r.WaitForStop(5000));
        Assert.Contains("ABSENT", error);
        Assert.Equal(-1, onBus);
    }

    [Fact]
    public void Dm1DecodesNineteenBitSpnsAndAnEmptyListEndsTheCurrentFaults()
    {
        var rec = new DiagnosticsRecorder();
        // Lamps, then SPN 520000 (0x7EF40) FMI 31 with the conversion-method bit and count 5, then padding.
        byte[] dm1 = { 0x04, 0xFF, 0x40, 0xEF, 0xFF, 0x85, 0xFF, 0xFF, 0xFF, 0xFF };
        rec.ProcessPgnFrame(65226, 3, dm1, 0, dm1.Length, 0);
        FaultCode f = Assert.Single(rec.GetCurrentFaults());
        Assert.Equal((3, 520000, 31, 1, 5), (f.SourceAddress, f.SuspectParameterNumber, f.FailureModeIdentifier, f.ConversionMethod, f.OccurrenceCount));
        byte[] none = { 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF };
        rec.ProcessPgnFrame(65226, 3, none, 0, none.Length, 1000);
        Assert.Empty(rec.GetCurrentFaults());
        Assert.Single(rec.GetFaults());                                // the session keeps what it saw until a clear
    }

    [Fact]
    public void DpfControlFieldsOfARecognisedEngineReadTheirOwnBits()
    {
        var rec = new DiagnosticsRecorder();
        byte[] make = System.Text.Encoding.ASCII.GetBytes(Resources.UiText.Uy() + "*D13*SN1*ENGINE*");
        rec.ProcessPgnFrame(65259, 0, make, 0, make.Length, 0);
        // Only the high temperature lamp (SPN 3698, byte 7 bits 3-5) is on; byte 1 holds zeros.
        byte[] dpfc1 = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x04, 0xFF };
        rec.ProcessPgnFrame(64892, 0, dpfc1, 0, dpfc1.Length, 0);
        Dictionary<string, double> values = rec.GetStatsBySource()[0];
        Assert.Equal((1d, 0d), (values[Resources.UiText.NF()], values[Resources.UiText.sT()]));
    }

    private static string[] Codes(List<FaultCode> faults)
    {
        return faults.Select(f => f.SourceAddress + ":" + f.SuspectParameterNumber + "/" + f.FailureModeIdentifier).OrderBy(c => c, StringComparer.Ordinal).ToArray();
    }
}
