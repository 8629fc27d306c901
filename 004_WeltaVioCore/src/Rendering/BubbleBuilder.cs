/*
 * Turns one message's render context into a layout tree of boxes, stacks, text and image nodes.
 * BuildMessageNode picks exactly one builder by testing the context's flags in a fixed order, and
 * only when nothing earlier matches does it fall through to the standard bubble. That standard
 * path runs as a pipeline: it derives sizes and colours, gathers body content, adds timestamp and
 * edit trailers, builds accessories such as avatar and reactions, then wraps and aligns the
 * result. Reply context is added last, and only to message bubbles that do not already carry an
 * inline reply.
 */
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models.Enums;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WeltaVio.Core.Rendering;

internal static class BubbleBuilder
{
    /// <summary>
    /// Builds the node for the message's kind. When it is a reply, the same tree is passed through
    /// WithInlineReply to attach the quoted preview.
    /// </summary>
    public static ITemplateNode BuildMessageNode(MessageRenderContext ctx)
    {
        var bubble = BuildFamilyNode(ctx);
        if (!ctx.IsReply)
            return bubble;
        return WithInlineReply(bubble, ctx);
    }

    /// <summary>
    /// Rebuilds the tree with `with` copies rather than changing nodes in place. It recurses
    /// through Aligned wrappers and every VStack child, and attaches a reply preview to each
    /// MessageBubble found. A bubble that already has an InlineReply, as the standard path sets
    /// one, is left alone so the preview is not built twice. Other node types are returned
    /// unchanged, so a reply shown as a group event or reaction row gets no preview.
    /// </summary>
    private static ITemplateNode WithInlineReply(ITemplateNode node, MessageRenderContext ctx)
    {
        switch (node)
        {
            case MessageBubble bubble when bubble.InlineReply is null:
                return bubble with { InlineReply = BuildInlineReply(ctx, ctx.FontSizeScale) };
            case Aligned a:
                return a with { Child = WithInlineReply(a.Child, ctx) };
            case VStack v:
                return v with { Children = v.Children.Select(child => WithInlineReply(child, ctx)).ToList() };
            default:
                return node;
        }
    }

    /// <summary>
    /// The order of these checks decides which builder wins when several flags are set. For
    /// example, an unsent audio message renders through BuildUnsentMessage, and a system event is
    /// never treated as a reaction. An empty ExpressiveSendStyleId falls through to the standard
    /// bubble.
    /// </summary>
    private static ITemplateNode BuildFamilyNode(MessageRenderContext ctx)
    {
        if (ctx.IsSystemEvent)
            return BuildGroupEvent(ctx);

        if (ctx.MessageType == MessageType.Reaction)
            return BuildReactionMessage(ctx);

        if (ctx.PollEvent is not null)
            return PollBuilder.BuildPollEventRow(ctx);

        if (ctx.IsUnsent)
            return BuildUnsentMessage(ctx);

        if (ctx.IsAudioMessage)
            return BuildAudioMessage(ctx);

        if (ctx.IsSiriMessage)
            return BuildSiriMessage(ctx);

        if (!string.IsNullOrEmpty(ctx.ExpressiveSendStyleId))
            return BuildExpressiveMessage(ctx);

        return BuildStandardBubble(ctx);
    }

    /// <summary>
    /// Sent messages use the owner name, or "Me" when that is empty. Received ones prefer
    /// PlaceholderSenderName, then SenderName, then an empty string. The second identifier falls
    /// back to MessageId when IosGuid is null.
    /// </summary>
    public static PlaceholderBubble BuildPlaceholderBubble(MessageRenderContext ctx)
    {
        var senderName = ctx.IsSent
            ? string.IsNullOrEmpty(ctx.OwnerName) ? "Me" : ctx.OwnerName
            : ctx.PlaceholderSenderName ?? ctx.SenderName ?? string.Empty;
        return new PlaceholderBubble(
            ctx.MessageId,
            ctx.IosGuid ?? ctx.MessageId,
            ctx.MessageDate,
            senderName,
            ctx.IsSent,
            ctx.LayoutFingerprint,
            ctx.RecoveredAscii,
            ctx.DiagnosticNote,
            BalloonBundleLabelMap.GetLabel(ctx.BalloonBundleId));
    }

    /// <summary>
    /// The quoted text scales with the caller's font scale: a scale of 1.5 gives 12 × 1.5 = 18.
    /// </summary>
    private static ITemplateNode BuildInlineReply(MessageRenderContext ctx, float fScale)
    {
        float replyFontSize = 12f * fScale;

        // Build reply content: attachment thumbnail > text snippet > "in reply to" indicator
        ITemplateNode replyContent;
        // A thumbnail is only used when detail is shown and the byte array is non-empty; a
        // zero-length array falls back to the text snippet.
        if (ctx.ShowReplyDetail && ctx.ReplyToThumbnail is { Length: > 0 } thumb)
        {
            replyContent = new ImageNode(
                thumb,
                Width: 36, Height: 36,
                null,
                ImageScaling.FitArea, CircleCrop: false,
                null, 4f);
        }
        else
        {
            replyContent = QuotedTextNode(ctx, replyFontSize);
        }

        // The preview is a row of the quoted sender's avatar and the content, with a connector
        // node stacked beneath it, all aligned to the start edge.
        var quotedAvatar = BuildQuotedAvatar(ctx);

        var messageStack = new HStack(
            new[] { quotedAvatar, replyContent },
            new Spacing(4), HAlign.Start);

        var connector = new Box(
            new ReplyConnectorNode(22f, 16f,
                                   10f, 2f,
                                   "#AEAEB2"),
            new Edges(0, 0, 0, 10f));

        return new Aligned(new VStack(new ITemplateNode[] { messageStack, connector }, new Spacing(0)), HAlign.Start);
    }

