using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

/// <summary>
/// Default Windows implementation of <see cref="IDeviceChurnDiagnostics"/>: keeps a capped, pruned
/// per-UDID list of supersession timestamps and projects a <see cref="DeviceChurnSnapshot"/> on demand.
/// </summary>
/// <remarks>
/// <para>
/// Callers record a supersession via <see cref="RecordSupersession"/> each time a tracked device's
/// entry is replaced by a re-enumeration, and read back the recent supersession count and quiet time
/// via <see cref="GetChurn"/>.
/// </para>
/// <para>
/// Memory is bounded: timestamps older than <see cref="HistoryWindow"/> are pruned on every call
/// (<see cref="RecordSupersession"/> and <see cref="GetChurn"/>), and the per-UDID list is hard-capped
/// at <see cref="MaxRetainedPerDevice"/> entries so a burst of reports cannot
/// grow the dictionary without bound before the time-window pruner catches up. <see cref="HistoryWindow"/>
/// is intentionally a superset of <see cref="CorrelationWindow"/> so the prune window never trims
/// entries that are still inside the correlation-eligible count.
/// </para>
/// <para>
/// Thread-safety: every public method takes a single shared lock. Operations are short and bounded,
/// so a single lock is sufficient and avoids the complexity of per-UDID or concurrent-map designs.
/// </para>
/// </remarks>
internal sealed class DeviceChurnDiagnostics : IDeviceChurnDiagnostics
{
    internal const int MaxRetainedPerDevice = 512;

    internal static readonly TimeSpan CorrelationWindow = TimeSpan.FromMinutes(5);

    internal static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(30);

    private readonly Dictionary<string, List<DateTime>> _history =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();

    /// <inheritdoc />
    public void RecordSupersession(string udid, DateTime atUtc)
    {
        // Null or empty keys are ignored rather than stored under an empty key.
        if (string.IsNullOrEmpty(udid))
        {
            return;
        }

        lock (_gate)
        {
            if (!_history.TryGetValue(udid, out var times))
            {
                times = [];
                _history[udid] = times;
            }

            // Timestamps are appended in call order; Prune and the times[^1] read assume callers
            // report them in non-decreasing time.
            times.Add(atUtc);
            // Pruning against the newly recorded time keeps the list bounded even when GetChurn is
            // never called.
            Prune(times, atUtc);
        }
    }

    /// <inheritdoc />
    public DeviceChurnSnapshot GetChurn(string udid, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(udid))
        {
            return DeviceChurnSnapshot.Empty;
        }

        lock (_gate)
        {
            if (!_history.TryGetValue(udid, out var times) || times.Count == 0)
            {
                return DeviceChurnSnapshot.Empty;
            }

            Prune(times, nowUtc);
            if (times.Count == 0)
            {
                return DeviceChurnSnapshot.Empty;
            }

            var correlationFloor = nowUtc - CorrelationWindow;
            // Counts only the last 5 minutes. For example, entries at now-40s, now-4m and now-20m
            // give recent = 2, while all three stay retained.
            var recent = times.Count(t => t >= correlationFloor);
            // The last element is taken as the newest, which holds only if entries were recorded
            // in order.
            var lastSupersession = times[^1];
            var quiet = nowUtc - lastSupersession;
            if (quiet < TimeSpan.Zero)
            {
                // A supersession stamped after nowUtc (caller clock skew) must not produce a
                // negative quiet time.
                quiet = TimeSpan.Zero;
            }

            return new DeviceChurnSnapshot(recent, quiet);
        }
    }

    private static void Prune(List<DateTime> times, DateTime now)
    {
        // Trim by window first, then by hard cap: the per-device ledger must stay bounded even if the
        // window-prune path falls behind under a burst of notifications.
        var historyFloor = now - HistoryWindow;
        var dropCount = 0;
        // The scan stops at the first entry still inside the window, so an out-of-order older
        // entry further on survives until the cap removes it.
        while (dropCount < times.Count && times[dropCount] < historyFloor)
        {
            dropCount++;
        }

        if (dropCount > 0)
        {
            times.RemoveRange(0, dropCount);
        }

        // The oldest entries are dropped first. For example, 515 entries inside the window lose
        // the first 3 and leave 512.
        var excess = times.Count - MaxRetainedPerDevice;
        if (excess > 0)
        {
            times.RemoveRange(0, excess);
        }
    }
}
