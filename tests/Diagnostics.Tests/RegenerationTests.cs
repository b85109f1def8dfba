using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using App.Session;
using FlashTool;
using Rendering;
using Views;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>
/// The regeneration screen as FlashHostControl hosts it (a borderless child form filling a panel),
/// over the stand-in adapter (stubs/rp1210) chosen in the adapter menu. STUB1939_ENGINE makes the
/// simulated engine a Volvo D13, a make the controller supports.
/// </summary>
public sealed class RegenerationTests : IDisposable
{
    private readonly string _cwd = Environment.CurrentDirectory, _selection = AdapterTools.SelectionFile;
    private readonly Form _host = new Form { ClientSize = new Size(700, 560) };
    private readonly RegenerationForm _form;

    public RegenerationTests()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        AdapterTools.SelectionFile = Path.GetTempFileName();
        AdapterTools.SaveSelectedAdapter("STUB1939", 1);
        Environment.SetEnvironmentVariable("STUB1939_ENGINE", "VOLVO*D13K500*SN100001*ENGINE*");
        _form = new RegenerationForm { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill, MinimumSize = Size.Empty };
        _host.Controls.Add(_form);
        _host.Show();
        _form.Show();
    }

    public void Dispose()
    {
        _host.Dispose();
        Environment.SetEnvironmentVariable("STUB1939_ENGINE", null);
        File.Delete(AdapterTools.SelectionFile);
        AdapterTools.SelectionFile = _selection;
        Environment.CurrentDirectory = _cwd;
        SessionGate2.RegenerationCritical = SessionGate2.RegenerationSession = false;
    }

    private static bool Pump(Func<bool> until, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!until() && clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        return until();
    }

    private static bool Done(Task<bool> t) => Pump(() => t.IsCompleted, 15000) && t.Result;

    [Fact]
    public void Connects_ShowsIdentityAndStatus_AndCloseReleasesTheVehicle()
    {
        Assert.Contains(_form.Controls.Cast<Control>(), c => c is ScrollablePanel);
        Assert.True(Done(_form.ConnectAsync()), _form.LogText);
        Assert.Equal("VOLVO*D13K500*SN100001*ENGINE*", _form.IdentityText);
        Assert.Equal(SessionState.Ready, _form.Engine.State);
        Assert.True(Pump(() => !double.IsNaN(_form.Engine.Data.Rpm) && _form.Engine.Data.ParkingBrake == 1));
        Assert.True(SessionGate2.RegenerationSession);
        Assert.False(SessionGate2.CheckIdle(out _));   // flash is kept out while the screen holds the vehicle
        bool closed = false;
        _form.FormClosed += (_, _) => closed = true;
        _form.Close();
        Assert.True(closed);
        Assert.True(SessionGate2.CheckIdle(out _));
    }

    [Fact]
    public void Start_NeedsConfirmation_AndCloseIsRefusedUntilTheCycleIsStopped()
    {
        Assert.True(Done(_form.ConnectAsync()), _form.LogText);
        Assert.False(Done(_form.StartAsync()));
        Assert.Contains("regeneration not confirmed", _form.LogText);
        Assert.False(SessionGate2.RegenerationCritical);

        Assert.True(Pump(() => _form.Engine.Data.GetStartBlocker(DateTime.UtcNow) == null), _form.Engine.Data.GetStartBlocker(DateTime.UtcNow));   // parked, idling
        _form.Confirmed = true;
        Assert.True(Done(_form.StartAsync()), _form.LogText);
        Assert.True(SessionGate2.RegenerationCritical);
        Assert.True(Pump(() => _form.Engine.State == SessionState.Engine), _form.LogText);
        bool closed = false;
        _form.FormClosed += (_, _) => closed = true;
        _form.Close();
        Assert.False(closed);

        Assert.True(Done(_form.StopAsync()), _form.LogText);
        Assert.True(Pump(() => _form.Engine.State == SessionState.Stopped), _form.LogText);
        Assert.False(SessionGate2.RegenerationCritical);
        _form.Close();
        Assert.True(closed);
        Assert.False(SessionGate2.RegenerationSession);
    }

    [Fact]
    public void UnsupportedEngine_IsRefused_AndTheVehicleIsFreed()
    {
        Environment.SetEnvironmentVariable("STUB1939_ENGINE", null);   // the stand-in's own engine
        Assert.False(Done(_form.ConnectAsync()));
        Assert.Contains("identity not detected", _form.LogText);
        Assert.Null(_form.Engine);
        Assert.True(SessionGate2.CheckIdle(out _));
    }
}
