/*
 * Checks stored shell window bounds against the monitor work areas passed in and adjusts them.
 * SelectScale picks the DPI scale of the monitor the stored rectangle overlaps most. Resolve then
 * rejects unusable sizes or origins, picks the best-overlapping work area, shrinks the size to fit
 * it, and moves the origin only when the window would not be visible enough on any usable area.
 * Both use OverlapArea, and on a tie the earlier monitor in the list wins.
 */
using WeltaVio.Wpf.Chrome;

namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Pure framework-independent policy for deciding which physical monitor an
/// owned shell roundtrip should use. It validates already-selected OS facts
/// (work areas and source DPI) rather than discovering display state itself.
/// </summary>
public static class ShellWindowPlacementPolicy
{
    /// <summary>
    /// Smallest strip that must stay on screen for a stored origin to be kept; a window smaller
    /// than this on an axis must be fully visible on that axis.
    /// </summary>
    public const double MinimumVisibleWidth = 120;
    public const double MinimumVisibleHeight = 40;

    public static DipScale SelectScale(
        ShellWindowBounds stored,
        IReadOnlyList<MonitorWorkArea> monitors)
    {
        var fallback = DipScale.Identity;
        var bestArea = 0.0;

        foreach (var monitor in monitors)
        {
            if (!monitor.Area.IsUsable)
            {
                continue;
            }

            var physical = monitor.Scale.ToPhysical(stored);
            var area = OverlapArea(
                physical.X,
                physical.Y,
                physical.Width,
                physical.Height,
                monitor.Area);
            // Strict comparison: zero overlap never wins, so with no overlapping usable monitor
            // the result stays Identity, and equal overlaps keep the earlier monitor.
            if (area <= bestArea)
            {
                continue;
            }

            bestArea = area;
            fallback = monitor.Scale;
        }

        return fallback;
    }

    public static ShellWindowBounds? Resolve(
        ShellWindowBounds? stored,
        IReadOnlyList<WorkArea> workAreas,
        double minWidth,
        double minHeight)
    {
        if (stored == null)
        {
            return null;
        }

        // Rejects NaN, infinite, zero, negative or below-minimum sizes before any geometry runs.
        if (!IsUsableExtent(stored.Width, minWidth) ||
            !IsUsableExtent(stored.Height, minHeight))
        {
            return null;
        }

        if (!double.IsFinite(stored.X) || !double.IsFinite(stored.Y))
        {
            return null;
        }

        var usable = workAreas.Where(area => area.IsUsable).ToList();
        // No usable work area gives null, the same as any other rejected input.
        if (usable.Count == 0)
        {
            return null;
        }

        // Each extent is capped at the target's size; e.g. a stored width of 2500 on a 1920-wide
        // area becomes 1920.
        var target = SelectTargetWorkArea(stored, usable);
        var width = Math.Min(stored.Width, target.Width);
        var height = Math.Min(stored.Height, target.Height);
        width = Math.Max(width, Math.Min(minWidth, target.Width));
        height = Math.Max(height, Math.Min(minHeight, target.Height));

        var (x, y) = ClampOrigin(stored, width, height, target, usable);

        return stored with { X = x, Y = y, Width = width, Height = height };
    }

    private static WorkArea SelectTargetWorkArea(
        ShellWindowBounds stored,
        IReadOnlyList<WorkArea> usable)
    {
        // Defaults to the first usable area, which is returned when the stored rectangle overlaps
        // none of them.
        var best = usable[0];
        var bestArea = 0.0;

        foreach (var area in usable)
        {
            var overlap = OverlapArea(
                stored.X,
                stored.Y,
                stored.Width,
                stored.Height,
                area);
            if (overlap <= bestArea)
            {
                continue;
            }

            bestArea = overlap;
            best = area;
        }

        return best;
    }

    private static (double X, double Y) ClampOrigin(
        ShellWindowBounds stored,
        double width,
        double height,
        WorkArea target,
        IReadOnlyList<WorkArea> usable)
    {
        // Any usable area counts, so a window spanning monitors keeps its origin even if the
        // target alone would clip it.
        if (usable.Any(area =>
                IsSufficientlyVisible(stored.X, stored.Y, width, height, area)))
        {
            return (stored.X, stored.Y);
        }

        // Slides the window just inside the target; e.g. Left 0, Right 1920, width 1000, X 1500
        // gives Min(1500, 920) = 920. Since width never exceeds the target width, Right - width is
        // never below Left.
        var x = Math.Max(target.Left, Math.Min(stored.X, target.Right - width));
        var y = Math.Max(target.Top, Math.Min(stored.Y, target.Bottom - height));
        return (x, y);
    }

    private static bool IsSufficientlyVisible(
        double x,
        double y,
        double width,
        double height,
        WorkArea area)
    {
        var visibleWidth = Math.Min(x + width, area.Right) - Math.Max(x, area.Left);
        var visibleHeight = Math.Min(y + height, area.Bottom) - Math.Max(y, area.Top);
        return visibleWidth >= Math.Min(MinimumVisibleWidth, width) &&
               visibleHeight >= Math.Min(MinimumVisibleHeight, height);
    }

    private static double OverlapArea(
        double x,
        double y,
        double width,
        double height,
        WorkArea area)
    {
        var overlapWidth = Math.Min(x + width, area.Right) - Math.Max(x, area.Left);
        var overlapHeight = Math.Min(y + height, area.Bottom) - Math.Max(y, area.Top);
        // A zero or negative extent means the rectangles do not overlap, which counts as zero
        // area.
        return overlapWidth <= 0 || overlapHeight <= 0
            ? 0
            : overlapWidth * overlapHeight;
    }

    private static bool IsUsableExtent(double value, double minimum)
    {
        return double.IsFinite(value) && value > 0 && value >= minimum;
    }
}
