using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// Sticky banner for one or more PDF exports. Accepts
/// either the explicit <see cref="State"/> (the batch flow)
/// or, for backward compat with the single-export host, a
/// <see cref="IsComplete"/> boolean that maps to
/// <see cref="ExportBannerState.Hidden"/> /
/// <see cref="ExportBannerState.Complete"/> when <see cref="State"/> is null.
/// </summary>
public partial class ExportBanner
{
    /// <summary>
    /// State of the export flow: Hidden (nothing to show), InProgress (a hub
    /// call is in flight), Complete (the <c>exportComplete</c> event arrived),
    /// Error (the export failed), and the two batch states for multi-item
    /// PDF exports.
    /// </summary>
    public enum ExportBannerState
    {
        /// <summary>Banner is not rendered at all.</summary>
        Hidden,
        /// <summary>An export is in flight; show the indeterminate in-progress copy.</summary>
        InProgress,
        /// <summary>An export has finished; show the file name and Download/Show-in-folder actions.</summary>
        Complete,
        /// <summary>The export failed; show the error message and a retry affordance.</summary>
        Error,
        /// <summary>A multi-item PDF export hub call is in flight.</summary>
        BatchInProgress,
        /// <summary>A multi-item PDF export hub call has completed.</summary>
        BatchComplete,
    }

    /// <summary>
    /// When set, this overrides IsComplete entirely, including Hidden. Null defers to the boolean
    /// fallback.
    /// </summary>
    [Parameter]
    public ExportBannerState? State { get; set; }

    /// <summary>
    /// Boolean fallback for the existing single-export host. When
    /// <see cref="State"/> is null, the banner maps <c>IsComplete == false</c>
    /// to <see cref="ExportBannerState.Hidden"/> and <c>true</c> to
    /// <see cref="ExportBannerState.Complete"/>.
    /// </summary>
    [Parameter]
    public bool IsComplete { get; set; }

    /// <summary>Single-export id; consumed by <c>OnDownloadRequested</c>.</summary>
    [Parameter]
    public string? ExportId { get; set; }

    /// <summary>Single-export file name to display in the complete state.</summary>
    [Parameter]
    public string? FileName { get; set; }

    /// <summary>
    /// Error message to display in the <see cref="ExportBannerState.Error"/>
    /// state. Server-supplied messages are short plain-text strings; the
    /// caller is responsible for sanitising them before passing in
    /// (Razor's default HTML encoding still applies).
    /// </summary>
    [Parameter]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Total number of items in the in-flight / completed batch PDF export.
    /// Consumed by the <see cref="ExportBannerState.BatchInProgress"/> and
    /// <see cref="ExportBannerState.BatchComplete"/> branches.
    /// </summary>
    [Parameter]
    public int BatchTotal { get; set; }

    /// <summary>Fires with the export id when the user clicks Download (complete state).</summary>
    [Parameter]
    public EventCallback<string?> OnDownloadRequested { get; set; }

    /// <summary>
    /// Fires when the user clicks the "Show in folder" affordance. The button
    /// is rendered only in the complete and batch-complete states, and only
    /// when this callback is bound.
    /// </summary>
    [Parameter]
    public EventCallback OnRevealRequested { get; set; }

    /// <summary>
    /// Bound only for the Error state. With no delegate, Error shows no Retry button, only Dismiss.
    /// </summary>
    [Parameter]
    public EventCallback OnRetryRequested { get; set; }

    /// <summary>
    /// Dismiss is offered in Complete, Error and BatchComplete. The banner does not hide itself;
    /// the caller must change State or IsComplete in response.
    /// </summary>
    [Parameter]
    public EventCallback OnDismissed { get; set; }

    /// <summary>
    /// Single source of truth for every derived member below. For example, State = null with
    /// IsComplete = true gives Complete, and State = Error with IsComplete = true gives Error.
    /// </summary>
    private ExportBannerState Resolved
        => State ?? (IsComplete ? ExportBannerState.Complete : ExportBannerState.Hidden);

    /// <summary>
    /// In-progress states are not dismissible, so a running export cannot be hidden while its hub
    /// call is in flight.
    /// </summary>
    private bool Dismissible => Resolved is ExportBannerState.Complete or ExportBannerState.Error
        or ExportBannerState.BatchComplete;

    /// <summary>
    /// Only failures use "alert", which interrupts assistive tech. Every other state is announced
    /// politely as "status".
    /// </summary>
    private string Role => Resolved == ExportBannerState.Error ? "alert" : "status";

    /// <summary>
    /// The suffix feeds the "export-banner--{suffix}" CSS modifier. Hidden never renders, so
    /// "hidden" is only a fallback.
    /// </summary>
    private string StateClass => Resolved switch
    {
        ExportBannerState.InProgress => "in-progress",
        ExportBannerState.Complete => "complete",
        ExportBannerState.Error => "error",
        ExportBannerState.BatchInProgress => "batch-in-progress",
        ExportBannerState.BatchComplete => "batch-complete",
        _ => "hidden",
    };

    /// <summary>
    /// The batch states reuse the single-export glyphs. An empty icon only occurs for Hidden, which
    /// is not rendered.
    /// </summary>
    private string Icon => Resolved switch
    {
        ExportBannerState.InProgress => "…",
        ExportBannerState.Complete => "✓",
        ExportBannerState.Error => "!",
        ExportBannerState.BatchInProgress => "…",
        ExportBannerState.BatchComplete => "✓",
        _ => string.Empty,
    };

    /// <summary>
    /// Batch copy embeds BatchTotal verbatim, so a caller that leaves it at 0 shows "Exporting 0
    /// conversations…".
    /// </summary>
    private string HeadlineText => Resolved switch
    {
        ExportBannerState.InProgress => "Preparing your export…",
        ExportBannerState.Complete => "Export complete",
        ExportBannerState.Error => "Export failed",
        ExportBannerState.BatchInProgress => $"Exporting {BatchTotal} conversations…",
        ExportBannerState.BatchComplete => $"Export complete — {BatchTotal} PDFs saved",
        _ => string.Empty,
    };

    /// <summary>
    /// The "or" pattern binds to Resolved before "&amp;&amp;" is applied. This means a bound
    /// delegate plus either complete state, and never the in-progress or Error states.
    /// </summary>
    private bool ShowReveal => OnRevealRequested.HasDelegate
        && Resolved is ExportBannerState.Complete or ExportBannerState.BatchComplete;

    /// <summary>
    /// Guarded even though rendering already requires a delegate, so a stale button does nothing
    /// after unbinding.
    /// </summary>
    private async Task RevealAsync()
    {
        if (OnRevealRequested.HasDelegate)
        {
            await OnRevealRequested.InvokeAsync();
        }
    }

    /// <summary>
    /// Passes the ExportId as currently set, which may be null. The handler must cope with a
    /// missing id.
    /// </summary>
    private async Task DownloadAsync()
    {
        if (OnDownloadRequested.HasDelegate)
        {
            await OnDownloadRequested.InvokeAsync(ExportId);
        }
    }

    /// <summary>
    /// No-op when unbound, matching the render condition for the Retry button.
    /// </summary>
    private async Task RetryAsync()
    {
        if (OnRetryRequested.HasDelegate)
        {
            await OnRetryRequested.InvokeAsync();
        }
    }

    /// <summary>
    /// No-op when unbound; the banner then stays visible until the caller changes its inputs.
    /// </summary>
    private async Task DismissAsync()
    {
        if (OnDismissed.HasDelegate)
        {
            await OnDismissed.InvokeAsync();
        }
    }
}
