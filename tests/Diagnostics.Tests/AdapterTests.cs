using System.Diagnostics;
using App.Session;
using FlashTool;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>
/// Adapter access against the stand-in RP1210 driver (stubs/rp1210), which the build puts in the
/// output folder with its ini files. Under Mono the Windows folder is the working directory.
/// </summary>
public class AdapterTests : IDisposable
{
    private readonly string _cwd = Environment.CurrentDirectory;

    public AdapterTests() { Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory; }

    public void Dispose() { Environment.CurrentDirectory = _cwd; }

    [Fact]
    public void DriverIsListedAndLoadedByApiName()
    {
        List<ConnectionSettings> drivers = DriverLibrary.LoadDriverConfigs(out string ini, out _);
        Assert.True(File.Exists(ini));
        ConnectionSettings d = Assert.Single(drivers);
        Assert.Equal("STUB1939", d.Api);
        Assert.Equal(1, Assert.Single(d.Devices).Id);
        Assert.True(d.ListsProtocol("j1939"));
        using var api = new DriverLibrary(d.Api);
        Assert.Empty(api.Missing);
        var v = new[] { new byte[32], new byte[32], new byte[32], new byte[32] };
        api.ReadVersion(v[0], v[1], v[2], v[3]);
        Assert.Equal("1.0 3.0", DriverLibrary.BytesToString(v[0]) + "." + DriverLibrary.BytesToString(v[1]) + " " + DriverLibrary.BytesToString(v[2]) + "." + DriverLibrary.BytesToString(v[3]));
        short bad = api.ClientConnect(IntPtr.Zero, 7, "J1939", 0, 0, 0);
        Assert.True(DriverLibrary.IsOutOfRange(bad));
        Assert.Equal("ERR_INVALID_DEVICE", api.GetErrorText(bad));
    }

    [Fact]
    public void BusScanReadsIdentityAndFaultsAndClearsThem()
    {
        using var api = new DriverLibrary("STUB1939");
        short cid = api.ClientConnect(IntPtr.Zero, 1, "J1939", 0, 0, 0);
        Assert.False(DriverLibrary.IsOutOfRange(cid));
        Assert.Equal(0, api.SendCommand(3, cid, new byte[0], 0));
        byte sa = AdapterTools.FindFreeAddress(api, cid, "test");
        Assert.Equal(249, sa);
        AdapterTools.SendAddressClaimRequests(api, cid, sa, "test");
        Assert.True(AdapterTools.SendPgnRequest(api, cid, 65259, 0));
        var scanner = new NetworkScanner();
        Read(api, cid, 1100, (f, b) => scanner.ProcessFrame(f.ParameterGroupNumber, f.SourceAddress, b, f.Off, f.Len, f.DestinationAddress));
        List<EcuSummary> ecus = scanner.BuildSnapshots();
        Assert.Equal(new[] { 0, 3 }, ecus.Select(e => e.SourceAddress));
        Assert.True(ecus[0].CoName);
        Assert.StartsWith("STANDIN*ENG-1000*", ecus[0].Comp);
        Assert.Equal(0x04, ecus[0].Dm1Source);   // lamp byte: faults active

        // DM11 to the engine: acknowledged, then its DM1 lists no fault.
        Assert.True(AdapterTools.SendPgnRequest(api, cid, 65235, 0));
        Assert.True(AdapterTools.SendPgnRequest(api, cid, 65226, 0));
        int ack = -1; string dm1 = null;
        Read(api, cid, 100, (f, b) =>
        {
            if (f.SourceAddress != 0) return;
            if (f.ParameterGroupNumber == 59392 && AdapterTools.TryParseFrameHeader(b, f.Off, f.Len, out int c, out int pgn) && pgn == 65235) ack = c;
            if (f.ParameterGroupNumber == 65226) dm1 = f.DuLieuHex;
        });
        Assert.Equal(0, ack);
        Assert.Equal("00 FF 00 00 00 00 FF FF", dm1);
        Assert.Equal(0, api.ClientDisconnect(cid));
    }

    private static void Read(DriverLibrary api, short cid, int ms, Action<FrameRecord, byte[]> onFrame)
    {
        var buf = new byte[2048];
        var clock = new TimestampUnwrapper();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            short n = api.ReadMessage(cid, buf, (short)buf.Length, 0);
            if (n <= 0) { Thread.Sleep(5); continue; }
            onFrame(AdapterTools.ParseFrameWithClock(buf, n, true, false, 1000, clock), buf);
        }
    }

    [Fact]
    public void FrameParsingFollowsTheRp1210J1939Layout()
    {
        // Timestamp 0x00000102 ticks of 1000 us; PGN 0xEA00 (PDU1) priority 6 from F9 to 00; 3 data bytes.
        byte[] m = { 0, 0, 1, 2, 0x00, 0xEA, 0x00, 6, 0xF9, 0x00, 0xEC, 0xFE, 0x00 };
        FrameRecord f = AdapterTools.ParseFrameWithClock(m, (short)m.Length, true, false, 1000, new TimestampUnwrapper());
        Assert.True(f.IsValid);
        Assert.Equal(258.0, f.ThoiDiemMs);
        Assert.Equal((59904, 0xF9, 0x00, 10, 3), (f.ParameterGroupNumber, f.SourceAddress, f.DestinationAddress, f.Off, f.Len));
        Assert.Equal("18EA00F9", f.Id);
        Assert.False(AdapterTools.ParseFrameWithClock(m, 9, true, false, 1000, null).IsValid);
    }

    [Fact]
    public void DriverWithoutRp1210ExportsListsThemAsMissing()
    {
        File.Copy("libwinapi.so", "NOEXPORT.dll", true);
        using var api = new DriverLibrary("NOEXPORT");
        Assert.Contains("RP1210_ClientConnect", api.Missing);
        Assert.Contains("RP1210_ReadVersion", api.Missing);
        Assert.Null(api.ReadVersion);
        Assert.Equal("134", api.GetErrorText(134));
        Assert.Throws<DllNotFoundException>(() => new DriverLibrary("ABSENT"));
    }
}
