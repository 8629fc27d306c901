namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Monitor snapshot adapted from the shared chrome enumerator. Device identity
/// is replaced with the monitor rectangle so the shell policy can be tested
/// without native display fixtures.
/// </summary>
public sealed class MonitorWorkAreaProvider : IWorkAreaProvider
{
    public IReadOnlyList<MonitorWorkArea> GetWorkAreas()
    {
        // Unusable monitors are dropped here, so the policy never sees them, although it also
        // filters them itself.
        return Wpf.Chrome.MonitorGeometry.All()
            .Select(ToMonitorWorkArea)
            .Where(monitor => monitor.Area.IsUsable)
            .ToList();
    }

    private static MonitorWorkArea ToMonitorWorkArea(Wpf.Chrome.MonitorRects rects)
    {
        // Width and height come from the edge differences of the work rectangle, which excludes
        // the taskbar.
        var area = new WorkArea(
            rects.WorkLeft,
            rects.WorkTop,
            rects.WorkRight - rects.WorkLeft,
            rects.WorkBottom - rects.WorkTop);
        return new MonitorWorkArea(area, DipScale.FromDpi(rects.Dpi));
    }
}
