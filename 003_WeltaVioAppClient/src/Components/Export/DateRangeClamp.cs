namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Pure clamp helper feeding the Date Range picker's blur-echo
/// (<see cref="DateRangeRequest.IsClamped"/>).
/// </summary>
public static class DateRangeClamp
{
    /// <summary>The oldest date the free-plan window permits, or <see langword="null"/> when the window is unbounded.</summary>
    public static DateTime? CutoffFor(int windowDays) =>
        windowDays is > 0 and not int.MaxValue ? DateTime.Today.AddDays(-windowDays) : null;

    /// <summary>Narrows <paramref name="from"/> to the cutoff when it is <see langword="null"/> or older. An unbounded window leaves both bounds unchanged.</summary>
    public static (DateTime? From, DateTime? To) Apply(DateTime? from, DateTime? to, int windowDays)
    {
        // A window of zero, a negative window or int.MaxValue yields no cutoff, so the range
        // passes through untouched.
        if (CutoffFor(windowDays) is not { } cutoff)
            return (from, to);

        // A null lower bound means all messages, so it is raised to the cutoff too. Example:
        // windowDays 30 and from 60 days ago give today minus 30.
        DateTime? clampedFrom = from is { } f && f >= cutoff ? f : cutoff;
        return (clampedFrom, to);
    }

    /// <summary>True exactly when <paramref name="from"/> is <see langword="null"/> (All messages) or older than the free-plan cutoff — the picker's blur-echo firing condition.</summary>
    public static bool IsClamped(DateTime? from, int windowDays) =>
        CutoffFor(windowDays) is { } cutoff && (from is not { } f || f < cutoff);
}
