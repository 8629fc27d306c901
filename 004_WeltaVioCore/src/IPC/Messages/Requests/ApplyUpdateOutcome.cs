namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>What happened to a ApplyUpdate request.</summary>
public enum ApplyUpdateOutcome
{
    /// <summary>The verified installer was launched.</summary>
    Launched = 0,

    /// <summary>The service will not launch on the client's say-so: no channel, not staged, or not signed-and-verified.</summary>
    Refused = 1,

    /// <summary>Nothing is staged for this channel and install method.</summary>
    NotAvailable = 2,
    ApplyFailed = 3,
    InProgress = Launched, NothingAvailable = NotAvailable, VerificationFailed = NotAvailable
}
