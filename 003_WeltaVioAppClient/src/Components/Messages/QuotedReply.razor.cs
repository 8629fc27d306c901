using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders the quoted-reply preview above a threaded reply: the parent's sender
/// initials and its thumbnail or text.
/// </summary>
public class QuotedReply : ComponentBase
{
    private bool _hasPreview;

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    /// <summary>The attachment list of the *parent* (the message this one replies to);
    /// the quote's thumbnail comes from here. Empty when the parent isn't loaded/isn't media.</summary>
    [Parameter]
    public IReadOnlyList<AttachmentInfo> ParentImages { get; set; } = Array.Empty<AttachmentInfo>();

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>Initials, stand-in for an avatar photo (mirrors OneToOneAvatar's monogram).
    /// Single source: InitialsHelper.From.</summary>
    private string Initials => InitialsHelper.From(Message.ReplyToSenderName);

    /// <summary>The parent's attachment the quote part references, per
    /// ReplyPart.AttachmentIndex/IsAttachmentAtIndex; null when the part names no
    /// attachment or none of the parent's attachments matches.</summary>
    private AttachmentInfo? ParentThumbnail
    {
        get
        {
            // A null index means the quoted part names no attachment, so no thumbnail is looked
            // up.
            int? index = ReplyPart.AttachmentIndex(Message.ThreadOriginatorPart);
            if (index is not { } i)
            {
                return null;
            }

            // The first matching attachment wins if several match the same index.
            return ParentImages.FirstOrDefault(a => ReplyPart.IsAttachmentAtIndex(a.AttachmentId, i));
        }
    }

    private string? ThumbnailUrl
    {
        get
        {
            AttachmentInfo? parentThumb = ParentThumbnail;
            if (parentThumb is null)
            {
                return null;
            }

            // Resolved optionally, so a host without WebServiceClient falls back to text instead
            // of failing on injection.
            return Services.GetService(typeof(WebServiceClient)) is WebServiceClient web
                ? web.BuildThumbnailUrl(parentThumb.AttachmentId)
                : null;
        }
    }

    protected override void OnParametersSet()
    {
        _hasPreview = MessageContentRenderer.HasQuotedReply(Message);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_hasPreview)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-quoted-row");
        builder.AddAttribute(2, "data-testid", "message-quoted-reply");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "message-sender-initials quoted-reply-avatar");
        // The initials duplicate the sender name, so they are hidden from screen readers.
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.AddContent(6, Initials);
        builder.CloseElement();

        // Read once here: the property re-runs the attachment lookup each time it is evaluated.
        string? thumbnailUrl = ThumbnailUrl;
        if (thumbnailUrl is not null)
        {
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "class", "quoted-reply-thumbnail");
            builder.AddAttribute(9, "data-testid", "message-quoted-reply-thumbnail");
            builder.AddAttribute(10, "src", thumbnailUrl);
            // ParentThumbnail is evaluated again for the alt text; an empty alt is used when there
            // is no file name.
            builder.AddAttribute(11, "alt", ParentThumbnail?.FileName ?? string.Empty);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(Message.ReplyToContent))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "quoted-reply-body");
            builder.AddContent(14, Message.ReplyToContent);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(15, "<span class=\"quoted-reply-body quoted-reply-body-empty\">Replied to a message</span>");
        }

        builder.CloseElement();
    }
}
