/*
 * Exposes the browser's chat, message and attachment queries as typed methods. Each checks its
 * arguments, builds a request object from its parameters and posts it through the transport to a
 * fixed endpoint path. The Build...Url methods make no server call. They return media endpoint
 * URLs with the current token and active device appended by BrowserMediaUrl, so each URL reflects
 * the session at the moment it is built.
 */
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Browser HTTP message/media client.
/// </summary>
internal sealed class WebServiceClient
{
    private readonly WebRpcTransport _transport;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly IActiveDeviceProvider _activeDevice;

    internal WebServiceClient(
        WebRpcTransport transport,
        InMemoryTokenStore tokenStore,
        IActiveDeviceProvider activeDevice)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    internal Task<GetChatsResponse> GetChatsAsync(
        int pageIndex = 0,
        int pageSize = 200,
        string? searchFilter = null,
        SearchScope searchScope = SearchScope.OtherPersons,
        ConversationSortOrder sortBy = ConversationSortOrder.ActiveFirst,
        bool includeUnknown = true,
        bool showDeleted = false,
        DateTime? beforeDate = null,
        string? afterChatId = null,
        string? afterName = null,
        bool includeTotalCount = true,
        CancellationToken cancellationToken = default)
    {
        // Positive flags are inverted into the request's exclusions: with the defaults,
        // includeUnknown true gives ExcludeUnknown false and showDeleted false gives
        // ExcludeFullyDeletedChats true.
        var request = new GetChatsRequest
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            SearchFilter = searchFilter,
            SearchScope = searchScope,
            SortBy = sortBy,
            ExcludeUnknown = !includeUnknown,
            ExcludeFullyDeletedChats = !showDeleted,
            BeforeDate = beforeDate,
            AfterChatId = afterChatId,
            AfterName = afterName,
            IncludeTotalCount = includeTotalCount,
        };

        return _transport.SendAsync<GetChatsRequest, GetChatsResponse>(
            "/api/chats",
            request,
            cancellationToken);
    }

    internal Task<GetMessagesResponse> GetMessagesAsync(
        string chatId,
        int pageIndex = 0,
        int pageSize = 200,
        bool showDeleted = false,
        CancellationToken cancellationToken = default)
    {
        // A null or empty chat id throws here before any request is built or sent.
        ArgumentException.ThrowIfNullOrEmpty(chatId);
        // Here showDeleted maps straight to IncludeDeleted, unlike GetChatsAsync, where it is
        // negated into an exclusion.
        var request = new GetMessagesRequest
        {
            ChatId = chatId,
            PageIndex = pageIndex,
            PageSize = pageSize,
            IncludeDeleted = showDeleted,
        };

        return _transport.SendAsync<GetMessagesRequest, GetMessagesResponse>(
            "/api/messages",
            request,
            cancellationToken);
    }

    internal Task<SearchMessagesResponse> SearchMessagesAsync(
        string query,
        string? chatId = null,
        int pageSize = 50,
        CancellationToken cancellationToken = default)
    {
        // Only null is rejected, so an empty query is sent as is; chatId may be null here, unlike
        // the other message methods that require it.
        ArgumentNullException.ThrowIfNull(query);
        var request = new SearchMessagesRequest
        {
            Query = query,
            ChatId = chatId,
            PageSize = pageSize,
        };

        return _transport.SendAsync<SearchMessagesRequest, SearchMessagesResponse>(
            "/api/messages/search",
            request,
            cancellationToken);
    }

    internal Task<GetAttachmentsForChatResponse> GetAttachmentsForChatAsync(
        string chatId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(chatId);
        var request = new GetAttachmentsForChatRequest { ChatId = chatId };
        return _transport.SendAsync<GetAttachmentsForChatRequest, GetAttachmentsForChatResponse>(
            "/api/messages/attachments/chat",
            request,
            cancellationToken);
    }

    internal Task<CountOlderMessagesResponse> CountOlderMessagesAsync(
        string chatId,
        DateTime cutoff,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(chatId);
        // The cutoff is sent exactly as given; no conversion is applied before serialization.
        var request = new CountOlderMessagesRequest { ChatId = chatId, Cutoff = cutoff };
        return _transport.SendAsync<CountOlderMessagesRequest, CountOlderMessagesResponse>(
            "/api/messages/count-older",
            request,
            cancellationToken);
    }

    /// <summary>
    /// maxPreview is sent unchecked, so zero or negative values reach the server as given.
    /// </summary>
    internal Task<SearchOlderMessagesPreviewResponse> SearchOlderMessagesPreviewAsync(
        string chatId,
        string searchTerm,
        DateTime cutoff,
        int maxPreview = 5,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(chatId);
        ArgumentNullException.ThrowIfNull(searchTerm);
        // searchTerm is only null-checked, so an empty term is sent as is.
        var request = new SearchOlderMessagesPreviewRequest
        {
            ChatId = chatId,
            SearchTerm = searchTerm,
            Cutoff = cutoff,
            MaxPreview = maxPreview,
        };
        return _transport.SendAsync<SearchOlderMessagesPreviewRequest, SearchOlderMessagesPreviewResponse>(
            "/api/messages/search-older-preview",
            request,
            cancellationToken);
    }

    /// <summary>
    /// Browser media links carry the bearer token and active device as URL
    /// carriers so plain <c>img</c>, <c>video</c>, and <c>audio</c> elements
    /// can load protected media.
    /// </summary>
    internal string BuildAttachmentUrl(string attachmentId)
    {
        ArgumentException.ThrowIfNullOrEmpty(attachmentId);
        // The path comes from ApiEndpoints.Media, and the carriers are appended to it; the same
        // applies to the other Build...Url methods.
        return AppendBrowserMediaCarriers(ApiEndpoints.Media.Attachment(attachmentId));
    }

    internal string BuildThumbnailUrl(string attachmentId)
    {
        ArgumentException.ThrowIfNullOrEmpty(attachmentId);
        return AppendBrowserMediaCarriers(ApiEndpoints.Media.Thumbnail(attachmentId));
    }

    internal string BuildContactPhotoUrl(string chatId)
    {
        ArgumentException.ThrowIfNullOrEmpty(chatId);
        return AppendBrowserMediaCarriers(ApiEndpoints.Media.ContactPhoto(chatId));
    }

    internal string BuildSenderPhotoUrl(string contactId)
    {
        ArgumentException.ThrowIfNullOrEmpty(contactId);
        return AppendBrowserMediaCarriers(ApiEndpoints.Media.SenderPhoto(contactId));
    }

    /// <summary>
    /// Token and device are read on each call, so a URL built earlier keeps the token that was
    /// current then and must be rebuilt to carry a renewed one.
    /// </summary>
    private string AppendBrowserMediaCarriers(string url)
        => BrowserMediaUrl.WithCarriers(url, _tokenStore.CurrentToken, _activeDevice.CurrentUdid);
}
