using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Changes an auto-redact's plaintext (pattern) or match settings (whole-word,
/// case-insensitivity). The gloss is deliberately NOT settable here.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class UpdateAutoRedactRequest : RequestBase
{
    /// <summary>
    /// Identifies the auto-redact to edit in place, so matches follow the new settings.
    /// </summary>
    public string StringId { get; set; } = string.Empty;
    public string PlaintextPattern { get; set; } = string.Empty;
    public bool WholeWord { get; set; }
    /// <summary>
    /// Both match flags default to false, so any value the client leaves out turns that setting
    /// off.
    /// </summary>
    public bool CaseInsensitive { get; set; }
}
