using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Promotes a chat's bootstrapped Default view to a named, independently
/// curatable view. ViewService performs its own input validation.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class PromoteDefaultViewRequest : RequestBase
{
    /// <summary>
    /// Must name the chat's Default view; the request shape itself enforces nothing.
    /// </summary>
    public string ViewId { get; set; } = string.Empty;
    /// <summary>
    /// The new view name; empty by default, and validation is left to ViewService.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
