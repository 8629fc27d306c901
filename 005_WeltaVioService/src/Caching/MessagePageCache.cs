using System.Text.Json;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.Service.Caching;

/// <summary>
/// Cache of built message pages (GetMessages responses), cleared when an extraction completes.
/// </summary>
public interface IMessagePageCache : ICache<string, GetMessagesResponse>
{
}

/// <inheritdoc cref="IMessagePageCache"/>
public sealed class MessagePageCache(TimeProvider? timeProvider = null)
    : MemoryCache<string, GetMessagesResponse>(nameof(MessagePageCache), timeProvider ?? TimeProvider.System,
        TimeToLive, MaxEntries, StringComparer.Ordinal), IMessagePageCache
{
    internal const int MaxEntries = 64;

    internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The key holds every request field (paging, cursor, filter, window), the device and the client
    /// kind, since web-app pages are built differently.
    /// </summary>
    public static string BuildKey(GetMessagesRequest request, string? deviceUdid, bool isWebAppClient)
        => $"{deviceUdid}|{(isWebAppClient ? "web" : "app")}|{JsonSerializer.Serialize(request, request.GetType())}";
}
