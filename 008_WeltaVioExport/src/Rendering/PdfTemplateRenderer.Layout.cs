/*
 * Lays out the structural and message-level nodes: stacks, decorated boxes, alignment wrappers,
 * spacers, reply connectors, chat message bubbles, poll option rows and reaction paragraphs. Each
 * method composes QuestPDF containers and hands every child back to RenderNode, so the nesting of
 * the output follows the template tree. SVG strings for rounded rectangles and the reply connector
 * are built here with invariant-culture number formatting. Bubble layout reads
 * _bubbleContentMaxWidthPt and _bubbleColumnWidthPt, fixed when the renderer is constructed,
 * together with the reaction strip metrics helpers.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

public sealed partial class PdfTemplateRenderer
{
    /// <summary>
    /// Children go into one column in order. Spacing is inserted only between neighbours, never
    /// before the first child or after the last.
    /// </summary>
    private void RenderVStackCore(VStack node, IContainer container)
    {
        var spacing = node.Spacing.Value;
        container.Column(col =>
        {
            for (int i = 0; i < node.Children.Count; i++)
            {
                var child = node.Children[i];
                // A gap item is added only from the second child on. A zero or negative spacing
                // adds nothing, so three children with spacing 4 produce two 4 pt gaps.
                if (i > 0 && spacing > 0)
                {
                    col.Item().Height(spacing);
                }

                col.Item().Element(c => RenderNode(child, c));
            }
        });
    }

    /// <summary>
    /// Lays children out in a row. Most children take their natural width, but a Box with a
    /// MaxWidthFraction gets a proportional share of the row.
    /// </summary>
    private void RenderHStackCore(HStack node, IContainer container)
    {
        var spacing = node.Spacing.Value;
        container.Row(row =>
        {
            for (int i = 0; i < node.Children.Count; i++)
            {
                var child = node.Children[i];
                if (i > 0 && spacing > 0)
                {
                    // A fixed-width empty item acts as the gap between neighbouring children.
                    row.ConstantItem(spacing);
                }

                // A bounded Box becomes a RelativeItem weighted by its fraction. QuestPDF then
                // splits the space left after constant and auto items in proportion to those
                // weights.
                if (child is Box bounded && bounded.MaxWidthFraction.HasValue)
                {
                    var fraction = bounded.MaxWidthFraction.Value;
                    // The Box is rendered as a copy with MaxWidthFraction cleared. Otherwise
                    // RenderBoxCore would apply the fraction a second time inside the space
                    // already narrowed here.
                    row.RelativeItem(fraction).Element(c => RenderNode(bounded with { MaxWidthFraction = null }, c));
                }
                else
                {
                    // Auto items size to their content's width.
                    row.AutoItem().Element(c => RenderNode(child, c));
                }
            }
        });
    }

    /// <summary>
    /// Layers up to four decorations in a fixed order: a rounded SVG background or a plain
    /// background and border, then padding, then an optional width fraction. Finally it renders the
    /// single child.
    /// </summary>
    private void RenderBoxCore(Box node, IContainer container)
    {
        var hasPadding = node.Padding.Top > 0 || node.Padding.Bottom > 0 || node.Padding.Left > 0 || node.Padding.Right > 0;
        var hasCornerRadius = node.CornerRadius > 0;
        // Empty, fully transparent "#00000000" and "transparent" values all count as no
        // background.
        var hasBg = !string.IsNullOrEmpty(node.BackgroundColor) && node.BackgroundColor != "#00000000" && node.BackgroundColor != "transparent";
        var hasBorder = node.Border.HasValue && node.Border.Value.Width > 0;

        // When corner radius is set, draw background/border via an SVG layer behind the content
        // so the content itself is not clipped.
        IContainer drawContainer;
        // With a corner radius, background and border come only from the SVG layer. The plain
        // Background and Border calls below are not used in that case.
        if (hasCornerRadius)
        {
            var r = node.CornerRadius;
            var bg = node.BackgroundColor;
            var bdr = hasBorder ? node.Border!.Value.Width : 0f;
            var bdrC = hasBorder ? node.Border!.Value.Color : null;

            IContainer? primary = null;
            // The Layers callback runs during this call, which is why primary is already set when
            // it is read just after.
            container.Layers(layers =>
            {
                // The SVG callback receives the final laid-out size, so the rounded rectangle
                // always matches the box's rendered dimensions.
                layers.Layer().Svg(size => BuildRoundedRectSvg(size.Width, size.Height, r, bg, bdr, bdrC));
                primary = layers.PrimaryLayer();
            });
            drawContainer = primary!;
        }
        else if (hasBorder)
        {
            // The background is applied before the border, so the fill sits inside the border
            // stroke.
            drawContainer = (hasBg ? container.Background(ParseColor(node.BackgroundColor)) : container).Border(node.Border!.Value.Width).BorderColor(ParseColor(node.Border.Value.Color));
        }
        else if (hasBg)
        {
            drawContainer = container.Background(ParseColor(node.BackgroundColor));
        }
        else
        {
            drawContainer = container;
        }

        if (hasPadding)
        {
            // Padding is applied after the decoration, so the background and border enclose the
            // padding.
            drawContainer = drawContainer.PaddingTop(node.Padding.Top).PaddingBottom(node.Padding.Bottom).PaddingLeft(node.Padding.Left).PaddingRight(node.Padding.Right);
        }

        if (node.MaxWidthFraction is { } fraction)
        {
            // The child takes the fraction's share and an empty item takes the rest. With fraction
            // 0.6, the child gets 60% of the width and 40% stays blank.
            drawContainer.Row(row =>
            {
                row.RelativeItem(fraction).Element(c => RenderNode(node.Child, c));
                row.RelativeItem(1f - fraction);
            });
        }
        else
        {
            drawContainer.Element(c => RenderNode(node.Child, c));
        }
    }

    /// <summary>
    /// Left, Center and Right wrap the child in the matching alignment. Any other value renders the
    /// child with no alignment wrapper.
    /// </summary>
    private void RenderAlignedCore(Aligned node, IContainer container)
    {
        switch (node.Horizontal)
        {
            case HAlign.Left:
                container.AlignLeft().Element(c => RenderNode(node.Child, c));
                break;
            case HAlign.Center:
                container.AlignCenter().Element(c => RenderNode(node.Child, c));
                break;
            case HAlign.Right:
                container.AlignRight().Element(c => RenderNode(node.Child, c));
                break;
            default:
                container.Element(c => RenderNode(node.Child, c));
                break;
        }
    }

    private void RenderSpacerCore(Spacer node, IContainer container)
    {
        // Height wins when both are set, and the spacer then has no width constraint. With neither
        // positive, a zero-width element is emitted.
        if (node.Height > 0)
            container.Height(node.Height);
        else if (node.Width > 0)
            container.Width(node.Width);
        else
            container.Width(0);
    }

    // ── Reply connector ──────────────────────────────────────────────────────

    private static void RenderReplyConnectorCore(ReplyConnectorNode node, IContainer container)
    {
        // The connector occupies exactly the node's width and height, and its SVG is built from
        // the node's own values.
        container.Width(node.Width).Height(node.Height)
            .Svg(_ => BuildReplyConnectorSvg(node));
    }

    /// <summary>
    /// Builds an SVG path:  vertical line at x = strokeWidth/2, arc corner at bottom-left, horizontal
    /// tail extending to <c>node.Width</c>.
    /// </summary>
    internal static string BuildReplyConnectorSvg(ReplyConnectorNode node)
    {
        var inv   = System.Globalization.CultureInfo.InvariantCulture;
        var half  = node.StrokeWidth / 2f;
        // The corner radius is clamped so the arc fits inside the box once the half-stroke inset
        // is taken off.
        var r     = Math.Min(node.CornerRadius, Math.Min(node.Width - half, node.Height - half));
        // Arc ends at bottom of the vertical segment; horizontal segment extends to node.Width
        var yTail = node.Height - half;

        // The line is drawn half a stroke in from the left and bottom edges, so the stroke is not
        // clipped. For Width 20, Height 30, stroke 2 and radius 8, the path is M 1,0 L 1,21 A 8,8
        // 0 0 0 9,29 L 20,29. A sweep flag of 0 turns the corner toward the right.
        var path = string.Create(inv,
            $"M {half},0 L {half},{yTail - r} A {r},{r} 0 0 0 {half + r},{yTail} L {node.Width},{yTail}");

        // Formatting with the invariant culture keeps decimal points as "." in the SVG attributes,
        // whatever the thread culture.
        return string.Create(inv,
            $$"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{{node.Width}}" height="{{node.Height}}">
              <path d="{{path}}" fill="none" stroke="{{node.Color}}" stroke-width="{{node.StrokeWidth}}" stroke-linecap="round"/>
            </svg>
            """);
    }

    /// <summary>
    /// Traces the rectangle clockwise from the end of the top-left arc, with sweep flag 1 at each
    /// corner. The caller must already have clamped r to at most half of w and h.
    /// </summary>
    private static string BuildRoundedRectPath(float w, float h, float r)
    {
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"M {r},0 L {w - r},0 A {r},{r} 0 0 1 {w},{r} " +
            $"L {w},{h - r} A {r},{r} 0 0 1 {w - r},{h} " +
            $"L {r},{h} A {r},{r} 0 0 1 0,{h - r} " +
            $"L 0,{r} A {r},{r} 0 0 1 {r},0 Z");
    }

    /// <summary>Builds an SVG with a rounded-rect path filling the given size. Suitable for backgrounds with corner radius.</summary>
    internal static string BuildRoundedRectSvg(float w, float h, float cornerRadius, string? bgColor, float borderWidth, string? borderColor)
    {
        // The radius is clamped to half the shorter side. For a 60×20 box with radius 15, r
        // becomes 10, which makes fully round ends.
        var r = Math.Min(cornerRadius, Math.Min(w / 2, h / 2));
        var path = BuildRoundedRectPath(w, h, r);
        // The same transparent values that RenderBoxCore ignores map to fill "none" here.
        var fill = string.IsNullOrEmpty(bgColor) || bgColor == "#00000000" || bgColor == "transparent" ? "none" : bgColor;
        // A stroke is drawn only when both a positive width and a color are given. Otherwise both
        // stroke values turn it off.
        var strokeColor = borderWidth > 0 && !string.IsNullOrEmpty(borderColor) ? borderColor : "none";
        var strokeWidth = borderWidth > 0 ? borderWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
        return $"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{w.ToString(System.Globalization.CultureInfo.InvariantCulture)}" height="{h.ToString(System.Globalization.CultureInfo.InvariantCulture)}">
              <path d="{path}" fill="{fill}" stroke="{strokeColor}" stroke-width="{strokeWidth}"/>
            </svg>
            """;
    }

    /// <summary>
    /// Wraps a bubble with an optional margin index label and an optional inline reply preview.
    /// Both steps lead into RenderBubbleRow, which places the avatar, side spacing, media, content
    /// and reactions.
    /// </summary>
    private void RenderMessageBubbleCore(MessageBubble node, IContainer container)
    {
        // pdf:flush_left makes the bubble fill the full column width from the left edge.
        var flushLeft = node.Hints?.TryGetValue("pdf:flush_left", out var flA) == true && (flA is true || string.Equals(flA?.ToString(), "true", StringComparison.OrdinalIgnoreCase));

        // pdf:margin_index, when present, is rendered as a small "#n" label floated
        // outside the bubble column toward the page margin.
        IContainer bubbleContainer;
        // The hint value is printed through ToString. A null value prints as just "#".
        if (node.Hints?.TryGetValue("pdf:margin_index", out var idxVal) == true)
        {
            var indexText = idxVal?.ToString() ?? string.Empty;
            // The vertical offset depends on whether a sender label sits at the bubble's top edge.
            var indexTranslateY = node.SenderLabel is not null
                ? MarginIndexBaselineOffsetWithSender
                : MarginIndexBaselineOffsetWithoutSender;

            IContainer? primary = null;
            // 4pt padding-bottom on the bubble wrapper adds intercolumn breathing room so
            // in-line quotes on consecutive rows do not visually collide.
            bubbleContainer = container.PaddingBottom(MarginIndexBottomPaddingPt);
            // The numeral is drawn as an extra layer, so it adds no width or height to the bubble.
            // Only the primary layer takes part in layout.
            bubbleContainer.Layers(layers =>
            {
                // Index layer: Unconstrained() lets the text escape the column bounds,
                // the translations move it into the margin, and the avatar-slot-wide box
                // right-aligns the numeral.
                layers.Layer()
                    .Unconstrained()
                    .TranslateX(-36f)
                    .TranslateY(indexTranslateY)
                    .Width(AvatarSlotPt)
                    .AlignRight()
                    .AlignTop()
                    .PaddingRight(MarginIndexAscentGap)
                    .Text("#" + indexText)
                    .FontSize(8f)
                    .FontColor(ParseColor("#8e8e93"));

                // Primary layer = the original bubble, unchanged.
                primary = layers.PrimaryLayer();
            });
            // The Layers callback has already run, so primary holds the bubble's content layer.
            // From here on, the bubble is drawn inside that layer.
            bubbleContainer = primary!;
        }
        else
        {
            // 4pt padding-bottom on the bubble wrapper adds intercolumn breathing room so
            // in-line quotes on consecutive rows do not visually collide.
            bubbleContainer = container.PaddingBottom(MarginIndexBottomPaddingPt);
        }

        // With inline reply context, compose an outer column holding the reply preview
        // above the bubble row. The preview is left-aligned in the outer column.
        if (node.InlineReply is not null)
        {
            // The reply preview sits in its own item above the bubble row. It is rendered before
            // the bubble and aligned left even for own messages.
            bubbleContainer.Column(outer =>
            {
                // Shrink() makes the strip's width equal its content width.
                // MaxWidth(_bubbleContentMaxWidthPt) caps the strip at the bubble's
                // own content cap so a long quoted source can never visually
                // outrun the bubble.
                outer.Item().AlignLeft().Shrink().MaxWidth(_bubbleContentMaxWidthPt).PaddingBottom(2f)
                    .Element(c => RenderNode(node.InlineReply, c));
                // The bubble row goes in the second item of the same column, directly below the
                // preview.
                outer.Item().Element(c => RenderBubbleRow(node, c, flushLeft));
            });
        }
        else
        {
            RenderBubbleRow(node, bubbleContainer, flushLeft);
        }
    }

    /// <summary>
    /// Builds one row whose items sum to 1 in relative weight, apart from the avatar slot. Incoming
    /// messages get avatar, bubble and trailing spacer. Own messages get a leading spacer and the
    /// bubble. With flushLeft, the bubble alone fills the row.
    /// </summary>
    private void RenderBubbleRow(MessageBubble node, IContainer rowContainer, bool flushLeft)
    {
        rowContainer.Row(row =>
        {
            // The avatar slot is reserved only for incoming messages that are not flush left. A
            // missing avatar still adds a zero-width item.
            if (!node.IsOwn && !flushLeft)
            {
                // AlignTop() so SVG avatars are not constrained to full row height
                if (node.Avatar is not null)
                {
                    // The avatar height is fixed at 28 pt inside the slot.
                    row.ConstantItem(AvatarSlotPt).AlignTop()
                        .Height(28f)
                        .Element(c => RenderNode(node.Avatar, c));
                }
                else
                {
                    row.ConstantItem(0f); // no avatar
                }
            }

            // Push outgoing bubbles to the right
            if (node.IsOwn && !flushLeft)
            {
                // With a 0.85 bubble fraction, own messages get a leading 0.15 spacer, which
                // pushes the bubble to the right edge.
                row.RelativeItem(1f - BubbleMaxWidthFraction);
            }

            // flush_left fills the full column so a long message has its text anchored
            // at the left edge of every page.
            var fraction = flushLeft ? 1f : BubbleMaxWidthFraction;
            // This is the bubble's column. In order it holds the optional sender label, each
            // inline media item, and the body content with any reactions.
            row.RelativeItem(fraction).Column(col =>
            {
                if (node.SenderLabel is not null)
                    col.Item().Element(c => RenderNode(node.SenderLabel, c));

                // Media-below layout: reactions are attached to the last media item
                // instead of the body text.
                var mediaBelow = node.Reactions is not null &&
                                 node.InlineMedia is { Count: > 0 } &&
                                 (node.BubbleContent is Spacer || node.BubbleContentIsMetadataOnly);

                // Each media item is sized by its own width where the node type has one. Any other
                // type, apart from a null-width case, uses 140 pt.
                if (node.InlineMedia is not null)
                {
                    for (var i = 0; i < node.InlineMedia.Count; i++)
                    {
                        var media = node.InlineMedia[i];
                        // Only the last media item can carry the reaction strips in the
                        // media-below layout.
                        var isLast = i == node.InlineMedia.Count - 1;
                        var mediaWidth = media switch
                        {
                            ImageNode img => img.Width,
                            Overlay { Base: ImageNode eip } => eip.Width,
                            ContactCardNode cc => cc.Width,
                            _ => 140f,
                        };

                        // Media follows the bubble's side, right for own messages and left
                        // otherwise, unless the row is flush left.
                        var mediaAlignRight = node.IsOwn && !flushLeft;
                        var mediaContainer = col.Item().PaddingTop(2)
                            .Element(c => mediaAlignRight ? c.AlignRight() : c.AlignLeft())
                            .Width(mediaWidth);

                        // In the media-below layout, the reaction strips are overlaid on the
                        // top edge of the last media item.
                        if (mediaBelow && isLast)
                        {
                            // Pill size, inset and lift are derived from the untruncated reactions
                            // here. The body path below measures truncated ones.
                            var mediaPillFit = ReactionStripMetrics.PillFontSizePt(node.Reactions);
                            var mediaInsetPt = ReactionStripMetrics.HorizontalInsetPt(mediaPillFit);
                            var verticalLiftPt = ReactionStripMetrics.VerticalLiftPt(mediaPillFit);
                            var (mediaOwnerSent, mediaOtherSent) = ReactionStripDirection.SplitBySender(node.Reactions);

                            IContainer? mediaPrimary = null;
                            // The media is the primary layer, so the strips lifted above its top
                            // edge do not change its size. Strips from others sit at the left and
                            // the owner's strips at the right.
                            mediaContainer.Layers(layers =>
                            {
                                mediaPrimary = layers.PrimaryLayer();
                                if (mediaOtherSent is not null)
                                {
                                    layers.Layer()
                                        .AlignTop()
                                        .AlignLeft()
                                        .TranslateY(-verticalLiftPt)
                                        .TranslateX(mediaInsetPt)
                                        .Element(inner => RenderNode(mediaOtherSent, inner));
                                }

                                if (mediaOwnerSent is not null)
                                {
                                    layers.Layer()
                                        .AlignTop()
                                        .AlignRight()
                                        .TranslateY(-verticalLiftPt)
                                        .TranslateX(-mediaInsetPt)
                                        .Element(inner => RenderNode(mediaOwnerSent, inner));
                                }
                            });
                            // Rendering into the primary layer happens after Layers returns, once
                            // mediaPrimary has been set inside the callback.
                            RenderNode(media, mediaPrimary!);
                        }
                        else
                        {
                            // Inline media — plain render.
                            mediaContainer.Element(c => RenderNode(media, c));
                        }
                    }
                }

                // Body content with the reaction strips overlaid on its top edge. In the
                // media-below path the strips were already rendered on the media, so they
                // are skipped here to avoid double-rendering.
                var truncatedReactions = node.Reactions is not null && !mediaBelow
                    ? ReactionStripTruncation.TruncateToFit(node.Reactions, _bubbleColumnWidthPt)
                    : null;
                // The reaction branch runs only when there are reactions and the strips were not
                // already attached to media. A null result from TruncateToFit also leads to the
                // plain branch.
                if (truncatedReactions is not null)
                {
                    var pillFontPt = ReactionStripMetrics.PillFontSizePt(truncatedReactions);
                    var horizontalInsetPt = ReactionStripMetrics.HorizontalInsetPt(pillFontPt);
                    var verticalLiftPt = ReactionStripMetrics.VerticalLiftPt(pillFontPt);
                    var rowPaddingTopPt = ReactionStripMetrics.RowPaddingTopPt(pillFontPt);
                    // The content cap may be narrowed below _bubbleContentMaxWidthPt so the strips
                    // fit within the column width.
                    var effectiveBubbleMaxPt = ReactionStripMetrics.ClampBubbleCapForStrip(
                        _bubbleContentMaxWidthPt,
                        truncatedReactions,
                        _bubbleColumnWidthPt);
                    var clusterTreatAsOwn = node.IsOwn && !flushLeft;
                    var (ownerSentStrip, otherSentStrip) = ReactionStripDirection.SplitBySender(truncatedReactions);

                    // Shrink sizes the content to its own width, and MaxWidth then caps it. Top
                    // padding reserves room for the strips lifted above the content.
                    col.Item()
                        .Element(c => clusterTreatAsOwn ? c.AlignRight() : c.AlignLeft())
                        .Shrink()
                        .MaxWidth(effectiveBubbleMaxPt)
                        .PaddingTop(rowPaddingTopPt)
                        .Layers(layers =>
                        {
                            RenderNode(node.BubbleContent, layers.PrimaryLayer());

                            if (otherSentStrip is not null)
                            {
                                layers.Layer()
                                    .AlignTop()
                                    .AlignLeft()
                                    .TranslateY(-verticalLiftPt)
                                    .TranslateX(horizontalInsetPt)
                                    .Element(rc => RenderNode(otherSentStrip, rc));
                            }

                            if (ownerSentStrip is not null)
                            {
                                layers.Layer()
                                    .AlignTop()
                                    .AlignRight()
                                    .TranslateY(-verticalLiftPt)
                                    .TranslateX(-horizontalInsetPt)
                                    .Element(rc => RenderNode(ownerSentStrip, rc));
                            }
                        });
                }
                else
                {
                    // Align the bubble content to the same side as the bubble.
                    var bubbleAlignRight = node.IsOwn && !flushLeft;
                    col.Item()
                        .Element(c => bubbleAlignRight ? c.AlignRight() : c.AlignLeft())
                        .Shrink()
                        .Element(c => RenderNode(node.BubbleContent, c));
                }
            });

            if (!node.IsOwn && !flushLeft)
            {
                row.RelativeItem(1f - BubbleMaxWidthFraction);
            }
        });
    }

    private void RenderPollOptionRowPdf(PollOptionRow node, IContainer container)
    {
        // The Legal bubble style gets the plain-text row. Every other style gets the pill row.
        if (node.BubbleStyle == WeltaVio.Core.Models.Enums.BubbleStyle.Legal)
        {
            RenderPollOptionRowLegal(node, container);
            return;
        }

        RenderPollOptionRowAuthentic(node, container);
    }

    private void RenderReactionParagraphCore(ReactionParagraph node, IContainer container)
    {
        // Lays out an optional fixed-size thumbnail cell followed by a text cell that fills the
        // rest of the row.
        container.Row(row =>
        {
            // Thumbnail cell: if image data is present, render it;
            // otherwise the text fills the full row.
            if (node.ThumbnailData is { Length: > 0 } thumbData
                && node.ThumbnailWidth > 0
                && node.ThumbnailHeight > 0)
            {
                row.ConstantItem(node.ThumbnailWidth)
                    .Height(node.ThumbnailHeight)
                    .Image(node.ThumbnailData)
                    .FitArea();
                row.ConstantItem(ReactionParagraphThumbnailGap);
            }

            row.RelativeItem().Text(t =>
            {
                t.AlignLeft();
                // The structured form needs all three parts: prefix, sender and label. If any one
                // is missing, the plain-text form below is used.
                if (!string.IsNullOrEmpty(node.Prefix)
                    && !string.IsNullOrEmpty(node.Sender)
                    && !string.IsNullOrEmpty(node.Label))
                {
                    t.Span(node.Prefix)
                        .FontFamily(node.Font.Family)
                        .FontSize(node.Font.Size)
                        .FontColor(ParseColor(node.Font.Color))
                        .Italic();

                    t.Span(node.Sender)
                        .FontFamily(node.Font.Family)
                        .FontSize(node.Font.Size)
                        .FontColor(ParseColor(ColorTextDark))
                        .Bold();

                    t.Span(" — ")
                        .FontFamily(node.Font.Family)
                        .FontSize(node.Font.Size)
                        .FontColor(ParseColor(node.Font.Color));

                    t.Span(node.Label)
                        .FontFamily(node.Font.Family)
                        .FontSize(node.Font.Size)
                        .FontColor(ParseColor(ColorTextDark));
                }
                else
                {
                    var key = node.Locator;
                    var text = node.Text ?? string.Empty;
                    // If the text starts with the locator, the locator part is italicised. For
                    // locator "Msg 12" and text "Msg 12 reacted", "Msg 12" is italic and "
                    // reacted" is regular.
                    if (!string.IsNullOrEmpty(key) && text.StartsWith(key))
                    {
                        var rest = text[key.Length..];
                        t.Span(key)
                            .FontFamily(node.Font.Family)
                            .FontSize(node.Font.Size)
                            .FontColor(ParseColor(node.Font.Color))
                            .Italic();
                        t.Span(rest)
                            .FontFamily(node.Font.Family)
                            .FontSize(node.Font.Size)
                            .FontColor(ParseColor(node.Font.Color));
                    }
                    else
                    {
                        t.Span(text)
                            .FontFamily(node.Font.Family)
                            .FontSize(node.Font.Size)
                            .FontColor(ParseColor(node.Font.Color));
                    }
                }
            });
        });
    }
}
