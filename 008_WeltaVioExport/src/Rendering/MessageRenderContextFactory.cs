/*
 * Builds the styling inputs for one message from an optional export template plus the caller's
 * visibility flags and color overrides. With no template, the caller's values pass through and
 * every other property keeps the record's defaults. With a template, its color scheme decides
 * whether a fixed grayscale palette replaces the bubble and avatar colors, and its flags narrow
 * which elements are shown.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Export-only mapping from stored <see cref="ExportTemplate"/> to <see cref="MessageRenderContextInputs"/>.
/// </summary>
public static class MessageRenderContextFactory
{
    /// <summary>
    /// Maps export template flags, color mode, and optional per-document overrides into <see cref="MessageRenderContextInputs"/>.
    /// Use this when the host has an export template instance (export screen, batch export).
    /// </summary>
    public static MessageRenderContextInputs ResolveTemplateOverrides(
        ExportTemplate? template,
        bool isSent,
        bool isIMessage,
        bool showAvatar,
        bool showReactions,
        bool showDateTime,
        string? receivedBubbleColorOverride = null,
        string? receivedBubbleTextColorOverride = null,
        string? reactionPillBackgroundColor = null,
        string? reactionPillForegroundColor = null,
        string? reactionPillBorderColor = null,
        string? plainBodyTextColorOverride = null)
    {
        // Without a template, FontSizeScale stays 1, spacing stays Normal and reaction detail
        // stays Compact, and no bubble, sent-text, border or avatar color is set.
        if (template is null)
        {
            return new MessageRenderContextInputs
            {
                ShowAvatar = showAvatar,
                ShowReactions = showReactions,
                ShowDateTime = showDateTime,
                ReceivedBubbleColorOverride = receivedBubbleColorOverride,
                ReceivedBubbleTextColorOverride = receivedBubbleTextColorOverride,
                ReactionPillBackgroundColor = reactionPillBackgroundColor,
                ReactionPillForegroundColor = reactionPillForegroundColor,
                ReactionPillBorderColor = reactionPillBorderColor,
                PlainBodyTextColorOverride = plainBodyTextColorOverride,
            };
        }

        // Every scheme other than Standard counts as grayscale ink; only Standard leaves bubble
        // colors to the renderer and the caller.
        var grayscaleInk = template.BubbleColorScheme != BubbleColorScheme.Standard;
        // The sent and iMessage flags pick which scheme color this bubble gets.
        var bubbleColorOverride = grayscaleInk
            ? ColorSchemes.GetBubbleColorHex(template.BubbleColorScheme, isSent, isIMessage)
            : null;
        var sentBubbleTextColorOverride = grayscaleInk ? "#000000" : null;
        // The border color also depends on the sent and iMessage flags, while the 0.75f and false
        // arguments are the same for all grayscale schemes.
        var bubbleBorder = grayscaleInk
            ? new Border(ColorSchemes.GetInkSavingBorderHex(isSent, isIMessage), 0.75f, false)
            : (Border?)null;
        // Avatar colors are only overridden under grayscale; otherwise they stay null.
        var avatarBackgroundColorOverride = grayscaleInk ? "#e0e0e0" : null;
        var avatarTextColorOverride = grayscaleInk ? "#1c1c1e" : null;
        // Under grayscale, the caller's received bubble and text overrides are discarded in favor
        // of a light gray fill with black text; under Standard they pass through unchanged.
        var receivedBubbleColorEffective = grayscaleInk ? "#f2f2f2" : receivedBubbleColorOverride;
        var receivedBubbleTextColorEffective = grayscaleInk ? "#000000" : receivedBubbleTextColorOverride;

        // Reaction pill and plain body colors pass through in both branches. The template can only
        // turn ShowAvatar and ShowReactions off, never on: for example, showAvatar true with both
        // the photo and initials flags false yields false.
        return new MessageRenderContextInputs
        {
            BubbleColorOverride = bubbleColorOverride,
            ReceivedBubbleColorOverride = receivedBubbleColorEffective,
            ReceivedBubbleTextColorOverride = receivedBubbleTextColorEffective,
            SentBubbleTextColorOverride = sentBubbleTextColorOverride,
            BubbleBorder = bubbleBorder,
            AvatarBackgroundColorOverride = avatarBackgroundColorOverride,
            AvatarTextColorOverride = avatarTextColorOverride,
            ShowAvatar = showAvatar && (template.ShowProfilePhotos || template.ShowAvatarInitials),
            ShowReactions = showReactions && template.IncludeReactions,
            ShowDateTime = showDateTime,
            BubbleStyle = template.BubbleStyle,
            FontSizeScale = FontSizeScaleMapper.FromPointSize(template.FontSizeBody),
            MessageSpacing = template.MessageSpacing,
            DateHeaderStyle = template.DateHeaderStyle,
            ReactionDetailLevel = template.ReactionDetailLevel,
            ReactionPillBackgroundColor = reactionPillBackgroundColor,
            ReactionPillForegroundColor = reactionPillForegroundColor,
            ReactionPillBorderColor = reactionPillBorderColor,
            PlainBodyTextColorOverride = plainBodyTextColorOverride,
        };
    }
}
