namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>Acknowledgement for <see cref="DeferUpdateRequest"/>, carrying the clamped value.</summary>
public class DeferUpdateResponse : ResponseBase
{
    /// <summary>The effective deferral deadline — may differ from the request after clamping.</summary>
    public DateTime DeferUntilUtc { get; set; }
}
