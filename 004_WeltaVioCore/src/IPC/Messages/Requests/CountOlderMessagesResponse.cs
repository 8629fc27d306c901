using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>Response for <see cref="CountOlderMessagesRequest"/>.</summary>
[MessageContract]
public class CountOlderMessagesResponse : ResponseBase
{
    /// <summary>Number of messages in the chat dated strictly before the requested cut-off.</summary>
    public int Count { get; set; }

    /// <summary>
    /// The window start the request's cut-off resolved to, when a window is active — so the UI's
    /// count doesn't need to carry its own copy of Core's cut-off math. Null when the device has no
    /// window at all.
    /// </summary>
    public DateTime? EffectiveWindowStart { get; set; }

    /// <summary>
    /// The oldest message in the chat strictly before <see cref="EffectiveWindowStart"/> — what
    /// the window would actually hide. Null when nothing older exists.
    /// </summary>
    public DateTime? OldestHiddenDate { get; set; }
}
