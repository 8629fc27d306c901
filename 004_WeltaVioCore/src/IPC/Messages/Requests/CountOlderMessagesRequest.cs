using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Counts the messages in a chat strictly older than a cut-off — read-only, no pagination.
/// Backs the UI's count-while-you-type feedback on the message cap.
/// </summary>
[MessageContract(ResponseType = typeof(CountOlderMessagesResponse))]
public class CountOlderMessagesRequest : DeviceQueryRequest
{
    /// <summary>
    /// Counting is scoped to this chat. An empty id matches no chat unless the host treats it
    /// specially.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;

    /// <summary>Only messages dated strictly before this UTC instant are counted.</summary>
    public DateTime Cutoff { get; set; }
}
