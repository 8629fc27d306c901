using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Result of asking the Service to apply a confirmed update. Carries the Service outcome plus whether the system
/// remained usable / was relaunched. On a real refusal the durable Service cause code and bounded reason are
/// surfaced unchanged rather than being overwritten by an invented message.
/// </summary>
internal sealed record UpdateApplyResult(
    bool Success,
    ApplyUpdateOutcome Outcome,
    string? RefusalCause,
    string? RefusalMessage,
    DateTime? RetryAfterUtc)
{
    /// <summary>Apply succeeded and the updated system was launched.</summary>
    internal bool WasLaunched => Success && Outcome == ApplyUpdateOutcome.Launched;

    /// <summary>
    /// Message to display. A real Service refusal is shown verbatim (bounded text already surfaced); otherwise
    /// the fixed local text for the outcome is used.
    /// </summary>
    internal string DisplayMessage
    {
        get
        {
            // Unsuccessful calls, including Unreachable(), show the Service reason when present,
            // otherwise the fixed transport text.
            if (!Success)
            {
                return RefusalMessage ?? UnreachableMessage;
            }

            // A successful call reporting VerificationFailed falls back to the no-longer-available
            // text when no reason was supplied.
            if (Outcome == ApplyUpdateOutcome.VerificationFailed)
            {
                return RefusalMessage ?? NotAvailableMessage;
            }

            // Every other successful outcome shows the Service reason when present, otherwise the
            // generic refusal text.
            return RefusalMessage ?? RefusedMessage;
        }
    }

    /// <summary>
    /// No Service answer arrived, so cause, message and retry time are all null. ApplyFailed fills
    /// the required outcome.
    /// </summary>
    internal static UpdateApplyResult Unreachable() =>
        new(Success: false, Outcome: ApplyUpdateOutcome.ApplyFailed, RefusalCause: null, RefusalMessage: null, RetryAfterUtc: null);

    /// <summary>Fixed local-transport failure text - not a Service message.</summary>
    internal const string UnreachableMessage =
        "Couldn't reach the WeltaVio service to install the update. Try again in a moment.";

    /// <summary>Fixed text for an update that is no longer available, used when the Service supplied no reason.</summary>
    internal const string NotAvailableMessage =
        "This update is no longer available to install. Check for updates again.";

    /// <summary>
    /// Generic refusal text, used only when the Service supplied no bounded reason. A real Service refusal
    /// carries its own RefusalMessage and is shown verbatim.
    /// </summary>
    internal const string RefusedMessage = "The update can't be installed right now.";
}
