using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Dry-run auto-redact enforcement against the view's chat messages without applying. Each
/// rule is matched independently; the service returns a hit count per rule. Shared with the
/// view edit page left panel — the count the builder showed at Create time has no home
/// afterward without this, and the view's rules key off the same eligibility surface.
/// <see cref="Messages"/> is the authoring seed: client-observed, captured but UN-APPLIED
/// rows. A draft view on a non-device chat has no prepared copy to match against, so the
/// builder re-presents exactly what its eligibility came from — one surface, one count.
/// </summary>
[MessageContract(ResponseType = typeof(CountRuleHitsResponse))]
public class CountRuleHitsRequest : RequestBase
{
    /// <summary>
    /// Dry run; nothing is applied.
    /// </summary>
    public string ViewId { get; set; } = string.Empty;

    /// <summary>Default empty = count against the view's prepared chat messages.</summary>
    public List<AutoRedactScannableMessageDto> Messages { get; set; } = new();
}
