using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// One message bubble: sender, body, attachments, link preview, timestamps and the
/// per-family renderers (effects, polls, media, status, reactions, receipts).
/// </summary>
public class MessageBubble : ComponentBase
{
    /// <summary>The message to render.</summary>
    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = null!;

    /// <summary>Inbound images attached to this message.</summary>
    [Parameter]
    public IReadOnlyList<AttachmentInfo> InlineImages { get; set; } = System.Array.Empty<AttachmentInfo>();

    /// <summary>Renders the message's non-image attachments.</summary>
    [Parameter]
    public IReadOnlyList<AttachmentInfo> RichAttachments { get; set; } = System.Array.Empty<AttachmentInfo>();

    /// <summary>Images of the replied-to message.</summary>
    [Parameter]
    public IReadOnlyList<AttachmentInfo> ParentImages { get; set; } = System.Array.Empty<AttachmentInfo>();

    /// <summary>True to render the sender's avatar and name above the bubble.</summary>
    [Parameter]
    public bool ShowSender { get; set; }

    /// <summary>True to mark this bubble as the zoom target.</summary>
    [Parameter]
    public bool IsZoomTarget { get; set; }

    /// <summary>True to load images eagerly; false (default) keeps off-screen ones lazy.</summary>
    [Parameter]
    public bool EagerImages { get; set; }

    /// <summary>Called with the attachment id when the user clicks an image or media tile.</summary>
    [Parameter]
    public EventCallback<string> OnOpenMediaViewer { get; set; }

    /// <summary>True while redacted runs are shown masked.</summary>
    [Parameter]
    public bool IsRedactionMasked { get; set; } = true;

    /// <summary>The thread's effective redactions (browse-wholesale or per-viewer spans). Null/empty
    /// when the conversation is unredacted.</summary>
    [Parameter]
    public EffectiveRedactionSetDto? Redactions { get; set; }

    /// <summary>Controls the absolute timestamp tooltip and message-specific time row.</summary>
    [Parameter]
    public bool TimestampsVisible { get; set; } = true;

    /// <summary>Controls reactions below the content.</summary>
    [Parameter]
    public bool TapbacksVisible { get; set; } = true;

    /// <summary>Controls the latest sent message delivery row.</summary>
    [Parameter]
    public bool ShowDeliveryStatus { get; set; } = true;

    /// <summary>Request-now clock. Null uses local clock at first render.</summary>
    [Parameter]
    public DateTime? Now { get; set; }

    /// <summary>True while the shared timeline pulse overlay should play.</summary>
    [Parameter]
    public bool IsIntegrityHighlightPulseActive { get; set; }

    /// <summary>Called when the bubble is right-clicked (desktop secondary input). Without a
    /// handler the browser's own context menu shows.</summary>
    [Parameter]
    public EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs> OnContextMenu { get; set; }

