using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Fixed design measurements for message-chrome rendering.
/// </summary>
internal static class RenderConstants
{
    public const float BubbleRadiusLarge = 18f;
    public const float BubbleRadiusSmall = 4f;
    public const float AvatarSize = 28f;
    public const float SenderFontSizeBase = 11f;
    public const float BodyFontSizeBase = 14f;
    public const float MetaFontSizeBase = 11f;
    public const float ReplyFontSizeBase = 12f;

    public const string InlineReplyWithheldText = "in reply to an earlier message";
    public const float ReplyThumbnailSize = 36f;
    public const float ReplyAvatarSize = 20f;
    public const float QuotedRowTextWidthFraction = 0.7f;

    /// <summary>Threaded-reply glyph ("⤷") box width.</summary>
    public const float ReplyConnectorWidth = 22f;

    /// <summary>Threaded-reply glyph ("⤷") box height.</summary>
    public const float ReplyConnectorHeight = 16f;

    /// <summary>Corner radius of the threaded-reply connector.</summary>
    public const float ReplyConnectorRadius = 10f;

    /// <summary>Stroke width of the threaded-reply connector.</summary>
    public const float ReplyConnectorStroke = 2f;

    /// <summary>Gray used for the threaded-reply connector.</summary>
    public const string ColorReplyConnector = "#AEAEB2";

    /// <summary>Pt gap between the reply avatar and the quoted-row bubble.</summary>
    public const float ReplyAvatarGap = 4f;

    /// <summary>Backdrop color for quoted-row avatars.</summary>
    public const string ColorQuotedAvatarBg = "#C7C7CC";

    /// <summary>Default background for quoted rows.</summary>
    public const string ColorQuotedRowBg = "#F2F2F7";

    /// <summary>Corner radius for reply thumbnails.</summary>
    public const float ReplyThumbnailRadius = 4f;

    public const float LinkPreviewTitleFontSizeBase = 13f;
    public const float LinkPreviewDomainFontSizeBase = 11f;
    public const float DateSeparatorFontSizeBase = 12f;

    /// <summary>Alias matching <see cref="BodyFontSizeBase"/>.</summary>
    public const float BodyFontSize = 14f;

    /// <summary>
    /// These duplicate the *Base values as separate literals, so they must be kept in step by hand.
    /// </summary>
    public const float MetaFontSize = 11f;
    public const float LinkPreviewTitleFontSize = 13f;
    public const float LinkPreviewDomainFontSize = 11f;
    public const float DateSeparatorFontSize = 12f;
    public const string FontFamily = "Segoe UI";

    public const string ColorTextWhite = "#FFFFFF";
    public const string ColorTextGray = "#8E8E93";
    public const string ColorTextDark = "#1C1C1E";
    public const string ColorBubbleSentIMessage = "#0b84fe";
    public const string ColorBubbleSentSms = "#34C759";
    public const string ColorBubbleReceived = "#e5e5ea";
    public const string ColorAvatarBg = "#636366";
    public const string ColorVideoBadgeBg = "#000000";
    public const string ColorReactionBg = "#2C2C2E";

    /// <summary>
    /// "transparent" is a CSS keyword, not a hex value. Consumers must accept keyword colours here.
    /// </summary>
    public const string ColorSystemEventBg = "transparent";
    public const string ColorLinkPreviewBg = "#1C1C1E";

    public const string ColorDeliveryReceipt = "#8E8E93";
    public const string ColorUnsent = "#8E8E93";
    public const string ColorSiri = "#636366";
    public const string ColorExpressive = "#EBEBF5";

    public const string ColorGroupEvent = "#8E8E93";

    public const string ColorScheduledBodyText = "#B5D8FF";

    /// <summary>associatedMessageType = 1000 (basic sticker sent as reaction)</summary>
    public const int StickerReactionType = 1000;

    /// <summary>associatedMessageType = 2007 (Genmoji sticker reaction)</summary>
    public const int GenmojiReactionType = 2007;

    /// <summary>associatedMessageType range 2000–2005 (standard iMessage tapback reactions)</summary>
    public const int StandardTapbackMin = 2000;

    /// <summary>
    /// Inclusive upper bound. Together with StandardTapbackMin, this spans six tapbacks, in the
    /// fixed order love, like, dislike, laugh, emphasize, question.
    /// </summary>
    public const int StandardTapbackMax = 2005;

    /// <summary>associatedMessageType range 2006–2999 (custom emoji tapback reactions)</summary>
    public const int CustomEmojiReactionMin = 2006;

    /// <summary>
    /// Inclusive bound. Genmoji's 2007 lies inside this range, so range checks must run after the
    /// Genmoji check.
    /// </summary>
    public const int CustomEmojiReactionMax = 2999;

    /// <summary>associatedMessageType range 3000–3005 (standard tapback removal events - base type + 1000)</summary>
    public const int StandardTapbackRemovalMin = 3000;

    /// <summary>
    /// Inclusive. Each value minus TapbackRemovalOffset must land in 2000–2005 for the verb lookup
    /// to resolve.
    /// </summary>
    public const int StandardTapbackRemovalMax = 3005;

    /// <summary>Offset: removal type = base amt type + 1000 (2000 → 3000, 2001 → 3001 …)</summary>
    public const int TapbackRemovalOffset = 1000;

    /// <summary>Number of leading hex chars of the sticker file SHA-256 shown in the reaction label.</summary>
    public const int StickerHashShortLength = 8;

    /// <summary>Default layout width for unsized link previews (PDF points).</summary>
    public const float DefaultLinkPreviewWidth = 220f;

    /// <summary>Default layout thumbnail height (PDF points).</summary>
    public const float DefaultLinkPreviewThumbnailHeight = 160f;

    /// <summary>Default layout text-row height (PDF points).</summary>
    public const float DefaultLinkPreviewTextHeight = 52f;

    /// <summary>Default inline image width (PDF points).</summary>
    public const float DefaultImageWidth = 200f;

    /// <summary>Default inline image height (PDF points).</summary>
    public const float DefaultImageHeight = 150f;

    /// <summary>
    /// Any spacing value not listed, including new enum members, gets the 4pt default.
    /// </summary>
    public static float SpacingPts(MessageSpacing spacing) => spacing switch
    {
        MessageSpacing.Compact => 2f,
        MessageSpacing.Relaxed => 10f,
        _ => 4f,
    };

    /// <summary>Resolves the bubble color from context (explicit override, else platform default).</summary>
    public static string GetBubbleColor(MessageRenderContext ctx)
    {
        // An explicit override wins for both sent and received bubbles. The received-only override
        // applies only when the message is not sent.
        if (ctx.BubbleColorOverride is not null)
            return ctx.BubbleColorOverride;

        return ctx.IsSent
            ? (ctx.IsIMessage ? ColorBubbleSentIMessage : ColorBubbleSentSms)
            : (ctx.ReceivedBubbleColorOverride ?? ColorBubbleReceived);
    }

    /// <summary>
    /// The context is ignored, so every bubble gets the large radius and BubbleRadiusSmall is not
    /// used here.
    /// </summary>
    public static float GetCornerRadius(MessageRenderContext context) => BubbleRadiusLarge;
}
