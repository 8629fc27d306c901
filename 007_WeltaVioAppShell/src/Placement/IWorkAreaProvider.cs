namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Platform seam for live monitor facts. Tests supply snapshots and the app
/// adapts Windows monitor enumeration before calling shared policy.
/// </summary>
public interface IWorkAreaProvider
{
    /// <summary>
    /// Returns physical work areas paired with each monitor's DIP scale.
    /// </summary>
    IReadOnlyList<MonitorWorkArea> GetWorkAreas();
}
