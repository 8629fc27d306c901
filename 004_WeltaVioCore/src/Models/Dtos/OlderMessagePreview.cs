using System;

namespace WeltaVio.Core.Models.Dtos;

/// <summary>
/// Lightweight summary of an older-history message that lives below the currently
/// loaded window, without a full Content/AttributedBody payload.
/// </summary>
public sealed record OlderMessagePreview {
    /// <summary>Message identifier (matches <see cref="MessageDto.MessageId"/>).</summary>
    public required string MessageId {
        // As a record, two previews are equal when MessageId, Date and SenderName all match.
        get;
        init;
    }

    /// <summary>Message datetime as stored in chat.db.</summary>
    public required DateTime Date {
        // The required modifier forces callers to set Date explicitly instead of leaving the
        // default DateTime.MinValue.
        get;
        init;
    }

    /// <summary>Resolved display name of the sender, if any.</summary>
    public string? SenderName {
        // Null when no sender name could be resolved.
        get;
        init;
    }
}
