using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Create an auto-redact on the per-iPhone pool. The raw
/// pattern goes through <c>RedactionPatternValidator</c> — the same rules the builder's live
/// pattern check shows as you type, so save can't be refused for a pattern the UI accepted.
/// Re-adding an identical (pattern, options) returns the existing entry. The pool is
/// create-only, matching <c>AutoRedactStringStore</c>; there is no edit or rename RPC.
/// Service-global because the view is per-iPhone.
/// </summary>
[MessageContract(ResponseType = typeof(AutoRedactStringResponse))]
public class AddAutoRedactRequest : RequestBase
{
    /// <summary>
    /// Checked by the same validator as the live UI check; an identical pattern with the same
    /// options returns the existing pool entry instead of a duplicate.
    /// </summary>
    public string RawPattern { get; set; } = string.Empty;
    public bool WholeWord { get; set; }
    public bool CaseInsensitive { get; set; }
}
