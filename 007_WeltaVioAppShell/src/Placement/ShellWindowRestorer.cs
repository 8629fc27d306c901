namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Platform-owned restoration policy: read the only durable authority
/// (storage), check every user-controlled value against live OS display
/// facts, and fail closed. Any corrupt or surprising input yields null so
/// the caller creates the window through normal Windows startup placement.
/// </summary>
public sealed class ShellWindowRestorer
{
    private readonly ShellWindowBoundsStore _store;
    private readonly IWorkAreaProvider _workAreas;
    private readonly double _minWidth;
    private readonly double _minHeight;

    public ShellWindowRestorer(
        ShellWindowBoundsStore store,
        IWorkAreaProvider workAreas,
        double minWidth,
        double minHeight)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(workAreas);
        _store = store;
        _workAreas = workAreas;
        _minWidth = minWidth;
        _minHeight = minHeight;
    }

    /// <summary>
    /// Stored bounds are in DIPs. They are converted to physical pixels with the chosen monitor's
    /// scale, checked against physical work areas with minimums scaled the same way, then converted
    /// back.
    /// </summary>
    public async Task<ShellWindowBounds?> ResolveAsync(
        CancellationToken ct = default)
    {
        try
        {
            var stored = await _store.ReadAsync(ct).ConfigureAwait(false);
            if (stored == null)
            {
                return null;
            }

            var monitors = _workAreas.GetWorkAreas();
            // The scale must be chosen before Resolve because the work areas are physical while
            // the minimums are given in DIPs.
            var scale = ShellWindowPlacementPolicy.SelectScale(stored, monitors);
            var physical = ShellWindowPlacementPolicy.Resolve(
                scale.ToPhysical(stored),
                monitors.Select(monitor => monitor.Area).ToList(),
                _minWidth * scale.Factor,
                _minHeight * scale.Factor);

            return physical == null ? null : scale.ToDips(physical);
        }
        catch (Exception)
        {
            // Restoration is an optimization, not a launch prerequisite:
            // any failure degrades to the normal OS-managed placement.
            return null;
        }
    }
}
