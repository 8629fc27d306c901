using System.Security.Cryptography;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Adapts a platform-abstract <see cref="ITemplateNode"/> tree into QuestPDF
/// <see cref="Action{IContainer}"/> render delegates. Dispatch is exhaustive
/// over the closed <c>ITemplateNode</c> hierarchy via
/// <see cref="TemplateNodeDispatcher{TSurface}"/>; the C# compiler enforces
/// coverage because the base class declares an abstract method per node type.
/// </summary>
public sealed partial class PdfTemplateRenderer
    : TemplateNodeDispatcher<Action<IContainer>>, ITemplateRenderer<Action<IContainer>>
{
    // Layout constants (also used across partials)
    private const float BorderBitePt = 6f;
    /// <summary>
    /// Width of the avatar column; the margin index slot uses the same width so the numerals line
    /// up.
    /// </summary>
    private const float AvatarSlotPt = 32f;
    private const float MinBubbleWidthPt = 120f;

    /// <summary>
    /// Height (pt) of sticker thumbnails.
    /// </summary>
    internal const float StickerThumbnailHeight = 24f;

    /// <summary>
    /// Share of the row width given to a bubble; the rest is an empty spacer on the opposite side.
    /// </summary>
    private const float BubbleMaxWidthFraction = 0.85f;

    /// <summary>Default bubble content cap of 320 pt.</summary>
    internal const float DefaultBubbleContentMaxWidthPt = 320f;

    /// <summary>
    /// Effective bubble content cap for this renderer instance.
    /// </summary>
    private readonly float _bubbleContentMaxWidthPt;

    /// <summary>
    /// Effective bubble column width, sized once at construction.
    /// </summary>
    private readonly float _bubbleColumnWidthPt;

    /// <summary>
    /// Vertical offset (pt) applied to the right-margin index numeral when no sender name is on file.
    /// </summary>
    private static readonly float MarginIndexBaselineOffsetWithoutSender = 8f;
    private const float MarginIndexBaselineOffsetWithSender = 2.5f;

    /// <summary>
    /// Right padding (pt) between the margin index numeral and the edge of its slot.
    /// </summary>
    private const float MarginIndexAscentGap = 2f;

    /// <summary>
    /// Vertical breathing room (pt) added below each bubble so consecutive rows
    /// do not visually collide.
    /// </summary>
    private const float MarginIndexBottomPaddingPt = 4f;

    // ── Poll pill constants ───────────────────────────────────────────────────
    private const float PollPillHeight         = 30f;
    private const string PollPillSelectedBg    = "#C8964A";  // warm amber / gold
    private const string PollPillUnselectedBg  = "#3D2A10";  // deep warm brown
    private const string PollPillSelectedText  = "#FFFFFF";
    private const string PollPillUnselectedText = "#E8C47A"; // cream / light gold
    private const float PollVoterAvatarSize    = 18f;
    private const float PollVoterAvatarOverlap = 6f;
    private const int   PollVoterAvatarCap     = 5;
    private const float PollRadioSize          = 16f;
    private const float PollPillVerticalPadding = 2f;
    private const string PollRadioSelectedBorder   = "#E8C47A";  // light gold
    private const string PollRadioUnselectedBorder = "#8B6A2E";  // muted gold

    // ── Poll legal layout ────────────────────────────────────────────────────────
    // "Legal" strips chrome: plain body text, no pills, no stacked avatars.
    // Selected rows use bold text plus an "(your vote)" label so the selection
    // is never conveyed by color alone.
    private const float PollLegalPillVerticalPadding = 1.5f;
    private const float PollLegalVoterIndentPt       = 14f;
    private const float PollLegalBodyFontSize        = 9f;
    private const float PollLegalVoterFontSize       = 8.5f;
    private const string PollLegalBodyColor          = "#000000";
    private const string PollLegalMutedColor         = "#555555";
    private const string PollLegalTextFont           = "Segoe UI";
    private const string PollLegalStampFont          = "Consolas";
    // ── Reaction paragraph ───────────────────────────────────────────────────
    private const float ReactionParagraphThumbnailGap = 4f;
    private const string ColorTextDark = "#1C1C1E";

    // ── Ctor + public entry ──────────────────────────────────────────────────

    public PdfTemplateRenderer() : this(320f) { }

    /// <summary>
    /// Construct with an explicit bubble content cap, in points.
    /// </summary>
    public PdfTemplateRenderer(float bubbleContentMaxWidthPt)
    {
        _bubbleContentMaxWidthPt = bubbleContentMaxWidthPt;
        // Column width is the content cap plus the reaction reserve and a 6 pt gutter, matching
        // ComputeBubbleContentMaxWidth.
        _bubbleColumnWidthPt = bubbleContentMaxWidthPt + ReactionStripMetrics.ReserveWidthPt + 6f;
    }

    /// <summary>
    /// Construct with a page setup; column width and bubble content cap are both derived
    /// from it.
    /// </summary>
    public PdfTemplateRenderer(RenderPlan.Models.PageSetup ps)
    {
        // The column width is computed first because the content cap is derived from the same page
        // setup.
        _bubbleColumnWidthPt = ComputeBubbleColumnWidth(ps);
        _bubbleContentMaxWidthPt = ComputeBubbleContentMaxWidth(ps);
    }

    /// <summary>
    /// Bubble column width derived from the page setup, never below a minimum usable width.
    /// </summary>
    public static float ComputeBubbleColumnWidth(RenderPlan.Models.PageSetup ps)
    {
        const float UsableFloor = 88f; // ≈ 1.2"
        return Math.Max(UsableFloor, BubbleColumnGeometry.RawBubbleColumnWidth(ps));
    }

    /// <summary>
    /// Bubble content max-width cap derived from the column width and the reply rail / reaction
    /// pill width so long text wraps before colliding with those slots.
    /// </summary>
    public static float ComputeBubbleContentMaxWidth(RenderPlan.Models.PageSetup ps)
    {
        var columnWidthPt = ComputeBubbleColumnWidth(ps);
        var railPt = ReactionStripMetrics.ReserveWidthPt + 6f;
        // The cap never drops below MinBubbleWidthPt, even if it then exceeds the column on narrow
        // pages.
        return Math.Max(MinBubbleWidthPt, columnWidthPt - railPt);
    }

    // ITemplateRenderer
    public Action<IContainer> Render(ITemplateNode node) => Dispatch(node);

    // Shared IContainer-based entry used by partials that already hold an
    // IContainer in hand.
    internal void RenderNode(ITemplateNode node, IContainer container) =>
        Dispatch(node)(container);

    // ── Structural dispatch (base class hooks) ───────────────────────────────

    protected override Action<IContainer> RenderVStack(VStack node) =>
        c => RenderVStackCore(node, c);

    protected override Action<IContainer> RenderHStack(HStack node) =>
        c => RenderHStackCore(node, c);

    protected override Action<IContainer> RenderBox(Box node) =>
        c => RenderBoxCore(node, c);

    protected override Action<IContainer> RenderAligned(Aligned node) =>
        c => RenderAlignedCore(node, c);

    protected override Action<IContainer> RenderSpacer(Spacer node) =>
        c => RenderSpacerCore(node, c);

    protected override Action<IContainer> RenderReplyConnector(ReplyConnectorNode node) =>
        c => RenderReplyConnectorCore(node, c);

    // ── Content dispatch ─────────────────────────────────────────────────────

    protected override Action<IContainer> RenderTextBlock(TextBlock node) =>
        c => RenderTextBlockCore(node, c);

    protected override Action<IContainer> RenderImageNode(ImageNode node) =>
        c => RenderImageNodeCore(node, c);

    protected override Action<IContainer> RenderOverlay(Overlay node) =>
        c => RenderOverlayCore(node, c);

    // ── Domain leaves dispatch ───────────────────────────────────────────────

    protected override Action<IContainer> RenderMessageBubble(MessageBubble node) =>
        c => RenderMessageBubbleCore(node, c);

    protected override Action<IContainer> RenderPlaceholderBubble(PlaceholderBubble node) =>
        c => PdfRichContentRenderer.RenderPlaceholderBubble(node, c);

    protected override Action<IContainer> RenderReactionStrip(ReactionStrip node) =>
        c => PdfRichContentRenderer.RenderReactionStrip(node, c);

    protected override Action<IContainer> RenderReactionParagraph(ReactionParagraph node) =>
        c => RenderReactionParagraphCore(node, c);

    protected override Action<IContainer> RenderDateSeparator(DateSeparator node) =>
        c => PdfRichContentRenderer.RenderDateSeparator(node, c);

    protected override Action<IContainer> RenderLinkPreviewCard(LinkPreviewCard node) =>
        c => PdfRichContentRenderer.RenderLinkPreviewCard(node, c);

    protected override Action<IContainer> RenderContactCard(ContactCardNode node) =>
        c => PdfRichContentRenderer.RenderContactCard(node, c);

    protected override Action<IContainer> RenderPollOptionRow(PollOptionRow node) =>
        c => RenderPollOptionRowPdf(node, c);

    // ── Composite dispatch ───────────────────────────────────────────────────

    protected override Action<IContainer> RenderSuppressSearchHighlight(SuppressSearchHighlight node) =>
        c => RenderNode(node.Child, c);

    // ── Helpers ──────────────────────────────────────────────────────────────

    internal static Color ParseColor(string hex)
    {
        // Eight-digit colours are read as AARRGGBB, with alpha first, not RGBA.
        var h = hex.TrimStart('#');
        if (h.Length == 8)
        {
            var a = Convert.ToByte(h[..2], 16);
            var r = Convert.ToByte(h.Substring(2, 2), 16);
            var g = Convert.ToByte(h.Substring(4, 2), 16);
            var b = Convert.ToByte(h.Substring(6, 2), 16);
            return Color.FromARGB(a, r, g, b);
        }
        if (h.Length == 6)
        {
            var r = Convert.ToByte(h.Substring(0, 2), 16);
            var g = Convert.ToByte(h.Substring(2, 2), 16);
            var b = Convert.ToByte(h.Substring(4, 2), 16);
            // Six-digit colours are fully opaque.
            return Color.FromARGB(255, r, g, b);
        }
        return Color.FromHex(h); // QuestPDF may handle formats not caught above
    }

    internal readonly record struct StickerThumbnailData(
        byte[] RasterBytes,
        string Sha256Hex,
        float ThumbnailWidth,
        float ThumbnailHeight);

    internal static StickerThumbnailData BuildStickerThumbnailData(
        byte[] originalBytes,
        int originalWidth,
        int originalHeight)
    {
        // Width keeps the sticker's aspect at the fixed height: 200×100 gives 48 pt; a zero height
        // falls back to a square.
        var thumbnailWidth = originalHeight > 0
            ? StickerThumbnailHeight * ((float)originalWidth / originalHeight)
            : StickerThumbnailHeight;
        // The hash is taken before the empty check, so it is present even when there is no raster.
        var sha256Hex = Convert.ToHexString(
            SHA256.HashData(originalBytes ?? [])).ToLowerInvariant();
        if (originalBytes is not { Length: > 0 })
        {
            return new StickerThumbnailData(
                [],
                sha256Hex,
                thumbnailWidth,
                StickerThumbnailHeight);
        }

        // A failed resize yields an empty raster, not null.
        var raster = ImageProcessingHelpers.ResizeToFit(originalBytes, 100, 100)
            ?? [];
        return new StickerThumbnailData(
            raster,
            sha256Hex,
            thumbnailWidth,
            StickerThumbnailHeight);
    }

    /// <summary>
    /// Returns the hint's text form, or null when hints or the key are absent.
    /// </summary>
    internal static string? GetBatesNumber(IReadOnlyDictionary<string, object?>? hints)
    {
        if (hints is null) return null;
        return hints.TryGetValue("pdf:bates_number", out var v) ? v?.ToString() : null;
    }

    internal static bool GetPageBreakBefore(IReadOnlyDictionary<string, object?>? hints)
    {
        if (hints is null) return false;
        if (!hints.TryGetValue("pdf:page_break_before", out var v)) return false;
        // Accepts a boolean true or the text "true" in any case; anything else means no break.
        if (v is bool b && b) return true;
        return string.Equals(v?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }
}
