using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Toggles a redaction rule's enabled state. Enabling and disabling are
/// both just an edit to the same state bit; this one op covers both directions
/// and is specific to rules, not auto-redacts.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class SetRuleEnabledRequest : RequestBase
{
    /// <summary>
    /// Identifies the rule to toggle; auto-redacts have no enabled flag here.
    /// </summary>
    public string RuleId { get; set; } = string.Empty;
    /// <summary>
    /// Carries the target state, not a flip, so sending the same request again has the same result.
    /// </summary>
    public bool Enabled { get; set; }
}
