using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Removes a redaction mark. Acting on a DERIVED mark (derived from an
/// auto-redact) records an exception rather than deleting anything — behavior is
/// entirely within RedactionService.RemoveMarkAsync; this request stays the same
/// shape either way.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class RemoveMarkRequest : RequestBase
{
    /// <summary>
    /// The same field serves both manual and derived marks; the caller need not tell them apart.
    /// </summary>
    public string MarkId { get; set; } = string.Empty;
}
