using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders the aggregated-reactions row under a message bubble. Pills parsed from the backend's
/// ReactionSummary ("❤️,👍,😂👍"), with per-pill IMAGE support: when Message.ReactionPills maps
/// a pill's GLYPH key to a bitmap, it renders as that PNG inline instead of the glyph.
/// </summary>
public class Reactions : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    // A reaction row splits into two separately-styled groups: the owner's reactions
    // ("sent") and the other side's reactions ("received"), each pill carrying that
    // side's count (OwnerSentCount/OtherSentCount).
    private IReadOnlyList<ReactionPill> _ownerPills = Array.Empty<ReactionPill>();
    private IReadOnlyList<ReactionPill> _otherPills = Array.Empty<ReactionPill>();
    protected override void OnParametersSet()
    {
        IReadOnlyList<ReactionPill> pills = MessageReactionModel.ParseSummary(
            Message.ReactionSummary,
            Message.ReactionSenderSummary);
        // Only when the summary parses to nothing; a non-empty summary always takes precedence
        // over the tapback type.
        if (pills.Count == 0 && MessageReactionModel.IsTapback(Message.AssociatedMessageType))
        {
            // Live tapback with no batch row yet: show the glyph for the tapback type,
            // else nothing.
            string fallback = MessageReactionModel.TapbackGlyph(Message.AssociatedMessageType) ?? string.Empty;
            // The fallback pill counts as 1; whether it lands in either group depends on the side
            // counts ReactionPill sets by default.
            pills = fallback.Length > 0 ? [new ReactionPill(fallback, 1)] : Array.Empty<ReactionPill>();
        }

        // Count is replaced by this side's count, so a pill reacted to by both sides appears in
        // both groups with split numbers.
        _ownerPills = pills
            .Where(p => p.OwnerSentCount > 0)
            .Select(p => p with { Count = p.OwnerSentCount })
            .ToList();
        _otherPills = pills
            .Where(p => p.OtherSentCount > 0)
            .Select(p => p with { Count = p.OtherSentCount, OwnerSentCount = 0 })
            .ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_ownerPills.Count == 0 && _otherPills.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-reactions");
        builder.AddAttribute(2, "data-testid", "message-reactions");

        // Received pills are emitted before sent ones; the order is fixed here, not taken from the
        // summary.
        if (_otherPills.Count > 0)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "message-reactions-group message-reactions-received");
            builder.AddAttribute(5, "data-testid", "message-reactions-received");
            foreach (ReactionPill pill in _otherPills)
            {
                // Every pill uses the same sequence number inside the loop; it is emitted as a
                // fragment and not keyed.
                builder.AddContent(6, PillFragment(pill, "reaction-pill-received"));
            }

            builder.CloseElement();
        }

        if (_ownerPills.Count > 0)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "message-reactions-group message-reactions-sent");
            builder.AddAttribute(9, "data-testid", "message-reactions-sent");
            foreach (ReactionPill pill in _ownerPills)
            {
                builder.AddContent(10, PillFragment(pill, "reaction-pill-sent"));
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>One pill: its glyph (or PNG bitmap) with the per-side count superscript,
    /// glyph titles (and the glyph as the image's alt text so it isn't announced by filename).</summary>
    private RenderFragment PillFragment(ReactionPill pill, string directionClass) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "reaction-pill " + directionClass);
        builder.AddAttribute(2, "title", pill.Key);
        string? bitmapUrl = BitmapFor(pill.Key);
        if (bitmapUrl is not null)
        {
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "class", "reaction-pill-image");
            builder.AddAttribute(5, "src", bitmapUrl);
            builder.AddAttribute(6, "alt", pill.Key);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "reaction-pill-glyph");
            builder.AddContent(9, GlyphFor(pill.Key));
            builder.CloseElement();
        }

        // A count of 1 shows no superscript, only the glyph or image.
        if (pill.Count > 1)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "reaction-pill-count");
            builder.AddContent(12, pill.Count);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    private static string GlyphFor(string key) => key;

    /// <summary>PNG data URI when Message.ReactionPills has bytes for the glyph key; null = glyph fallback.</summary>
    private string? BitmapFor(string key)
    {
        // A missing map, missing key or empty byte array all fall back to the text glyph.
        if (Message.ReactionPills is null ||
            !Message.ReactionPills.TryGetValue(key, out byte[]? png) ||
            png.Length == 0)
        {
            return null;
        }

        // The bytes are inlined as base64 each render, so no separate request is needed for the
        // image.
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }
}
