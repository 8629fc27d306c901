using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>Interleaves date dividers into an ordered thread; implemented by <see cref="MessageDateGrouper"/>.</summary>
public interface IMessageDateGrouper
{
    IReadOnlyList<MessageThreadItem> Group(IReadOnlyList<MessageDto> orderedMessages, TimeSpan? gapThreshold = null);
}
