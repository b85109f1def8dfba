namespace Diagnostics;

/// <summary>
/// Marks the controls that take a place on the dashboard (gauges, lamps, the fixed layout panel).
/// </summary>
internal interface IDashboardSlot
{
}
