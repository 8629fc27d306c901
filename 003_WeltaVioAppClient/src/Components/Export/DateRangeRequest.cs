namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Resolves a preset to the same local-Today lower bound <see cref="DateRangePresets.TryResolve(DateRangePreset, int, out DateTime?, out DateTime?)"/> yields as the start bound —
/// the value the in-app clamp and blur-echo evaluate.
/// </summary>
public static class DateRangeRequest
{
    /// <summary><see cref="DateRangePreset.Custom"/> lower bound → <paramref name="customFrom"/> unchanged; anything else → that preset's resolved bound (null for <see cref="DateRangePreset.AllMessages"/>).</summary>
    public static DateTime? LowerBoundFor(DateRangePreset preset, DateTime? customFrom) =>
        preset == DateRangePreset.Custom
            ? customFrom
            : DateRangePresets.TryResolve(preset, out var from, out _) ? from : customFrom;

    /// <summary>
    /// Custom evaluates the user's own start date; presets evaluate their unclamped bound, so
    /// AllMessages (null) always counts as clamped when a window is set.
    /// </summary>
    public static bool IsClamped(DateRangePreset preset, DateTime? customFrom, int windowDays) =>
        DateRangeClamp.IsClamped(LowerBoundFor(preset, customFrom), windowDays);
}
