using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// A renderable row in the message thread: either a real message or a synthetic date
/// divider. Immutable; produced by <see cref="IMessageDateGrouper.Group"/>.
/// </summary>
public readonly record struct MessageThreadItem
{
    /// <summary>
    /// Private so only the two factories create items. A default(MessageThreadItem) still bypasses
    /// them, giving IsDivider false with a null Message.
    /// </summary>
    private MessageThreadItem(
        bool isDivider,
        MessageDto? message,
        DateTime dividerDate,
        DateDividerReason dividerReason)
    {
        IsDivider = isDivider;
        Message = message;
        DividerDate = dividerDate;
        DividerReason = dividerReason;
    }

    /// <summary>
    /// <para>
    /// <c>true</c> when this item is a date divider rather than a real message; then
    /// <see cref="Message"/> is <c>null</c> and <see cref="DividerDate"/> carries the
    /// date the divider announces.
    /// </para>
    ///
    /// <para>
    /// The web thread still computes and announces time gaps, but intentionally omits
    /// visible divider text for the normal conversational case. This keeps the UI
    /// closer to Messages.app: no day, Today, or morning/afternoon labels.
    /// </para>
    /// </summary>
    public bool IsDivider { get; }

    /// <summary>
    /// The real message for a <see cref="IsDivider">non-divider</see> item;
    /// <c>null</c> for a divider.
    /// </summary>
    public MessageDto? Message { get; }

    /// <summary>Local date the divider announces; <see cref="DateTime.MinValue"/> for a
    /// non-divider item.</summary>
    public DateTime DividerDate { get; }

    /// <summary>Which threshold caused a divider (drives any future label wording);
    /// ignored for a non-divider item.</summary>
    public DateDividerReason DividerReason { get; }

    /// <summary>
    /// Wraps a real message. The message itself is never copied or re-typed — this is a
    /// pure presentation wrapper.
    /// </summary>
    public static MessageThreadItem ForMessage(MessageDto message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // NewChat is only a filler value. DividerReason carries no meaning on a message item.
        return new MessageThreadItem(
            isDivider: false,
            message: message,
            dividerDate: DateTime.MinValue,
            dividerReason: DateDividerReason.NewChat);
    }

    /// <summary>Creates a date divider announcing <paramref name="date"/> and the
    /// <paramref name="reason"/> it crossed its threshold.</summary>
    public static MessageThreadItem ForDivider(DateTime date, DateDividerReason reason)
        => new(isDivider: true, message: null, dividerDate: date, dividerReason: reason);
}
