namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Outcome of <see cref="ApplyUpdateRequest"/>.
/// </summary>
public class ApplyUpdateResponse : ResponseBase
{
    /// <summary>What the apply did.</summary>
    public ApplyUpdateOutcome Outcome { get; set; }

    /// <summary>
    /// The refusal cause when the apply was refused. Null otherwise.
    /// </summary>
    public string? RefusalCause { get; set; }

    /// <summary>The refusal message when the apply was refused. Null otherwise.</summary>
    public string? RefusalMessage { get; set; }

    /// <summary>When the apply is cooling down, the UTC time before which it cannot be retried;
    /// otherwise null.</summary>
    public DateTime? RetryAfterUtc { get; set; }
}