    /// <summary>
    /// Family classification is cached per parameter set so every Has check in a render reads the
    /// same list instead of reclassifying the message.
    /// </summary>
    private IReadOnlyList<MessageFamily> _families = System.Array.Empty<MessageFamily>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", $"message-bubble {DirectionClass} {BubbleColorClass} {IntegrityPulseClass} {ReactionsClass}");
        builder.AddAttribute(2, "data-testid", "message-bubble");
        builder.AddAttribute(3, "data-zoom-target", ZoomTargetValue);
        builder.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnBodyContextMenu));
        // Default is suppressed only when a parent handler exists; with no handler the browser's
        // own context menu still opens.
        builder.AddEventPreventDefaultAttribute(5, "oncontextmenu", ContextMenuHandled);

        if (IsIntegrityHighlightPulseActive)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "message-integrity-pulse");
            builder.AddAttribute(8, "data-testid", "message-integrity-pulse");
            builder.AddAttribute(9, "aria-hidden", "true");
            builder.CloseElement();
        }

        // A system event replaces the whole bubble body: no sender row, text, renderers,
        // timestamps, status, reactions or receipts are emitted.
        if (IsSystemEvent)
        {
            builder.OpenComponent<Messages.SystemEvent>(10);
            builder.AddComponentParameter(11, "Message", Message);
            builder.CloseComponent();
        }
        else
        {
            if (ShowSender)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "message-sender");
                builder.OpenComponent<MessageSenderAvatar>(14);
                builder.AddComponentParameter(15, "SenderContactId", Message.SenderContactId);
                builder.AddComponentParameter(16, "SenderName", Message.SenderName);
                builder.CloseComponent();
                builder.AddMarkupContent(17, " ");
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "message-sender-name");
                builder.AddContent(20, Message.SenderName);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The send effect wraps the body rather than sitting beside it, so the body fragment
            // is passed as child content and still renders exactly once.
            if (Has(MessageFamily.SendEffect))
            {
                builder.OpenComponent<Messages.SendEffect>(21);
                builder.AddComponentParameter(22, "Message", Message);
                // Sequence 24 lives in the inner fragment's own builder frame, so it cannot clash
                // with the outer sequence numbers.
                builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(inner => inner.AddContent(24, BodyFragment)));
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(25, BodyFragment);
            }

            if (Has(MessageFamily.BalloonPlugin))
            {
                builder.OpenComponent<Messages.BalloonPlugin>(26);
                builder.AddComponentParameter(27, "Message", Message);
                builder.AddComponentParameter(28, "Attachments", RichAttachments);
                builder.CloseComponent();
            }

            if (Has(MessageFamily.Poll))
            {
                builder.OpenComponent<Messages.Poll>(29);
                builder.AddComponentParameter(30, "Message", Message);
                builder.CloseComponent();
            }

            if (Has(MessageFamily.VideoMessage))
            {
                builder.OpenComponent<Messages.VideoMessage>(31);
                builder.AddComponentParameter(32, "Message", Message);
                builder.AddComponentParameter(33, "Attachments", RichAttachments);
                builder.AddComponentParameter(34, "OnOpenMediaViewer", OnOpenMediaViewer);
                builder.CloseComponent();
            }

            if (Has(MessageFamily.LivePhoto))
            {
                builder.OpenComponent<Messages.LivePhoto>(35);
                builder.AddComponentParameter(36, "Message", Message);
                builder.AddComponentParameter(37, "Attachments", RichAttachments);
                builder.AddComponentParameter(38, "OnOpenMediaViewer", OnOpenMediaViewer);
                builder.CloseComponent();
            }

            if (Has(MessageFamily.AnimatedImage))
            {
                builder.OpenComponent<Messages.AnimatedImage>(39);
                builder.AddComponentParameter(40, "Message", Message);
                builder.AddComponentParameter(41, "Attachments", RichAttachments);
                builder.AddComponentParameter(42, "OnOpenMediaViewer", OnOpenMediaViewer);
                builder.CloseComponent();
            }

            if (Has(MessageFamily.AudioMessage))
            {
                builder.OpenComponent<Messages.AudioMessage>(43);
                builder.AddComponentParameter(44, "Message", Message);
                builder.AddComponentParameter(45, "Attachments", RichAttachments);
                builder.CloseComponent();
            }

            // A preview shows when any one of its four text or image fields is non-empty; the
            // thumbnail and URL alone never trigger it.
            if (HasLinkPreview)
            {
                builder.OpenComponent<LinkPreview>(46);
                builder.AddComponentParameter(47, "Title", Message.LinkPreviewTitle);
                builder.AddComponentParameter(48, "Description", Message.LinkPreviewDescription);
                builder.AddComponentParameter(49, "SiteName", Message.LinkPreviewSiteName);
                builder.AddComponentParameter(50, "ImageUrl", Message.LinkPreviewImageUrl);
                builder.AddComponentParameter(51, "ThumbnailAttachment", LinkPreviewThumbnail);
                builder.AddComponentParameter(52, "Url", LinkPreviewUrl);
                builder.CloseComponent();
            }

            if (TimestampsVisible)
            {
                builder.OpenElement(53, "time");
                builder.AddAttribute(54, "class", "message-timestamp");
                builder.AddAttribute(55, "title", AbsoluteTimestamp);
                builder.AddContent(56, TimeOfDay);
                builder.CloseElement();
            }

            // Read once into a local so the computed property is not evaluated twice in this
            // render.
            var deleted = DeletedTimestamp;
            if (!string.IsNullOrEmpty(deleted))
            {
                builder.OpenElement(57, "time");
                builder.AddAttribute(58, "class", "message-deleted-timestamp");
                builder.AddAttribute(59, "data-testid", "message-deleted-timestamp");
                builder.AddContent(60, deleted);
                builder.CloseElement();
            }

            // Delivery status needs both the caller's toggle and the classifier to agree; either
            // alone hides it.
            if (ShowDeliveryStatus && Has(MessageFamily.MessageStatus))
            {
                builder.OpenComponent<Messages.MessageStatus>(61);
                builder.AddComponentParameter(62, "Message", Message);
                builder.AddComponentParameter(63, "Now", Now);
                builder.CloseComponent();
            }

            if (TapbacksVisible && Has(MessageFamily.Reactions))
            {
                builder.OpenComponent<Messages.Reactions>(64);
                builder.AddComponentParameter(65, "Message", Message);
                builder.CloseComponent();
            }

            // Read receipts have no visibility toggle and depend only on classification.
            if (Has(MessageFamily.ReadReceipt))
            {
                builder.OpenComponent<Messages.ReadReceipt>(66);
                builder.AddComponentParameter(67, "Message", Message);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Classification also looks at the rich attachments, so a change to either parameter must
        // reclassify here before the next render.
        _families = ContentRenderer.Classify(Message, RichAttachments);
    }

    private bool Has(MessageFamily family) => _families.Contains(family);

    private bool IsSystemEvent => Has(MessageFamily.SystemEvent);

    // --- Shared markup (defined once; rendered once regardless of how many family components compose) -----

    private RenderFragment BodyFragment => builder =>
    {
        if (!string.IsNullOrEmpty(DisplayText))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "message-text");
            // Regions below reset sequence numbering, so sequence 2 reused inside the loop does
            // not collide with this attribute's 2.
            builder.AddAttribute(2, "data-redaction-message-id", Message.MessageId);
            // The body fragment renders once, so the masked-vs-revealed verdict is uniform
            // across runs — only the run class differs by span origin (see RunClass).
            foreach (var block in BodyRuns)
            {
                // Each run gets its own region so the fixed inner sequence numbers stay stable
                // however many runs the text splits into.
                builder.OpenRegion(2);
                if (block.IsRedacted)
                {
                    builder.OpenElement(0, "span");
                    builder.AddAttribute(1, "class", RunClass(block));
                    builder.AddAttribute(2, "data-testid", "message-redacted-run");
                    // The tooltip follows the bubble-wide masked flag, not anything on the run
                    // itself.
                    builder.AddAttribute(3, "title", IsMasked ? "Redacted" : "Redacted (showing original)");
                    if (IsMasked)
                    {
                        builder.AddContent(6, new string(RedactedBodySlicer.RedactionMaskChar, block.Text.Length));
                    }
                    else
                    {
                        EmitBody(builder, 4, block.Text);
                    }
                    builder.CloseElement();
                }
                else
                {
                    // Chat-bubble emoji: wrap emoji runs in a span so CSS can paint a colour
                    // emoji font without globally overriding body text.
                    EmitBody(builder, 5, block.Text);
                }
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        // Inline images ride above the rich-attachment renderers; each is click-through to
        // the lightbox and retains its dimensions so the layout doesn't shift while they load.
        if (InlineImages.Count > 0)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "message-attachments");
            foreach (var img in InlineImages)
            {
                var attachmentId = img.AttachmentId;
                // Region per image keeps sequences 0–10 reusable on every iteration; attachmentId
                // is copied to a local so each click closure keeps its own id.
                builder.OpenRegion(5);
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "message-attachment-resize");
                builder.OpenElement(0, "img");
                builder.AddAttribute(1, "class", "message-image");
                builder.AddAttribute(2, "src", WebClient.BuildAttachmentUrl(attachmentId));
                builder.AddAttribute(3, "alt", img.FileName ?? string.Empty);
                builder.AddAttribute(4, "style", AspectRatioStyle(img));
                // Sequence 5 is skipped here because the region itself was opened with it.
                builder.AddAttribute(6, "loading", EagerImages ? "eager" : "lazy");
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(
                    this, () => OnOpenMediaViewer.InvokeAsync(attachmentId)));
                builder.CloseElement();
                builder.OpenComponent<Messages.MediaResizeHandle>(10);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseRegion();
            }
            builder.CloseElement();
        }
    };

    /// <summary>
    /// A body that is only a URL shows no text, since the link preview carries it instead; the
    /// preview URL below still resolves the full body.
    /// </summary>
    private string DisplayText =>
        MessageBodyText.IsUrlOnlyBody(Message) ? string.Empty : MessageBodyText.Resolve(Message);
    private string LinkPreviewUrl => MessageBodyText.Resolve(Message);

    /// <summary>The largest available attachment of this message that qualifies as the link
    /// preview's thumbnail.</summary>
    private AttachmentInfo? LinkPreviewThumbnail =>
        RichAttachments
            .Where(a => a.IsAvailable && LinkPreviewThumbnails.IsCandidate(a))
            .MaxBy(a => a.FileSize);

    private string DirectionClass => Message.IsSent ? "message-sent" : "message-received";
    /// <summary>
    /// Compares to true explicitly because IsIMessage is nullable; null falls to the SMS style.
    /// </summary>
    private string BubbleColorClass => Message.IsIMessage == true ? "message-imessage" : "message-sms";
    /// <summary>
    /// Both the visible time and the tooltip use the same full absolute format; without a supplied
    /// Now the local clock is read on every render.
    /// </summary>
    private string TimeOfDay => DisplayTime.AbsoluteFull(
        Message.MessageDate,
        Now ?? DateTime.Now);

    private string AbsoluteTimestamp => DisplayTime.AbsoluteFull(
        Message.MessageDate,
        Now ?? DateTime.Now);

    /// <summary>
    /// A deleted flag with no deletion time shows nothing, and the empty string makes the render
    /// skip the element.
    /// </summary>
    private string DeletedTimestamp => Message.IsDeleted && Message.DeletedAt is { } deletedAt
        ? DisplayTime.Deleted(deletedAt)
        : string.Empty;

    private string? ZoomTargetValue => IsZoomTarget ? "latest-inbound-bubble" : null;

    private bool HasLinkPreview =>
        !string.IsNullOrEmpty(Message.LinkPreviewTitle) ||
        !string.IsNullOrEmpty(Message.LinkPreviewDescription) ||
        !string.IsNullOrEmpty(Message.LinkPreviewSiteName) ||
        !string.IsNullOrEmpty(Message.LinkPreviewImageUrl);

    private string? IntegrityPulseClass => IsIntegrityHighlightPulseActive ? "message-integrity-pulse-active" : null;
    private string? ReactionsClass => TapbacksVisible && Has(MessageFamily.Reactions) ? "message-bubble-has-reactions" : null;
    private bool ContextMenuHandled => OnContextMenu.HasDelegate;

    /// <summary>Forwards right-clicks to the parent's context menu handler, if any.</summary>
    private Task OnBodyContextMenu(Microsoft.AspNetCore.Components.Web.MouseEventArgs args) =>
        OnContextMenu.HasDelegate
            ? OnContextMenu.InvokeAsync(args)
            : Task.CompletedTask;

    /// <summary>
    /// The inline <c>aspect-ratio</c> and <c>--media-basis</c> lock the image slot before the
    /// image loads. Null when the attachment has no usable dimensions.
    /// </summary>
    private static string? AspectRatioStyle(AttachmentInfo attachment)
    {
        // Missing, zero or negative width or height yields no style, so the slot sizes itself from
        // the loaded image.
        if (attachment.Width is not (> 0) || attachment.Height is not (> 0))
            return null;

        // Invariant culture keeps the numbers free of locale separators that CSS would reject; a
        // 1200 by 800 image gives "aspect-ratio: 1200 / 800; --media-basis: 1200px;".
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"aspect-ratio: {attachment.Width} / {attachment.Height}; --media-basis: {attachment.Width}px;");
    }

    /// <summary>The display text split into redacted and plain runs.</summary>
    private IReadOnlyList<RedactedBodyRun> BodyRuns =>
        RedactedBodySlicer.Slice(DisplayText, EffectiveSpans);

    /// <summary>Emits one run's body as emoji-aware spans; see <see cref="EmojiRunSplitter"/>.</summary>
    private static void EmitBody(RenderTreeBuilder builder, int sequence, string text)
    {
        var runs = EmojiRunSplitter.Split(text);
        // A single non-emoji run is emitted as bare text with no region or span; every other
        // split, including one all-emoji run, goes through the loop.
        if (runs.Count == 1 && !runs[0].IsEmoji)
        {
            builder.AddContent(sequence, runs[0].Text);
            return;
        }

        foreach (var run in runs)
        {
            // All runs reuse the caller's sequence as their region id; sequences inside each
            // region restart, so the fixed 0–3 stay valid.
            builder.OpenRegion(sequence);
            if (run.IsEmoji)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "message-emoji-run");
                builder.AddContent(2, run.Text);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(3, run.Text);
            }
            builder.CloseRegion();
        }
    }

    /// <summary>Source tag the synthesized whole-message span carries.</summary>
    private const string WholeMessageMarkSource = "ManualSpan";

    /// <summary>The thread's effective spans, with a whole-message redaction lifted to the full
    /// text. Null when the conversation is unredacted.</summary>
    private IReadOnlyList<RedactionSpanDto>? EffectiveSpans =>
        Redactions is null
            ? null
            : Redactions.WholeMessageRedacted
                ? new[] { new RedactionSpanDto(0, DisplayText.Length, WholeMessageMarkSource, Redactions.WholeMarkId) }
                : Redactions.Spans;

    /// <summary>True while the run is still masked. Drives the masked-vs-revealed emit branch
    /// and the per-run class.</summary>
    private bool IsMasked => IsRedactionMasked;

    /// <summary>Per-run class: revealed runs get the revealed style, masked manual spans get
    /// the manual style, all other masked runs the plain redacted style.</summary>
    private string RunClass(WeltaVio.App.Client.Services.Redaction.RedactedBodyRun run)
    {
        // Revealed wins over source: once unmasked, every run gets the same revealed class
        // whatever its origin.
        if (!IsMasked)
        {
            return "message-redacted-run message-redacted-run-revealed";
        }

        if (!run.IsManualSource)
        {
            return "message-redacted-run";
        }

        return "message-redacted-run message-redacted-run-manual";
    }

    [Inject] private WeltaVio.App.Client.Services.WebServiceClient WebClient { get; set; } = null!;
    [Inject] private IMessageContentRenderer ContentRenderer { get; set; } = null!;
}
