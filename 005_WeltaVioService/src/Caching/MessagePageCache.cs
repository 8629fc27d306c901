using System.Text.Json;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.Service.Caching;

/// <summary>Recently served GetMessages pages, keyed by device, client kind and the full request.</summary>
public interface IMessagePageCache : ICache<string, GetMessagesResponse>
{
}

/// <summary>
/// Bounded, time-limited cache of GetMessages responses. Extraction completion clears it, so a page never
/// outlives the data it was read from by more than <see cref="TimeToLive"/>.
/// </summary>
public sealed class MessagePageCache : MemoryCache<string, GetMessagesResponse>, IMessagePageCache
{
    internal const int MaxEntries = 200;
    internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(5);

    public MessagePageCache(TimeProvider? timeProvider = null)
        : base(nameof(MessagePageCache), timeProvider ?? TimeProvider.System, TimeToLive, MaxEntries, StringComparer.Ordinal)
    {
    }

    /// <summary>
    /// The key covers every request field (window, filter, paging, projection), the device and whether the
    /// caller is the web app, whose pages carry different reaction projections.
    /// </summary>
    public static string BuildKey(GetMessagesRequest request, string? deviceUdid, bool isWebAppClient)
        => $"{deviceUdid}|{(isWebAppClient ? "web" : "app")}|{JsonSerializer.Serialize(request, request.GetType())}";
}
