using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Empty view of one chat — no auto-redact rules applied, every message visible. For the settings
/// page's "+" button on a chat row; the new view's settings menu pre-selects that chat.
/// </summary>
[MessageContract(ResponseType = typeof(RedactionViewResponse))]
public class CreateBlankViewRequest : RequestBase
{
    /// <summary>
    /// The new view starts with no rules and every message visible.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