    /// <summary>
    /// With detail hidden, the generic phrase is shown in italics. With detail shown but no
    /// ReplyToContent, "..." is shown upright.
    /// </summary>
    private static ITemplateNode QuotedTextNode(MessageRenderContext ctx, float replyFontSize)
    {
        var replyText = ctx.ShowReplyDetail
            ? ctx.ReplyToContent ?? "..."
            : "in reply to an earlier message";

        var replyFont = new FontSpec("Segoe UI", replyFontSize, "#8E8E93");
        return new Box(
            new TextBlock(new[] { new StyledSpan(replyText, replyFont, Italic: !ctx.ShowReplyDetail) }, HAlign.Start, 1.2f),
            new Edges(3f, 6f,
                      3f, 6f),
            "#F2F2F7",
            18f,
            default,
            0.7f);
    }

    /// <summary>
    /// There are no photo bytes, so the image node always shows the sender's initials on a grey
    /// circular placeholder.
    /// </summary>
    private static ITemplateNode BuildQuotedAvatar(MessageRenderContext ctx)
    {
        return new Box(
            new ImageNode(
                null,
                20f, 20f,
                QuotedInitials(ctx.ReplyToSenderName),
                ImageScaling.FitArea, CircleCrop: true,
                PlaceholderBackgroundColor: "#C7C7CC",
                PlaceholderForegroundColor: "#8E8E93"));
    }

