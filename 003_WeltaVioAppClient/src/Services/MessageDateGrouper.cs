using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Intersperses visible date dividers into an ordered message list. Threshold-based:
/// consecutive messages with no date divider between them are part of the same
/// conversational exchange. Day and global-cap dividers are intentionally omitted.
/// The loaded-set transform only — never a query against messages.db (the iPad's 2-4 GB
/// budget forbids full-table scans; pagination lives in the host's attach-existing data
/// service, not here).
/// </summary>
public sealed class MessageDateGrouper : IMessageDateGrouper
{
    /// <summary>The default "this is a new exchange" threshold the divider UI uses.</summary>
    public static readonly TimeSpan DefaultGapThreshold = TimeSpan.FromHours(1);

    /// <inheritdoc />
    public IReadOnlyList<MessageThreadItem> Group(
        IReadOnlyList<MessageDto> orderedMessages,
        TimeSpan? gapThreshold = null)
    {
        ArgumentNullException.ThrowIfNull(orderedMessages);

        // Empty input returns the shared empty array rather than allocating.
        if (orderedMessages.Count == 0)
        {
            return Array.Empty<MessageThreadItem>();
        }

        var threshold = gapThreshold ?? DefaultGapThreshold;
        // The capacity covers the worst case of one divider before every message, so the list
        // never grows.
        var result = new List<MessageThreadItem>(orderedMessages.Count * 2);

        DateTime? previousDate = null;
        foreach (var message in orderedMessages)
        {
            // Compared in local time so a day boundary falls where the user sees midnight.
            var localDate = DisplayTime.ToLocal(message.MessageDate);
            if (DividerReasonFor(previousDate, localDate, threshold) is { } reason)
            {
                result.Add(MessageThreadItem.ForDivider(localDate, reason));
            }

            result.Add(MessageThreadItem.ForMessage(message));
            // Each message is measured against the one just before it, not against the last
            // divider. Under the one-hour default, a steady run of 50-minute gaps never divides.
            previousDate = localDate;
        }

        return result;
    }

    /// <summary>
    /// Visible divider reason between a previous message and the current one, or
    /// <see langword="null"/> when the two belong to the same conversational exchange.
    /// A date change takes precedence over a time gap; the first message always divides
    /// (there is nothing earlier to join). A negative gap (clock skew) counts as zero.
    /// </summary>
    private static DateDividerReason? DividerReasonFor(
        DateTime? previous, DateTime current, TimeSpan threshold)
    {
        // The first message always gets a NewChat divider.
        if (previous is not { } prior)
        {
            return DateDividerReason.NewChat;
        }

        // A calendar-day change divides even when the gap is minutes, for example 23:50 then
        // 00:05.
        if (current.Date != prior.Date)
        {
            return DateDividerReason.DateChange;
        }

        var gap = current - prior;
        if (gap < TimeSpan.Zero)
        {
            gap = TimeSpan.Zero;
        }

        // Strictly greater: a gap of exactly the threshold stays in the same exchange.
        return gap > threshold ? DateDividerReason.TimeGap : null;
    }
}

/// <summary>
/// Registers <see cref="IMessageDateGrouper"/>. Stateless, so a singleton is safe for
/// both the WASM host (separate root container) and the in-process Electron host alike.
/// </summary>
public static class MessageGroupingRegistration
{
    /// <summary>
    /// Registers the date grouper. Call from each host's <c>Program.cs</c> (wiring only,
    /// no behavior changes there). Repeat/re-register calls are safe — this is a plain
    /// singleton registration with no one-off enforcement to trip.
    /// </summary>
    public static IServiceCollection AddMessageGroupingServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Each call adds another descriptor. Single resolution takes the last, which is the same
        // type here.
        services.AddSingleton<IMessageDateGrouper, MessageDateGrouper>();
        return services;
    }
}
