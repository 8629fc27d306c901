using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Per-chat auto-redact apply, per-iPhone — the same behavior Create Redaction View had from its
/// parameter panel (exact marks for every literal match, whole-message marks for header/sender
/// matches over the chat's messages). Triggered per (chat × pool entry) from the settings screen's
/// per-chat dropdown, once multiple chats qualify; single-chat views qualify when the service
/// histogram finds the string in that chat. Pattern strings with no live occurrence are skipped
/// in place. The service backs up before applying, then replies with the refreshed view.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class ApplyAutoRedactToChatRequest : RequestBase
{
    /// <summary>
    /// Applied once per (chat, pool entry); the service takes a backup before it writes marks.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;

    /// <summary>Pool entry to apply — the review checklist applies entries independently rather
    /// than whole-pool (a message with several matching rules is handled by every one of its
    /// entries).</summary>
    public string StringId { get; set; } = string.Empty;
}
