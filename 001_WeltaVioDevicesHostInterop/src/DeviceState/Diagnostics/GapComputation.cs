namespace WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

/// <summary>
/// Pure helpers for computing and formatting the gap between a device's last Remove and its next Add,
/// so every diagnostics emit shares the same <c>TimeSpan</c> math and <c>F1</c> formatting.
/// Kept tiny on purpose; no state, no logging — the caller decides what to do with the result.
/// </summary>
internal static class GapComputation
{
    /// <summary>
    /// Computes the gap between <paramref name="lastRemoveAt"/> and <paramref name="addAt"/>. Returns null
    /// when there is no prior Remove: first attach for this UDID, or first attach since the host started.
    /// </summary>
    public static TimeSpan? Compute(
        DateTime? lastRemoveAt,
        DateTime addAt)
    {
        // A null lastRemoveAt means this UDID has no prior Remove, so no gap exists.
        if (lastRemoveAt is not DateTime removeAt)
        {
            return null;
        }

        var gap = addAt - removeAt;
        // Clamped so that clock skew, where the Add is stamped before the Remove, reads as zero
        // and never negative.
        return gap < TimeSpan.Zero ? TimeSpan.Zero : gap;
    }

    /// <summary>
    /// Formats a one-line annotation suitable for appending to the singular <c>Add/Present</c> reason
    /// string. Returns empty string when <paramref name="lastRemoveAt"/> is null.
    /// </summary>
    public static string FormatReAddAnnotation(DateTime? lastRemoveAt, DateTime addAt)
    {
        var gap = Compute(lastRemoveAt, addAt);
        return gap is null
            ? string.Empty
            : $" [re-add gap {gap.Value.TotalSeconds:F1}s since last Remove]";
    }

    /// <summary>
    /// Returns the gap in milliseconds as a nullable long, suitable for inclusion in structured-log
    /// payloads (e.g. JSON-Lines diagnostics). Returns null when there is no prior Remove.
    /// </summary>
    public static long? GapMilliseconds(DateTime? lastRemoveAt, DateTime addAt)
    {
        var gap = Compute(lastRemoveAt, addAt);
        // The cast truncates toward zero, so 1234.9 ms becomes 1234.
        return gap is null ? null : (long)gap.Value.TotalMilliseconds;
    }
}
