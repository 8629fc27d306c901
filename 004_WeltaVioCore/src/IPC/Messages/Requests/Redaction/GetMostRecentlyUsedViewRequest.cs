using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


/// <summary>
/// Looks up the view to restore when the redaction-view filter is cleared for this chat.
/// </summary>
[MessageContract(ResponseType = typeof(GetMostRecentlyUsedViewResponse))]
public class GetMostRecentlyUsedViewRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
}


/// <summary>
/// Unlike most redaction responses, this one carries data directly and no confirming event is
/// needed to read it.
/// </summary>
[MessageContract]
public class GetMostRecentlyUsedViewResponse : ResponseBase
{
    /// <summary>
    /// The view to switch to when the user clears the redaction-view filter. Null when the
    /// chat has no redaction-capable bytes at all (not even an auto-redact) — the UI then shows the
    /// unfiltered conversation and disables the "Redacted" mode.
    /// </summary>
    public RedactionViewDto? View { get; set; }
}
