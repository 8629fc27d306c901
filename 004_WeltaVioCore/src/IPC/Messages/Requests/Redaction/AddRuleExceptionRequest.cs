using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Carve exception: the auto-redact <see cref="RuleId"/> may not cover the (multi-line) region at
/// (Start, Length). The redaction engine subtracts it from that rule's mark wherever its nonempty
/// strings were found; other rules and manual marks are unaffected. Oddly addressed spans (e.g.
/// newline-adjacent, mid-line) are stored as-is and simply never match.
/// </summary>
[MessageContract(ResponseType = typeof(RedactionRuleExceptionResponse))]
public class AddRuleExceptionRequest : RequestBase
{
    /// <summary>The first message of the region — a draft view's client seed id (enforcement keys off it
    /// until this view's messages reach the service, so rules on a draft match captured seeds).</summary>
    public string MessageId { get; set; } = string.Empty;

    /// <summary>
    /// The exception removes coverage only for this rule; other rules and manual marks still apply
    /// over the region.
    /// </summary>
    public string RuleId { get; set; } = string.Empty;
    /// <summary>
    /// Spans at odd addresses are stored anyway and never match, so saving one does not prove it
    /// takes effect.
    /// </summary>
    public int Start { get; set; }
    public int Length { get; set; }
}
