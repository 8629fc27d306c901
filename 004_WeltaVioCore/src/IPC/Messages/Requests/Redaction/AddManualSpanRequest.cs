using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Manual span — a region of the original chat rendering addressed by absolute character
/// offsets (<see cref="Start"/>, <see cref="Length"/>); locking persists it as an exact
/// redaction so pattern expansion never re-triggers at view time. Selectable from the context
/// menu on a right-click with no text selection.
/// </summary>
[MessageContract(ResponseType = typeof(RedactionMarkResponse))]
public class AddManualSpanRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;

    /// <summary>The message the span starts in.</summary>
    public string MessageId { get; set; } = string.Empty;

    /// <summary>
    /// Absolute character offsets into the original chat rendering, so a span may run past the end
    /// of MessageId into later messages.
    /// </summary>
    public int Start { get; set; }
    public int Length { get; set; }
}
