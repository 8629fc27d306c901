namespace WeltaVio.Core.Rendering;

/// <summary>
/// Groups reactions of the same type for display as a stacked group.
/// </summary>
public sealed record ReactionContext(
    /// <summary>Emoji or reaction display string.</summary>
    string Emoji,
    /// <summary>Count of reactions of this type.</summary>
    int Count,
    /// <summary>Label shown on the pill at full detail. If null, falls back
    /// to Emoji-only rendering.</summary>
    string? DisplayLabel,
    /// <summary>True if the owner reacted.</summary>
    bool IsFromCurrentUser,
    /// <summary>Portion of the Count attributed to the owner; clamped to
    /// 0..Count when building the pill.</summary>
    int OwnerSentCount = 0);
