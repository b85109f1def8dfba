namespace FlashTool;

/// <summary>
/// The module reads of a scan job: DiagnosticScanner's UDS/legacy fault reads over PGN 0xDA00,
/// run while DiagnosticScanner.Enabled (or AutoMx) is set. Each step waits at most its own
/// deadline, so a module that does not answer only delays its own result.
/// </summary>
internal sealed partial class SessionRecorder
{
    private readonly DiagnosticScanner _quet = new DiagnosticScanner();

    partial void StartModules()
    {
        _quet.Log = Log;
        // A scan job reads the modules at once instead of after the usual start delay.
        _quet.ResetCycleIfIdle();
    }

    partial void PollModules(double now)
    {
        lock (_khoa) _quet.PollWithSource(now, _giai, _kenh, SendToModule);
    }

    partial void OnModuleFrame(FrameRecord f, byte[] b)
    {
        lock (_khoa) _quet.ProcessResponse(f, b, OwnAddress, SendToModule, Now);
    }

    partial void RestartModules() { _quet.ResetCycleIfIdle(); }

    partial void StopModules() { _quet.StopExtendedSession(SendToModule); }

    partial void FillModules(BattleReport r)
    {
        r.OemFaults = _quet.CollectAllEntries();
        r.OemReadStatus = _quet.BuildStatusText();
    }

    partial void WriteModuleReport(string dir) { Try(() => _quet.WriteDiagnosticsReport(dir)); }
}
