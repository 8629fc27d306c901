using System;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// Sticky live progress region for the server's pipeline phase.
/// Shows the phase label, a clamped percentage bar, and an optional
/// estimated-time-remaining row.
/// </summary>
public partial class SyncProgressBanner
{
    /// <summary>
    /// Whether a pipeline action is in flight. The banner hides entirely
    /// while this is false.
    /// </summary>
    [Parameter]
    public bool IsActive { get; set; }

    /// <summary>
    /// Human-readable <c>Phase</c> label. Falls back to "Syncing…" when blank.
    /// </summary>
    [Parameter]
    public string? PhaseLabel { get; set; }

    /// <summary>Server-computed 0–100 progress value.</summary>
    [Parameter]
    public double PercentComplete { get; set; }

    /// <summary>
    /// Server-computed estimated seconds remaining. Formatted as <c>Xm Ys</c>
    /// (or <c>Ys</c> when under one minute); pass <c>null</c> (or a value
    /// of zero or less) to hide the ETR row.
    /// </summary>
    [Parameter]
    public double? EstimatedTimeRemainingSeconds { get; set; }

    /// <summary>
    /// Out-of-range server values such as -5 or 130 render as 0% and 100%, keeping the bar width
    /// and aria-valuenow within 0–100.
    /// </summary>
    private double ClampedPercent => Math.Clamp(PercentComplete, 0, 100);

    /// <summary>
    /// Whitespace-only labels also fall back, so the phase slot is never visually empty.
    /// </summary>
    private string DisplayPhase => string.IsNullOrWhiteSpace(PhaseLabel) ? "Syncing…" : PhaseLabel!;

    private string? EtrText
    {
        get
        {
            // Null, zero and negative estimates all hide the ETR row rather than showing "0s".
            if (EstimatedTimeRemainingSeconds is not { } seconds || seconds <= 0)
            {
                return null;
            }

            // Math.Round uses banker's rounding by default: 89.5 becomes 90 and 90.5 also becomes
            // 90. A value below 0.5, such as 0.3, still shows "0s".
            int whole = (int)Math.Round(seconds);
            int minutes = whole / 60;
            int remainder = whole % 60;
            // Seconds are zero-padded only when minutes are shown: 125.4 gives "2m 05s", while 42
            // gives "42s".
            return minutes > 0 ? $"{minutes}m {remainder:00}s" : $"{remainder}s";
        }
    }
}
