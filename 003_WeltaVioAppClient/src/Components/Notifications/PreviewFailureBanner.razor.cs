using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// Failure banner surfaced when the current conversation's preview status
/// has flipped to <c>failed</c>.
/// Renders its own surface rather than reusing a toast because the failure
/// is conversation-scoped. The sticky-banner cluster
/// (<see cref="ConnectionStatusBanner"/>, <see cref="ExportBanner"/>)
/// owns the host-shell scope; this banner owns the per-conversation scope.
///
/// Display-only from this component's perspective — the caller gates
/// <see cref="IsFailed"/> and wires the Retry and View details buttons via
/// <see cref="OnRetry"/> and <see cref="OnViewDetails"/>.
/// </summary>
public partial class PreviewFailureBanner
{
    /// <summary>
    /// True once the current conversation's preview has reached the
    /// <c>failed</c> terminal state (or the server has explicitly
    /// reported a failure for this conversation). The component hides
    /// itself when false so the caller can render it unconditionally
    /// inside the conversation-detail surface.
    /// </summary>
    [Parameter, EditorRequired]
    public bool IsFailed { get; set; }

    /// <summary>
    /// Optional technical detail (auth denial, timeout, parse error) the
    /// banner appends as a subtitle when present. End-users see the short
    /// "Preview could not be generated." line; admins can read the detail
    /// to decide whether to fix the chain or just retry.
    /// </summary>
    [Parameter]
    public string? Reason { get; set; }

    /// <summary>
    /// Fires when the user clicks "Retry". The button is rendered only when
    /// this callback is bound.
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    /// <summary>
    /// Fires when the user clicks "View details".
    /// The button is rendered only when this callback is bound.
    /// </summary>
    [Parameter]
    public EventCallback OnViewDetails { get; set; }

    /// <summary>
    /// Guarded so a click on a button rendered while bound does nothing once the callback is
    /// removed.
    /// </summary>
    private async Task RetryAsync()
    {
        if (OnRetry.HasDelegate)
        {
            await OnRetry.InvokeAsync();
        }
    }

    /// <summary>
    /// Same guard as RetryAsync; the button itself is only rendered while OnViewDetails is bound.
    /// </summary>
    private async Task ViewDetailsAsync()
    {
        if (OnViewDetails.HasDelegate)
        {
            await OnViewDetails.InvokeAsync();
        }
    }
}
