using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Marks a staged update apply as successful after the supervised restart.
/// </summary>
[MessageContract(ResponseType = typeof(AcknowledgeRestartResponse), Version = "1.0.0")]
public class AcknowledgeRestartRequest : RequestBase
{
    /// <summary>Staged apply identifier returned by <see cref="ApplyUpdateRequest"/> or pending
    /// update state.</summary>
    public string ApplyId { get; set; } = string.Empty;
}
