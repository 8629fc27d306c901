namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// <see cref="DateRangePreset"/> → concrete <c>[from, to]</c> resolution, evaluated in local time at submit.
/// </summary>
public static class DateRangePresets
{
    /// <summary>The preset preselected by default.</summary>
    public const DateRangePreset Default = DateRangePreset.Last7Days;

    public static IReadOnlyList<DateRangePreset> All { get; } = new[]
    {
        DateRangePreset.AllMessages,
        DateRangePreset.Last7Days,
        DateRangePreset.Last30Days,
        DateRangePreset.Last90Days,
        DateRangePreset.LastYear,
        DateRangePreset.Custom,
    };

    /// <summary>Window length meaning "no cap"; <see cref="DateRangeClamp.CutoffFor"/> yields no cutoff for it.</summary>
    public const int UnboundedWindowDays = int.MaxValue;

    /// <returns>The <see cref="DateRangePreset"/> to preselect for a conversation whose newest message is <paramref name="lastMessageDate"/>: a null timestamp or one at/past the last-7-days cutoff keeps <see cref="DateRangePreset.Last7Days"/>; clearly older reports <see cref="DateRangePreset.AllMessages"/>.</returns>
    public static DateRangePreset DefaultFor(DateTime? lastMessageDate)
    {
        if (lastMessageDate is not { } last)
            return DateRangePreset.Last7Days;

        // The unclamped Last7Days resolve always succeeds with a bound, so this branch is only a
        // guard.
        if (!TryResolve(DateRangePreset.Last7Days, out var cutoff, out _) || cutoff is not { } cutoffLocal)
            return DateRangePreset.Last7Days;

        // A last message exactly at the cutoff (today minus 7 days, midnight) still counts as
        // inside and keeps Last7Days.
        return last < cutoffLocal ? DateRangePreset.AllMessages : DateRangePreset.Last7Days;
    }

    public static string LabelFor(DateRangePreset preset) => preset switch
    {
        DateRangePreset.AllMessages => "All messages",
        DateRangePreset.Last7Days => "Last 7 days",
        DateRangePreset.Last30Days => "Last 30 days",
        DateRangePreset.Last90Days => "Last 90 days",
        DateRangePreset.LastYear => "Last year",
        DateRangePreset.Custom => "Custom range…",
        _ => preset.ToString(),
    };

    /// <summary>
    /// One tick before tomorrow's midnight, so an inclusive upper bound covers the whole of today.
    /// </summary>
    private static DateTime EndOfToday => DateTime.Today.AddDays(1).AddTicks(-1);

    public static bool TryResolve(DateRangePreset preset, out DateTime? from, out DateTime? to) =>
        TryResolve(preset, UnboundedWindowDays, out from, out to);

    /// <summary>Resolves <paramref name="preset"/> and clamps the result to <paramref name="windowDays"/>. When the clamp gives <see cref="DateRangePreset.AllMessages"/> a lower bound, the upper bound becomes the end of today.</summary>
    public static bool TryResolve(DateRangePreset preset, int windowDays, out DateTime? from, out DateTime? to)
    {
        if (!TryResolveUnclamped(preset, out from, out to))
            return false;
        (from, to) = DateRangeClamp.Apply(from, to, windowDays);
        // Only AllMessages reaches here with a null upper bound; once the clamp has given it a
        // lower bound, it gets today's end so both bounds are set.
        to ??= from is not null ? EndOfToday : null;
        return true;
    }

    /// <summary>
    /// Returns false for Custom and unknown values; callers such as LowerBoundFor then keep their
    /// own value.
    /// </summary>
    private static bool TryResolveUnclamped(DateRangePreset preset, out DateTime? from, out DateTime? to)
    {
        var today = DateTime.Today;
        var endOfToday = EndOfToday;

        switch (preset)
        {
            case DateRangePreset.AllMessages:
                (from, to) = (null, null);
                return true;
            case DateRangePreset.Last7Days:
                (from, to) = (today.AddDays(-7), endOfToday);
                return true;
            case DateRangePreset.Last30Days:
                (from, to) = (today.AddDays(-30), endOfToday);
                return true;
            case DateRangePreset.Last90Days:
                (from, to) = (today.AddDays(-90), endOfToday);
                return true;
            case DateRangePreset.LastYear:
                (from, to) = (today.AddYears(-1), endOfToday);
                return true;
            case DateRangePreset.Custom:
            default:
                (from, to) = (null, null);
                return false;
        }
    }
}
