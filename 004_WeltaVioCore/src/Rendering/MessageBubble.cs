using WeltaVio.Core.Text;
using WeltaVio.Core.Themes;
using SkiaSharp;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Wraps a bubble body with optional chrome: avatar, sender label, inline-reply,
/// inline media, reaction strip, and metadata footer.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="BubbleContent"/> — body text and/or media. Required.</description></item>
///   <item><description><see cref="Avatar"/> — the sender's avatar.</description></item>
///   <item><description><see cref="SenderLabel"/> — short heading above the bubble.</description></item>
///   <item><description><see cref="InlineReply"/> — quoted preview of the replied-to message.</description></item>
///   <item><description><see cref="InlineMedia"/> — media composed with the body.</description></item>
///   <item><description><see cref="Reactions"/> — reaction chip strip.</description></item>
///   <item><description><see cref="Metadata"/> — timestamp / delivery information.</description></item>
/// </list>
/// </remarks>
public sealed record MessageBubble(
    string MessageId,
    bool IsOwn,
    ITemplateNode BubbleContent,
    ITemplateNode? Avatar = null,
    ITemplateNode? SenderLabel = null,
    ITemplateNode? InlineReply = null,
    IReadOnlyList<ITemplateNode>? InlineMedia = null,
    ITemplateNode? Reactions = null,
    ITemplateNode? Metadata = null,
    IReadOnlyDictionary<string, object>? Hints = null,

    /// <summary>
    /// Optional list of <see cref="ReactionParagraph"/>s — one per reaction row in the strip.
    /// </summary>
    IReadOnlyList<ReactionParagraph>? ReactionParagraphs = null,

    /// <summary>
    /// <c>true</c> when <see cref="BubbleContent"/> holds no real message content, only
    /// metadata. Defaults to <c>false</c>.
    /// </summary>
    bool BubbleContentIsMetadataOnly = false) : ITemplateNode;
