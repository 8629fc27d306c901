using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Chrome;

/// <summary>
/// Sidebar status bar — shows logical-sync state plus the last-synced
/// timestamp.
///
/// <para>
/// <b>States.</b> The component has three discrete render modes:
///
/// <list type="bullet">
///   <item><description><see cref="SyncStatusKind.Idle"/> — renders "Synced" + last-sync timestamp (or "Synced" alone if no sync has completed).</description></item>
///   <item><description><see cref="SyncStatusKind.Syncing"/> — sync is in flight. Renders "Syncing…" with a spinner glyph.</description></item>
///   <item><description><see cref="SyncStatusKind.Unavailable"/> — service is unavailable. Renders "Service unavailable" and suppresses last-sync text.</description></item>
/// </list>
/// </para>
///
/// <para>
/// <b>Timestamp arithmetic.</b> <see cref="LastSynced"/> is a
/// <see cref="Nullable{DateTime}"/>; null + Idle renders "Synced" alone.
/// <see cref="Now"/> is also parameter-bound so tests can fix it to a
/// deterministic value; the default path falls back to <see
/// cref="DateTime.Now"/> when the parent doesn't supply one.
/// </para>
/// </summary>
public partial class SyncStatusBar : ComponentBase
{
    /// <summary>
    /// Three discrete render modes. <see cref="Idle"/> is the default.
    /// </summary>
    public enum SyncStatusKind
    {
        /// <summary>
        /// Idle is 0, so an unset or default status falls back to the timestamp text.
        /// </summary>
        Idle = 0,
        Syncing = 1,
        Unavailable = 2
    }

    /// <summary>Current operational state. Defaults to <see cref="SyncStatusKind.Idle"/>.</summary>
    [Parameter] public SyncStatusKind Status { get; set; } = SyncStatusKind.Idle;

    /// <summary>
    /// Timestamp of the last successful sync. Null when no sync has completed
    /// yet — renders as "Synced" with no trailing timestamp.
    /// </summary>
    [Parameter] public DateTime? LastSynced { get; set; }

    /// <summary>
    /// Wall-clock instant for the relative-timestamp formatter. Parameter-
    /// bound for deterministic test assertions; the component falls back to
    /// <see cref="DateTime.Now"/> when null.
    /// </summary>
    [Parameter] public DateTime? Now { get; set; }

    /// <summary>
    /// Resolves to the operator-facing status copy. Idle composes its text
    /// from the timestamp; the other two modes have fixed copy.
    /// </summary>
    private string StatusText => Status switch
    {
        SyncStatusKind.Syncing => "Syncing…",
        SyncStatusKind.Unavailable => "Service unavailable",
        _ => IdleText
    };

    /// <summary>
    /// Idle text composes "Synced" + a relative timestamp when available.
    /// With no <see cref="LastSynced"/> the text is just "Synced".
    /// </summary>
    private string IdleText => LastSynced is { } lastSynced
        ? $"Synced {RelativeAgo(lastSynced, Now ?? DateTime.Now)}"
        : "Synced";

    /// <summary>
    /// Bucketed relative-time formatter. Four discrete buckets:
    ///
    /// <list type="bullet">
    ///   <item><description>under 60s → "just now"</description></item>
    ///   <item><description>60s+ &lt; 60m → "N min ago"</description></item>
    ///   <item><description>60m+ &lt; 24h → "N hours ago" (singular when N=1)</description></item>
    ///   <item><description>24h+ → "N days ago" (singular when N=1)</description></item>
    /// </list>
    /// </summary>
    private static string RelativeAgo(DateTime when, DateTime now)
    {
        // Both instants are compared as given, so LastSynced and Now should share the same
        // DateTimeKind; mixing UTC and local time shifts the result by the offset.
        var delta = now - when;
        // A LastSynced later than Now, such as clock skew, is treated as zero and reads "just now"
        // instead of a negative age.
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalSeconds < 60d) return "just now";
        if (delta.TotalMinutes < 60d)
        {
            // Truncates rather than rounds: 119 seconds gives "1 min ago". This bucket has no
            // singular or plural form.
            var mins = (int)delta.TotalMinutes;
            return $"{mins} min ago";
        }
        if (delta.TotalHours < 24d)
        {
            // 90 minutes truncates to 1 and reads "1 hour ago"; 23h59m reads "23 hours ago".
            var hours = (int)delta.TotalHours;
            return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
        }
        // 47 hours truncates to "1 day ago"; days are elapsed 24-hour spans, not calendar days.
        var days = (int)delta.TotalDays;
        return days == 1 ? "1 day ago" : $"{days} days ago";
    }
}
