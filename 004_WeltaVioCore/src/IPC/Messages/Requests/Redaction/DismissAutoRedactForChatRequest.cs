using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Asserts that an auto-redact is not applicable for this specific
/// conversation by recording a per-conversation exception (a membership
/// rule). This does NOT modify the global
/// auto-redact's content, scope, or other conversations. Recorded
/// unilaterally per conversation — there is intentionally no cross-
/// conversation review or undo for these.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class DismissAutoRedactForChatRequest : RequestBase
{
    /// <summary>
    /// Both ids default to empty rather than null, so a missing field arrives as an empty string,
    /// not a null reference.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;
    /// <summary>
    /// Identifies the global auto-redact being dismissed for this one chat; that auto-redact itself
    /// is left untouched.
    /// </summary>
    public string StringId { get; set; } = string.Empty;
}
