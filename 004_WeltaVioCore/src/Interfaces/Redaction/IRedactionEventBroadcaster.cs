using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Broadcasts redaction-view and auto-redact change events to a hub. Data implements over <c>RedactionHub</c>; callers need not know about SignalR.
/// </summary>
public interface IRedactionEventBroadcaster
{
    /// <summary>
    /// A creation carries the whole view, while updates and deletions carry only ids plus the chat
    /// so listeners can refetch.
    /// </summary>
    Task BroadcastViewCreatedAsync(string deviceUdid, RedactionView view, CancellationToken cancellationToken = default);
    Task BroadcastViewUpdatedAsync(string deviceUdid, string viewId, string chatId, CancellationToken cancellationToken = default);
    Task BroadcastViewDeletedAsync(string deviceUdid, string viewId, string chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// totalCount is the vocabulary size after the change, so listeners can refresh a count badge
    /// without relisting.
    /// </summary>
    Task BroadcastAutoRedactListChangedAsync(string deviceUdid, int totalCount, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fires per chat when applied or dismissed state changes, matching ApplyAutoRedactToChatAsync
    /// and DismissAutoRedactForChatAsync.
    /// </summary>
    Task BroadcastAutoRedactMatchesChangedAsync(string deviceUdid, string chatId, CancellationToken cancellationToken = default);
}
