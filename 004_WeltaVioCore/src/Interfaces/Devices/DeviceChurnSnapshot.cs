using System;

namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// A snapshot of recent device supersession churn. Produced
/// by <see cref="IDeviceChurnTracker"/>; drives the 30-second post-supersede
/// warning and the once-per-diagnostic-report churn summary.
/// </summary>
/// <param name="RecentSupersessionCount">Supersede events since the process started.</param>
/// <param name="TimeSinceLastSupersede">Elapsed time since the most recent one; null if none.</param>
public sealed record DeviceChurnSnapshot(
    int RecentSupersessionCount,
    TimeSpan? TimeSinceLastSupersede)
{
    /// <summary>The no-churn-yet baseline.</summary>
    public static readonly DeviceChurnSnapshot Empty = new(0, null);
}
