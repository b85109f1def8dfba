namespace Diagnostics;

/// <summary>
/// A screen of the main window that shows the current session; MainWindow refreshes the shown one.
/// </summary>
internal interface IDashboardHost
{
    void Refresh(SpeedTestSession model);
}
