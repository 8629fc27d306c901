using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// One-shot template → editable view for a specific chat. Copy-on-create: editing the
/// resulting view never mutates the pool. AutoRedactReviewReason is persisted verbatim
/// from the template's enforcement result.
/// </summary>
[MessageContract(ResponseType = typeof(RedactionViewResponse))]
public class CreateViewFromRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
    /// <summary>
    /// The template is copied, so later edits to the new view never change the source.
    /// </summary>
    public string SourceViewId { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
}
