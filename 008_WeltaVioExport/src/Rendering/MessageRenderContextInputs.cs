using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Precomputed styling inputs for message rendering.
/// Template-based construction (<c>ExportTemplate</c> → <c>MessageRenderContextInputs</c>)
/// lives in <c>WeltaVio.Export/Rendering/MessageRenderContextBridge.cs</c>.
/// </summary>
public sealed record MessageRenderContextInputs
{
    /// <summary>
    /// Null means the renderer keeps its default colour; the same holds for every nullable override
    /// in this record.
    /// </summary>
    public string? BubbleColorOverride { get; init; }
    public string? ReceivedBubbleColorOverride { get; init; }
    public string? ReceivedBubbleTextColorOverride { get; init; }

    /// <summary>Sent-bubble text color; used on export paths to force legible ink on grayscale backdrops.</summary>
    public string? SentBubbleTextColorOverride { get; init; }

    /// <summary>Optional uniform color for message body text.</summary>
    public string? PlainBodyTextColorOverride { get; init; }

    /// <summary>
    /// Null means no border.
    /// </summary>
    public Border? BubbleBorder { get; init; }
    public string? AvatarBackgroundColorOverride { get; init; }
    public string? AvatarTextColorOverride { get; init; }
    /// <summary>
    /// On the template path this is true only when the caller allows avatars and the template shows
    /// photos or initials.
    /// </summary>
    public bool ShowAvatar { get; init; }
    /// <summary>
    /// On the template path this comes from the template alone and ignores the caller's flag.
    /// </summary>
    public bool ShowReactions { get; init; }
    public bool ShowDateTime { get; init; }
    /// <summary>
    /// BubbleStyle and DateHeaderStyle start at the enum default when no template sets them.
    /// </summary>
    public BubbleStyle BubbleStyle { get; init; }

    /// <summary>Multiplier applied to base body font size.</summary>
    public float FontSizeScale { get; init; } = 1f;

    /// <summary>
    /// These defaults stay in effect when the factory gets no template.
    /// </summary>
    public MessageSpacing MessageSpacing { get; init; } = MessageSpacing.Normal;
    public DateHeaderStyle DateHeaderStyle { get; init; }

    /// <summary>How reaction badges summarize sender identity.</summary>
    public ReactionDetailLevel ReactionDetailLevel { get; init; } = ReactionDetailLevel.Compact;

    /// <summary>
    /// None of the reaction pill colours is ever changed by grey mode; they pass straight through
    /// from the caller.
    /// </summary>
    public string? ReactionPillBackgroundColor { get; init; }
    public string? ReactionPillForegroundColor { get; init; }
    public string? ReactionPillBorderColor { get; init; }
}