    /// <summary>
    /// Uses the first letters of the first and last space-separated words, upper-cased: "alpha beta
    /// gamma" gives "AG" and "alpha" gives "A". A null, empty or whitespace-only name gives "?", so
    /// parts is never empty when it is indexed.
    /// </summary>
    private static string QuotedInitials(string? senderName)
    {
        if (string.IsNullOrWhiteSpace(senderName)) return "?";
        var parts = senderName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}";
        return char.ToUpperInvariant(parts[0][0]).ToString();
    }

    /// <summary>
    /// The same background colour fills both the placeholder and the wrapping box. A radius of 14
    /// on the 28-point avatar rounds the box into a circle.
    /// </summary>
    private static ITemplateNode BuildAvatar(MessageRenderContext ctx)
    {
        var bg = ctx.AvatarBackgroundColorOverride ?? "#636366";
        var avatar = new ImageNode(
            ctx.AvatarPhotoData,
            28f, 28f,
            ctx.AvatarInitials,
            ImageScaling.FitArea, CircleCrop: true,
            PlaceholderBackgroundColor: bg,
            PlaceholderForegroundColor: ctx.AvatarTextColorOverride);

        return new Box(avatar, default, bg, 14f);
    }

    public static ITemplateNode BuildDeliveryReceipt(MessageRenderContext ctx)
    {
        // Alignment depends only on the bubble style, not on who sent the message: plain style
        // aligns to the start, every other style to the end.
        var align = ctx.BubbleStyle == BubbleStyle.Plain ? HAlign.Start : HAlign.End;
        return new Aligned(
            new TextBlock(new[] { new StyledSpan(ctx.DeliveryReceiptText, new FontSpec("Segoe UI", 11f, "#8E8E93")) },
                align, 1.2f),
            align);
    }

    private static ITemplateNode BuildMetaTimestamp(MessageRenderContext ctx, float metaFontSize = 11f)
    {
        // The service badge, when present, is appended after a middle dot, for example "<date> ·
        // <badge>".
        var serviceBadge = ctx.ServiceTypeBadge is not null ? " · " + ctx.ServiceTypeBadge : string.Empty;
        var content = ctx.FormattedDateTime + serviceBadge;
        // The requested size is floored at 8: a scale of 0.5 gives 11 × 0.5 = 5.5, which is raised
        // to 8.
        var effectiveMetaFontSize = MathF.Max(metaFontSize, 8f);
        var align = ctx.BubbleStyle == BubbleStyle.Plain
            ? HAlign.Start
            : ctx.IsSent ? HAlign.End : HAlign.Start;
        return new TextBlock(new[] { new StyledSpan(content, new FontSpec("Segoe UI", effectiveMetaFontSize, GetTimestampColor(ctx))) },
            align, 1.2f);
    }

    /// <summary>
    /// Plain style and light bubble surfaces get grey text, and dark surfaces get white, so the
    /// timestamp stays readable on the bubble colour.
    /// </summary>
    private static string GetTimestampColor(MessageRenderContext ctx)
    {
        if (ctx.BubbleStyle == BubbleStyle.Plain)
            return "#8E8E93";
        if (!IsLightBubbleSurface(RenderConstants.GetBubbleColor(ctx)))
            return "#FFFFFF";
        return "#8E8E93";
    }

    /// <summary>
    /// Used for received body text when no override colour is set: white on dark surfaces,
    /// near-black on light ones.
    /// </summary>
    private static string ContrastingBodyColor(string bubbleColor)
    {
        if (!IsLightBubbleSurface(bubbleColor))
            return "#FFFFFF";
        return "#1C1C1E";
    }

    /// <summary>
    /// "transparent" and the two listed greys count as light without any parsing. Anything not in
    /// "#RRGGBB" form, such as "#FFF" or a named colour, counts as dark. Otherwise the weighted
    /// luminance must exceed 0.6. For "#808080" that is 128/255 ≈ 0.50, so it is dark; for
    /// "#34C759" it is (0.299·52 + 0.587·199 + 0.114·89)/255 ≈ 0.56, also dark.
    /// </summary>
    private static bool IsLightBubbleSurface(string bubbleColor)
    {
        if (string.IsNullOrEmpty(bubbleColor))
            return false;
        if (bubbleColor.Equals("transparent", StringComparison.OrdinalIgnoreCase) ||
            bubbleColor.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase) ||
            bubbleColor.Equals("#d0d0d0", StringComparison.OrdinalIgnoreCase))
            return true;
        if (bubbleColor.Length != 7 || bubbleColor[0] != '#')
            return false;
        if (!byte.TryParse(bubbleColor.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
            !byte.TryParse(bubbleColor.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
            !byte.TryParse(bubbleColor.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            return false;
        var luminance = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return luminance > 0.6;
    }

    private static ITemplateNode BuildEditedLabel(MessageRenderContext ctx, float metaFontSize)
    {
        var align = ctx.BubbleStyle == BubbleStyle.Plain
            ? HAlign.Start
            : ctx.IsSent ? HAlign.End : HAlign.Start;
        return new TextBlock(new[] { new StyledSpan("Edited", new FontSpec("Segoe UI", metaFontSize, "#8E8E93"), Italic: true) },
            align, 1.2f);
    }

    /// <summary>
    /// Returns nothing when there is no edit history. Otherwise the history must be a JSON array,
    /// because JsonDocument.Parse and EnumerateArray throw on other input and nothing here catches
    /// that.
    /// </summary>
    private static IEnumerable<ITemplateNode> BuildEarlierVersions(MessageRenderContext ctx, float metaFontSize)
    {
        if (string.IsNullOrEmpty(ctx.EditHistory))
            return Array.Empty<ITemplateNode>();

        var font = new FontSpec("Segoe UI", metaFontSize, "#8E8E93");
        var align = ctx.BubbleStyle != BubbleStyle.Plain && ctx.IsSent ? HAlign.End : HAlign.Start;
        using var doc = JsonDocument.Parse(ctx.EditHistory);
        // The final array element is skipped, and entries without a non-empty "text" property are
        // dropped. Each remaining entry becomes an "Earlier version:" line.
        return doc.RootElement.EnumerateArray()
            .SkipLast(1)
            .Select(e => e.TryGetProperty("text", out var t) ? t.GetString() : null)
            .Where(text => !string.IsNullOrEmpty(text))
            .Select(text => new TextBlock(
                new[] { new StyledSpan("Earlier version: " + text!, font) },
                align,
                1.2f))
            .ToList();
    }

    /// <summary>
    /// Splits the body into alternating spans. Gaps between redactions go through UrlSpanSplitter,
    /// and redacted ranges become spans flagged IsRedacted. For example, content "call 555 now"
    /// with a span 5..8 yields "call ", then redacted "555", then " now".
    /// </summary>
    private static IReadOnlyList<StyledSpan> BuildRedactedBodySpans(
        string content,
        FontSpec bodyFont,
        IReadOnlyList<WeltaVio.Core.Models.Redaction.RedactionSpan> redactionSpans)
    {
        var spans = new List<StyledSpan>();
        var lastEnd = 0;

        foreach (var redactionSpan in redactionSpans)
        {
            // Spans are clamped to the text, so a span of -3..4 becomes 0..4. One lying wholly
            // outside the text, or empty after clamping, is skipped.
            var clampedStart = Math.Max(0, redactionSpan.Start);
            var clampedEnd = Math.Min(content.Length, redactionSpan.End);
            if (clampedEnd <= clampedStart) continue;

            // A prefix is emitted only when this span starts after the furthest end seen so far.
            // lastEnd never moves backwards because of the Math.Max.
            if (clampedStart > lastEnd)
            {
                var prefix = content[lastEnd..clampedStart];
                spans.AddRange(UrlSpanSplitter.Split(prefix, bodyFont, false, false, false, false, "#0066CC"));
            }

            var redactedText = content[clampedStart..clampedEnd];
            spans.Add(new StyledSpan(redactedText, bodyFont, IsRedacted: true));
            lastEnd = Math.Max(lastEnd, clampedEnd);
        }

        // Any text after the last redaction is split for URLs as well. If no span was usable, the
        // whole content arrives here as the suffix.
        if (lastEnd < content.Length)
        {
            var suffix = content[lastEnd..];
            spans.AddRange(UrlSpanSplitter.Split(suffix, bodyFont, false, false, false, false, "#0066CC"));
        }

        return spans;
    }

    private static ITemplateNode BuildGroupEvent(MessageRenderContext ctx)
    {
        // Explicit content wins. Otherwise the event code is turned into text, and the trailing
        // empty string covers the case where neither yields a value.
        var content = ctx.Content ?? FormatGroupEventText(ctx.GroupEventType, ctx.GroupEventData) ?? string.Empty;
        return new Aligned(new Box(
            new TextBlock(new[] { new StyledSpan(content, new FontSpec("Segoe UI", 11f, "#8E8E93")) }, HAlign.Center, 1.2f),
            new Edges(4f, 12f,
                       4f, 12f),
            "transparent", 0f),
            HAlign.Center);
    }

    private static ITemplateNode BuildReactionMessage(MessageRenderContext ctx)
    {
        // The reaction glyph comes from Content and falls back to "?".
        var emoji = ctx.Content ?? "?";
        var align = ctx.IsSent ? HAlign.End : HAlign.Start;
        return new Aligned(
            new TextBlock(new[] { new StyledSpan(emoji, new FontSpec("Segoe UI", 14f, "#8E8E93"), Italic: true) },
                align, 1.2f),
            align);
    }

    private static ITemplateNode BuildUnsentMessage(MessageRenderContext ctx)
    {
        // An explicit UnsentDisplayText wins. Otherwise, for example, a received message with no
        // sender name reads "Someone unsent a message".
        var label = ctx.UnsentDisplayText ?? (ctx.IsSent ? "You" : ctx.SenderName ?? "Someone") + " unsent a message";
        var align = ctx.BubbleStyle == BubbleStyle.Plain
            ? HAlign.Start
            : ctx.IsSent ? HAlign.End : HAlign.Start;
        return new Aligned(
            new Box(
                new TextBlock(new[] { new StyledSpan(label, new FontSpec("Segoe UI", 14f, "#8E8E93"), Italic: true) },
                    align, 1.2f),
                new Edges(10f, 12f,
                         10f, 12f),
                "#e5e5ea", 18f,
                new Border("#636366", 1f)),
            align);
    }

    private static ITemplateNode BuildAudioMessage(MessageRenderContext ctx)
    {
        // A media hint is added only when the first attachment has a non-empty file path.
        // FirstOrDefault keeps an empty attachment list from throwing, and the index access only
        // happens after that check.
        var extra = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(ctx.AttachmentMedia.FirstOrDefault()?.FilePath))
            extra["wpf:video_source"] = ctx.AttachmentMedia[0].FilePath!;

        // The "▶" character is passed as the image node's placeholder text, with no image bytes.
        var card = new HStack(new ITemplateNode[]
        {
            new ImageNode(null, 32f, 32f,
                "\u25B6", ImageScaling.FitArea),
            new TextBlock(new[] { new StyledSpan("Voice Message", new FontSpec("Segoe UI", 14f, "#FFFFFF")) }, HAlign.Start, 1.2f)
        }, new Spacing(8f), HAlign.Start);

        return new Aligned(new MessageBubble(
            ctx.MessageId, ctx.IsSent,
            new Box(card, new Edges(10f, 12f, 10f, 12f),
                RenderConstants.GetBubbleColor(ctx), RenderConstants.GetCornerRadius(ctx)),
            Hints: extra.Count > 0 ? extra : null),
            ctx.IsSent ? HAlign.End : HAlign.Start);
    }

    /// <summary>
    /// Unlike the other bubbles, the background is a fixed grey rather than the context's bubble
    /// colour; only the corner radius comes from RenderConstants.
    /// </summary>
    private static ITemplateNode BuildSiriMessage(MessageRenderContext ctx)
    {
        var content = ctx.Content ?? "Siri";
        return new Aligned(new MessageBubble(
            ctx.MessageId, ctx.IsSent,
            new Box(
                new TextBlock(new[] { new StyledSpan(content, new FontSpec("Segoe UI", 14f, "#FFFFFF"), Italic: true) },
                    ctx.IsSent ? HAlign.End : HAlign.Start, 1.2f),
                new Edges(10f, 12f, 10f, 12f),
                "#636366", RenderConstants.GetCornerRadius(ctx)),
            Hints: null),
            ctx.IsSent ? HAlign.End : HAlign.Start);
    }

    /// <summary>
    /// Any non-empty style ID reaches this builder, but only the four known IDs produce a label. An
    /// unknown ID still renders the bubble, just without one.
    /// </summary>
    private static ITemplateNode BuildExpressiveMessage(MessageRenderContext ctx)
    {
        var expressiveLabel = FormatExpressiveLabel(ctx.ExpressiveSendStyleId);
        var children = new List<ITemplateNode>();

        if (!string.IsNullOrEmpty(expressiveLabel))
        {
            children.Add(new TextBlock(
                new[] { new StyledSpan(expressiveLabel, new FontSpec("Segoe UI", 11f, "#EBEBF5"), Italic: true) },
                ctx.IsSent ? HAlign.End : HAlign.Start, 1.2f));
        }

        if (!string.IsNullOrWhiteSpace(ctx.Content))
        {
            children.Add(new TextBlock(
                new[] { new StyledSpan(ctx.Content, new FontSpec("Segoe UI", 14f, "#FFFFFF")) },
                ctx.IsSent ? HAlign.End : HAlign.Start, 1.2f));
        }

        // The timestamp is always placed inside this bubble, whatever ShowDateTime and
        // TimestampInBubble say, so children is never empty.
        children.Add(new SuppressSearchHighlight(BuildMetaTimestamp(ctx, 11f)));

        // When the timestamp is the only child, it is used directly instead of a one-item stack.
        ITemplateNode inner = children.Count == 1
            ? children[0]
            : new VStack(children, new Spacing(4f));

        return new Aligned(new MessageBubble(
            ctx.MessageId, ctx.IsSent,
            new Box(inner,
                new Edges(10f, 12f, 10f, 12f),
                RenderConstants.GetBubbleColor(ctx), RenderConstants.GetCornerRadius(ctx)),
            Hints: null),
            ctx.IsSent ? HAlign.End : HAlign.Start);
    }

    /// <summary>
    /// Codes 0, 1 and 2 map to fixed phrases. Any other code, or null, shows the raw event data, or
    /// "Group event" when that is missing too.
    /// </summary>
    private static string? FormatGroupEventText(int? groupEventType, string? groupEventData) => groupEventType switch
    {
        0 => "Group name changed",
        1 => "Member added",
        2 => "Member removed",
        _ => groupEventData ?? "Group event"
    };

    private static string? FormatExpressiveLabel(string? styleId) => styleId switch
    {
        "com.apple.MobileSMS.expressivesend.loud" => "Sent with Loud",
        "com.apple.MobileSMS.expressivesend.gentle" => "Sent with Gentle",
        "com.apple.MobileSMS.expressivesend.invisibleink" => "Sent with Invisible Ink",
        "com.apple.MobileSMS.expressivesend.impact" => "Sent with Impact",
        _ => null
    };

    /// <summary>
    /// Order matters here. The placeholder check runs before the trailers are appended, so a
    /// timestamp alone never counts as content, and the accessories are built after the body has
    /// been wrapped.
    /// </summary>
    public static ITemplateNode BuildStandardBubble(MessageRenderContext ctx)
    {
        var sizing = BubbleSizing.From(ctx);
        var hints = BuildHintsWithFlushLeft(ctx, sizing);
        var assembly = AssembleBubbleContent(ctx, sizing);
        if (!assembly.HasRealContent)
            return BuildPlaceholderAligned(ctx, sizing);
        AppendMetadataTrailers(ctx, sizing, assembly.ContentNodes);
        ITemplateNode bubbleBody = WrapContent(assembly.ContentNodes, sizing);
        var accessories = BuildBubbleAccessories(ctx, sizing);
        var messageBubble = AssembleMessageBubble(ctx, sizing, bubbleBody, assembly, accessories, hints);
        return AlignAndWrap(ctx, sizing, messageBubble, accessories.ReactionParagraphs);
    }

    /// <summary>
    /// Plain style adds a "pdf:flush_left" hint on top of whatever BubbleHints.Build returns.
    /// </summary>
    private static Dictionary<string, object> BuildHintsWithFlushLeft(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        var hints = BubbleHints.Build(ctx);
        if (sizing.IsPlain)
            hints["pdf:flush_left"] = true;
        return hints;
    }

    /// <summary>
    /// Body nodes are gathered in a fixed order: plain sender prefix, text, link preview cards,
    /// poll content. Inline media goes into its own list rather than into contentNodes.
    /// </summary>
    private static BubbleContentAssembly AssembleBubbleContent(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        var contentNodes = new List<ITemplateNode>();
        AppendPlainSenderPrefix(ctx, sizing, contentNodes);
        var (inlineMedia, hasBalloonImageBytes) = BuildInlineMediaSlot(ctx);
        var hasText = AppendTextBody(ctx, sizing, contentNodes);
        AppendLinkPreviewCards(ctx, contentNodes);
        var hasPollContent = AppendPollContent(ctx, sizing, contentNodes);
        return new BubbleContentAssembly(
            contentNodes,
            inlineMedia,
            hasText,
            hasBalloonImageBytes,
            hasPollContent,
            HasRealContent(ctx, hasText, hasBalloonImageBytes, hasPollContent));
    }

    /// <summary>
    /// Holds the scaled sizes and resolved colours that the standard-bubble helpers share. Passing
    /// it with `in` avoids copying the struct.
    /// </summary>
    private readonly record struct BubbleSizing(
        float FScale,
        float BodyFontSize,
        float MetaFontSize,
        float SenderFontSize,
        bool IsPlain,
        bool IsCompact,
        string BubbleColor,
        float CornerRadius,
        Edges Padding,
        string TextColor,
        Border? Border)
    {
        public static BubbleSizing From(MessageRenderContext ctx)
        {
            // Every size scales with FontSizeScale: at 1.25 the body font is 17.5 and the meta and
            // sender fonts are 13.75 each.
            var fScale = ctx.FontSizeScale;
            var bodyFontSize = 14f * fScale;
            var metaFontSize = 11f * fScale;
            var senderFontSize = 11f * fScale;

            var isPlain = ctx.BubbleStyle == BubbleStyle.Plain;
            var isCompact = ctx.BubbleStyle == BubbleStyle.Compact;
            // Plain style drops the bubble surface entirely: transparent fill, square corners and,
            // in WrapContent, no border.
            var bubbleColor = isPlain ? "transparent" : RenderConstants.GetBubbleColor(ctx);
            var cornerRadius = isPlain ? 0f : RenderConstants.GetCornerRadius(ctx);
            var padding = isCompact
                ? new Edges(4f * fScale, 8f * fScale, 4f * fScale, 8f * fScale)
                : new Edges(6f * fScale, 10f * fScale, 6f * fScale, 10f * fScale);

            // Scheduled messages always use the light blue, even when sent. Otherwise sent and
            // received messages each take their override first. Received text without an override
            // contrasts with the bubble colour.
            var roleTextColor = ctx.IsScheduled
                ? "#B5D8FF"
                : ctx.IsSent
                    ? ctx.SentBubbleTextColorOverride ?? "#FFFFFF"
                    : ctx.ReceivedBubbleTextColorOverride ?? ContrastingBodyColor(bubbleColor);
            var plainOverride = ctx.PlainBodyTextColorOverride ?? "#1C1C1E";
            // Plain style ignores the role colour and uses the plain override, or near-black, so
            // text stays readable without a bubble behind it.
            var textColor = isPlain ? plainOverride : roleTextColor;

            return new BubbleSizing(
                fScale,
                bodyFontSize,
                metaFontSize,
                senderFontSize,
                isPlain,
                isCompact,
                bubbleColor,
                cornerRadius,
                padding,
                textColor,
                ctx.BubbleBorder);
        }
    }

    /// <summary>
    /// Carries the gathered body nodes, the separate inline media list, and the flags that later
    /// steps use to decide on a placeholder or on metadata-only status.
    /// </summary>
    private readonly record struct BubbleContentAssembly(
        List<ITemplateNode> ContentNodes,
        List<ITemplateNode>? InlineMedia,
        bool HasText,
        bool HasBalloonImageBytes,
        bool HasPollContent,
        bool HasRealContent);

    /// <summary>
    /// Shown when the message has nothing renderable, and aligned the same way a real bubble would
    /// be.
    /// </summary>
    private static Aligned BuildPlaceholderAligned(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        var align = ResolveAlignment(ctx, sizing);
        return new Aligned(BuildPlaceholderBubble(ctx), align);
    }

    private static void AppendMetadataTrailers(
        MessageRenderContext ctx,
        in BubbleSizing sizing,
        List<ITemplateNode> contentNodes)
    {
        // The "Edited" label comes first, then any earlier versions, all inside the bubble.
        if (ctx.IsEdited)
        {
            contentNodes.Add(BuildEditedLabel(ctx, sizing.MetaFontSize));
            contentNodes.AddRange(BuildEarlierVersions(ctx, sizing.MetaFontSize));
        }

        // A timestamp is placed inside the bubble only when both flags are set. When ShowDateTime
        // is on but TimestampInBubble is off, BuildMarginTimestampOrNull supplies it outside
        // instead, so at most one copy appears.
        if (ctx.ShowDateTime && ctx.TimestampInBubble)
            contentNodes.Add(new SuppressSearchHighlight(BuildMetaTimestamp(ctx, sizing.MetaFontSize)));
    }

    private readonly record struct BubbleAccessories(
        ITemplateNode? Avatar,
        ITemplateNode? SenderLabel,
        ITemplateNode? Reactions,
        ITemplateNode? Metadata,
        IReadOnlyList<ReactionParagraph>? ReactionParagraphs);

    /// <summary>
    /// Each accessory is null when its conditions fail, so MessageBubble only receives the pieces
    /// that apply.
    /// </summary>
    private static BubbleAccessories BuildBubbleAccessories(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        var avatar = ShouldShowAvatar(ctx, sizing) ? BuildAvatar(ctx) : null;
        var senderLabel = BuildSenderLabelOrNull(ctx, sizing);
        var reactions = BuildReactionsOrNull(ctx, sizing);
        var metadata = BuildMarginTimestampOrNull(ctx, sizing);
        var reactionParagraphs = BuildReactionParagraphsOrNull(ctx, sizing);
        return new BubbleAccessories(avatar, senderLabel, reactions, metadata, reactionParagraphs);
    }

    /// <summary>
    /// Only received messages show an avatar, and never in plain or compact style.
    /// </summary>
    private static bool ShouldShowAvatar(MessageRenderContext ctx, in BubbleSizing sizing) =>
        !ctx.IsSent && ctx.ShowAvatar && !sizing.IsPlain && !sizing.IsCompact;

    private static ITemplateNode? BuildSenderLabelOrNull(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        // Plain style is excluded because AppendPlainSenderPrefix already writes the name into the
        // body.
        if (sizing.IsPlain || ctx.IsSent || !ctx.IsGroupChat || !ctx.ShowSenderName || string.IsNullOrEmpty(ctx.SenderName))
            return null;

        return new TextBlock(
            new[] { new StyledSpan(ctx.SenderName, new FontSpec("Segoe UI", sizing.SenderFontSize, "#8E8E93")) },
            HAlign.Start, 1.2f);
    }

    private static ITemplateNode? BuildReactionsOrNull(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        // The pill strip is shown in every reaction mode except FootnoteOnly, and only when there
        // is at least one reaction.
        var showReactionStrip = ctx.ShowReactions
            && ctx.Reactions.Count > 0
            && ctx.ReactionRenderMode != ReactionRenderMode.FootnoteOnly;
        if (!showReactionStrip)
            return null;

        return ReactionParagraphBuilder.BuildReactionStrip(
            ctx.Reactions,
            ctx.ReactionDetailLevel,
            sizing.MetaFontSize,
            ctx.ReactionPillBackgroundColor ?? "#2C2C2E",
            ctx.ReactionPillForegroundColor ?? "#FFFFFF",
            ctx.ReactionPillBorderColor,
            ctx.ReactionEmojiPngsByGlyph,
            ctx.ReactionDetails);
    }

    private static ITemplateNode? BuildMarginTimestampOrNull(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        if (!ctx.ShowDateTime || ctx.TimestampInBubble)
            return null;
        return BuildMetaTimestamp(ctx, sizing.MetaFontSize);
    }

    private static IReadOnlyList<ReactionParagraph>? BuildReactionParagraphsOrNull(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        // Paragraphs need a mode other than Pill, at least one reaction detail, and a message
        // index. In a mode that is neither Pill nor FootnoteOnly, both the strip and the
        // paragraphs can appear.
        var showParagraphs = ctx.ReactionRenderMode != ReactionRenderMode.Pill
            && ctx.ReactionDetails is { Count: > 0 }
            && ctx.MessageIndex.HasValue;
        if (!showParagraphs)
            return null;

        return ReactionParagraphBuilder.BuildReactionParagraphs(ctx, sizing.MetaFontSize);
    }

    private static MessageBubble AssembleMessageBubble(
        MessageRenderContext ctx,
        in BubbleSizing sizing,
        ITemplateNode bubbleBody,
        in BubbleContentAssembly assembly,
        in BubbleAccessories accessories,
        Dictionary<string, object> hints)
    {
        // A bubble without text, link previews or an edit, such as an image-only message with an
        // in-bubble timestamp, is flagged as metadata-only.
        var hasMeaningfulBody = assembly.HasText || ctx.LinkPreviews.Count > 0 || ctx.IsEdited;
        return new MessageBubble(
            ctx.MessageId,
            ctx.IsSent,
            bubbleBody,
            accessories.Avatar,
            accessories.SenderLabel,
            ctx.IsReply ? BuildInlineReply(ctx, sizing.FScale) : null,
            assembly.InlineMedia,
            accessories.Reactions,
            accessories.Metadata,
            hints.Count > 0 ? hints : null,
            accessories.ReactionParagraphs,
            BubbleContentIsMetadataOnly: !hasMeaningfulBody);
    }

    private static ITemplateNode AlignAndWrap(
        MessageRenderContext ctx,
        in BubbleSizing sizing,
        MessageBubble messageBubble,
        IReadOnlyList<ReactionParagraph>? reactionParagraphs)
    {
        // Reaction paragraphs are stacked under the bubble with 2 points of spacing. Without any
        // paragraphs, the bubble is aligned on its own.
        ITemplateNode messageWithParagraphs = reactionParagraphs is { Count: > 0 }
            ? new VStack(BuildBubbleWithReactionParagraphs(messageBubble, reactionParagraphs), new Spacing(2f))
            : messageBubble;

        var align = ResolveAlignment(ctx, sizing);
        return new Aligned(messageWithParagraphs, align);
    }

    /// <summary>
    /// Plain style always aligns to the start edge. Other styles put sent messages at the end and
    /// received ones at the start.
    /// </summary>
    private static HAlign ResolveAlignment(MessageRenderContext ctx, in BubbleSizing sizing)
    {
        if (sizing.IsPlain)
            return HAlign.Start;
        return ctx.IsSent ? HAlign.End : HAlign.Start;
    }

    private static void AppendPlainSenderPrefix(MessageRenderContext ctx, in BubbleSizing sizing, List<ITemplateNode> contentNodes)
    {
        if (!sizing.IsPlain)
            return;
        // Sent messages use "Me" when the owner name is empty. Received messages get a prefix only
        // when ShowSenderName is set and a name exists, for example "Me:".
        var prefix = ctx.IsSent
            ? string.IsNullOrEmpty(ctx.OwnerName) ? "Me" : ctx.OwnerName
            : ctx.ShowSenderName ? ctx.SenderName : null;
        if (string.IsNullOrEmpty(prefix))
            return;
        contentNodes.Add(new TextBlock(
            new[] { new StyledSpan(prefix + ":", new FontSpec("Segoe UI", sizing.SenderFontSize, sizing.TextColor), true) },
            HAlign.Start, 1.2f));
    }

    private static (List<ITemplateNode>? InlineMedia, bool HasBalloonImageBytes) BuildInlineMediaSlot(MessageRenderContext ctx)
    {
        // Balloon image bytes are ignored for polls, so poll artwork never appears as a separate
        // inline image.
        var hasBalloonImageBytes = ctx.BalloonImageBytes is { Length: > 0 }
            && ctx.MessageType != MessageType.Poll;

        // Returns a null list, not an empty one, when there are no contact cards, attachments or
        // balloon image.
        if (ctx.ContactCards.Count == 0 && ctx.AttachmentMedia.Count == 0 && !hasBalloonImageBytes)
            return (null, hasBalloonImageBytes);

        // Inline media is ordered contact cards first, then attachments, then the balloon image.
        var inlineMedia = new List<ITemplateNode>();
        if (ctx.ContactCards.Count > 0)
            inlineMedia.AddRange(InlineMediaBuilder.BuildContactCards(ctx));
        if (ctx.AttachmentMedia.Count > 0)
            inlineMedia.AddRange(InlineMediaBuilder.BuildInlineMedia(ctx));
        if (hasBalloonImageBytes)
        {
            // A missing or non-positive size falls back to 300 on that axis only, so a 0×150
            // balloon becomes 300×150.
            var width = ctx.BalloonImageWidth > 0 ? ctx.BalloonImageWidth : 300;
            var height = ctx.BalloonImageHeight > 0 ? ctx.BalloonImageHeight : 300;
            inlineMedia.Add(new ImageNode(ctx.BalloonImageBytes, width, height, null, ImageScaling.FitArea));
        }
        return (inlineMedia, hasBalloonImageBytes);
    }

    private static bool AppendTextBody(MessageRenderContext ctx, in BubbleSizing sizing, List<ITemplateNode> contentNodes)
    {
        // The body is skipped when it is blank or the message is a poll. It is also skipped when
        // it is just a URL that has previews, unless ShowLinkPreviewUrl asks for the URL to stay
        // visible.
        var hideTextBecausePreview = ctx.ContentIsUrlOnly && ctx.LinkPreviews.Count > 0;
        var pollContent = ctx.MessageType == MessageType.Poll;
        if (string.IsNullOrWhiteSpace(ctx.Content) || (hideTextBecausePreview && !ctx.ShowLinkPreviewUrl) || pollContent)
            return false;

        var bodyFont = new FontSpec("Segoe UI", sizing.BodyFontSize, sizing.TextColor);
        var redactions = ctx.EffectiveRedactions;
        // Per-span redaction only applies when spans exist and the whole message is not marked
        // redacted. Every other case goes through the plain URL split.
        IReadOnlyList<StyledSpan> textSpans = redactions is not null && !redactions.WholeMessageRedacted && redactions.Spans.Count > 0
            ? BuildRedactedBodySpans(ctx.Content!, bodyFont, ctx.EffectiveRedactions!.Spans)
            : UrlSpanSplitter.Split(ctx.Content!, bodyFont, false, false, false, false, "#0066CC");
        contentNodes.Add(new TextBlock(textSpans, HAlign.Start, 1.2f));
        return true;
    }

    private static void AppendLinkPreviewCards(MessageRenderContext ctx, List<ITemplateNode> contentNodes)
    {
        // One card is added per preview, in list order, after the text body.
        foreach (var preview in ctx.LinkPreviews)
            contentNodes.Add(InlineMediaBuilder.BuildLinkPreviewCard(preview));
    }

    private static bool AppendPollContent(MessageRenderContext ctx, in BubbleSizing sizing, List<ITemplateNode> contentNodes)
    {
        // Returns false without adding anything when the message is not a poll, has no poll data,
        // or the poll builder returns null.
        if (ctx.MessageType != MessageType.Poll || string.IsNullOrEmpty(ctx.PollData))
            return false;
        var pollContent = PollBuilder.BuildPollContent(ctx.PollData, sizing.BodyFontSize, sizing.MetaFontSize, sizing.TextColor, ctx.BubbleStyle);
        if (pollContent is null)
            return false;
        contentNodes.AddRange(pollContent);
        return true;
    }

    private static bool HasRealContent(MessageRenderContext ctx, bool hasText, bool hasBalloonImageBytes, bool hasPollContent)
    {
        // Loading images count as content, so a bubble whose pictures are still arriving is not
        // replaced by a placeholder. A plain sender prefix alone does not count.
        var hasAttachments = ctx.AttachmentCount > 0 || ctx.IsLoadingImages;
        return hasText || hasAttachments || ctx.AttachmentMedia.Count > 0 || ctx.ContactCards.Count > 0 || ctx.LinkPreviews.Count > 0 || hasBalloonImageBytes || ctx.IsEdited || hasPollContent;
    }

    private static ITemplateNode WrapContent(List<ITemplateNode> contentNodes, in BubbleSizing sizing)
    {
        // A single node is used as-is and several are stacked, with tighter spacing in compact
        // style (2 instead of 4).
        ITemplateNode contentWrapped = contentNodes.Count switch
        {
            0 => new Spacer(0, 0),
            1 => contentNodes[0],
            _ => new VStack(contentNodes, new Spacing(sizing.IsCompact ? 2f : 4f))
        };

        if (contentNodes.Count == 0)
            return new Spacer(0, 0);

        // The padded box carries the bubble's fill and corner radius. Plain style passes no border
        // even when the context defines one.
        return new Box(
            contentWrapped,
            sizing.Padding,
            sizing.BubbleColor,
            sizing.CornerRadius,
            sizing.IsPlain ? null : sizing.Border);
    }

    /// <summary>
    /// The bubble is first in the list and the paragraphs follow in their given order; the capacity
    /// leaves room for the paragraphs plus the bubble.
    /// </summary>
    private static IReadOnlyList<ITemplateNode> BuildBubbleWithReactionParagraphs(
        MessageBubble bubble,
        IReadOnlyList<ReactionParagraph> paragraphs)
    {
        var nodes = new List<ITemplateNode>(paragraphs.Count + 1) { bubble };
        foreach (var paragraph in paragraphs)
            nodes.Add(paragraph);
        return nodes;
    }
}
