using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Models.Dtos;

public class ChatDto {
    /// <summary>
    /// The required modifier makes object initializers supply ChatId and DisplayName; the other
    /// members keep their defaults when omitted.
    /// </summary>
    public required string ChatId {
        get;
        init;
    }
    public required string DisplayName {
        get;
        init;
    }
    public bool IsGroup {
        get;
        init;
    }
    public string? LastMessage {
        get;
        init;
    }
    public DateTime? LastMessageDate {
        get;
        init;
    }
    /// <summary>
    /// Nullable, so null (not set) stays distinct from an explicit false.
    /// </summary>
    public bool? IsIMessage {
        get;
        init;
    }
    public DateTime CreatedAt {
        get;
        init;
    }
    public DateTime UpdatedAt {
        get;
        init;
    }
    public int UnreadCount {
        get;
        init;
    }
    public bool HasContact {
        get;
        init;
    }
    public int MessageCount {
        get;
        init;
    }
    public bool HasPhoto {
        get;
        init;
    }

    /// <summary>
    /// The message texts in this chat, used by the body-text-dependent message-integrity rules.
    /// Default empty — rules that need it simply don't fire.
    /// </summary>
    public IReadOnlyList<string> MessageTexts {
        // A plain set rather than init, so the texts can be attached after the DTO is built.
        // Assigning null would break the empty-list default that the rules rely on.
        get;
        set;
    } = System.Array.Empty<string>();

    /// <summary>
    /// Whole-chat message-integrity posture.
    /// </summary>
    public IntegrityStatus IntegrityStatus {
        get;
        init;
    }

    /// <summary>How many of the chat's messages are <see cref="IntegrityStatus.Unresolved"/> (the headline count for the chat-level badge).</summary>
    public long IntegrityUnresolvedCount {
        // Counts are long, unlike the int MessageCount. An unset count reads as zero.
        get;
        init;
    }

    /// <summary>How many of the chat's messages are <see cref="IntegrityStatus.Missing"/>.</summary>
    public long IntegrityMissingCount {
        get;
        init;
    }

    /// <summary>How many of the chat's messages are <see cref="IntegrityStatus.BundleContent"/>.</summary>
    public long IntegrityBundleContentCount {
        get;
        init;
    }
}
