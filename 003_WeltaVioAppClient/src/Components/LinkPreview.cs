using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Messages;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// Compact rich card for a URL-bearing message — site name, page title and
/// description under an optional thumbnail, anchored above the message bubble.
///
/// The caller resolves the fields and maps the thumbnail to an
/// <see cref="AttachmentInfo"/>; this component renders the image plus the
/// sender's own site/title/description. When none of them is present nothing
/// renders.
/// </summary>
public class LinkPreview : ComponentBase
{
    /// <summary>Page title (<c>Reference.Title</c> /
    /// <c>x-reference-title</c>). Rendered as a compact bold line when
    /// non-empty.</summary>
    [Parameter] public string Title { get; set; }

    /// <summary>Page description
    /// (<c>Reference.Description</c> / <c>x-reference-description</c>);
    /// rendered as a compact excerpt when non-empty.</summary>
    [Parameter] public string Description { get; set; }

    /// <summary>Site name (<c>Reference.SiteName</c> /
    /// <c>x-reference-site</c>), shown as the card's small header.</summary>
    [Parameter] public string SiteName { get; set; }

    /// <summary>Absolute URL of the OG thumbnail, for callers resolving it
    /// off-wire. Not used for rendering — the image layer comes from
    /// <see cref="ThumbnailAttachment"/>.</summary>
    [Parameter] public string ImageUrl { get; set; }

    /// <summary>OG thumbnail as an in-band attachment. When non-null the
    /// image is loaded from the attachment endpoint; the caller is
    /// responsible for only setting this when the message actually carries
    /// the link-preview signal.</summary>
    [Parameter] public AttachmentInfo ThumbnailAttachment { get; set; }

    /// <summary>Original URL on the host — wraps the whole card as an
    /// anchor (a11y parity with the bare URL text, which callers
    /// suppress) opening <c>target="_blank"
    /// rel="noopener noreferrer"</c> in a fresh tab. When null or
    /// non-http(s) no anchor renders.</summary>
    [Parameter] public string Url { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When no preview field and no thumbnail is present, nothing is emitted at all, not even
        // an empty wrapper.
        if (HasPreview)
        {
            var href = SafeHref;
            // The anchor and div branches use distinct sequence numbers. This lets the diff swap
            // between them when Url changes between http(s) and non-http(s).
            if (href != null)
            {
                __builder.OpenElement(0, "a");
                __builder.AddAttribute(1, "class", "link-preview link-preview-link");
                __builder.AddAttribute(2, "data-testid", "link-preview");
                __builder.AddAttribute(3, "style", CardWidthStyle);
                // An empty string makes Blazor write the bare attribute, while null omits it. The
                // attribute therefore marks cards whose width came from the attachment.
                __builder.AddAttribute(4, "data-preview-sized", PreviewSizedMarker);
                __builder.AddAttribute(5, "href", href);
                __builder.AddAttribute(6, "target", "_blank");
                __builder.AddAttribute(7, "rel", "noopener noreferrer");
                // Card is a fragment that both branches share, so the body markup and its sequence
                // numbers stay identical whether or not the card is wrapped in an anchor.
                __builder.AddContent(8, Card);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "link-preview");
                __builder.AddAttribute(11, "data-testid", "link-preview");
                __builder.AddAttribute(12, "style", CardWidthStyle);
                __builder.AddAttribute(13, "data-preview-sized", PreviewSizedMarker);
                __builder.AddContent(14, Card);
                __builder.CloseElement();
            }
        }
    }

    /// <summary>The card body — image layer then text layer — independent of
    /// whether <see cref="Url"/> makes it an anchor.</summary>
    private RenderFragment Card => __builder =>
    {
        // Read once into a local, so the media block and the resize handle below agree on whether
        // a thumbnail exists.
        var thumbnail = ThumbnailAttachment;
        if (thumbnail != null)
        {
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "link-preview-media");
            __builder.OpenElement(17, "img");
            __builder.AddAttribute(18, "class", "link-preview-image");
            __builder.AddAttribute(19, "src", WebClient.BuildAttachmentUrl(thumbnail.AttachmentId));
            // Empty alt marks the image as decorative. The site, title and description text carry
            // the meaning.
            __builder.AddAttribute(20, "alt", "");
            __builder.AddAttribute(21, "loading", "lazy");
            // Captures the img so OnAfterRenderAsync can pass it to the JS sizer. It stays null
            // when no thumbnail renders.
            __builder.AddElementReferenceCapture(22, value => _imageRef = value);
            __builder.CloseElement();
            if (IsVideoLink)
            {
                __builder.AddMarkupContent(23,
                    "<span class=\"link-preview-play\" aria-hidden=\"true\" data-testid=\"link-preview-play\"></span>");
            }
            __builder.CloseElement();
        }

        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "link-preview-body");
        if (!string.IsNullOrEmpty(SiteName))
        {
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "link-preview-site");
            __builder.AddContent(28, SiteName);
            __builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Title))
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "link-preview-title");
            __builder.AddContent(31, Title);
            __builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(Description))
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "link-preview-description");
            __builder.AddContent(34, Description);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Drag handle for the preview image; only present when the card
        // carries a thumbnail.
        if (thumbnail != null)
        {
            __builder.OpenComponent<MediaResizeHandle>(35);
            __builder.CloseComponent();
        }
    };

    /// <summary>True when at least one of Title/Description/Site is non-empty
    /// or a thumbnail is present. A thumbnail alone still renders the card
    /// (image-only card).</summary>
    private bool HasPreview =>
        !string.IsNullOrEmpty(Title)
        || !string.IsNullOrEmpty(Description)
        || !string.IsNullOrEmpty(SiteName)
        || ThumbnailAttachment != null;

    /// <summary>True when the shared link targets a video — the play overlay
    /// over the thumbnail is a visual hint for that. Evaluated against the
    /// URL and the description.</summary>
    private bool IsVideoLink =>
        LinkPreviewThumbnails.IsVideoLink(Url, Description);

    /// <summary>Anchor href: the original URL only when it is a plain
    /// http(s) URL; anything else collapses to null so the card renders as
    /// a non-clickable div rather than an unsafe anchor.</summary>
    private string SafeHref =>
        LinkPreviewThumbnails.SafeHttpUrl(Url);

    /// <summary>
    /// Equals "" exactly when CardWidthStyle is non-null, and null otherwise.
    /// </summary>
    private string PreviewSizedMarker =>
        CardWidthStyle is null ? null : string.Empty;

    /// <summary>Maximum thumbnail height handed to the JS sizer.</summary>
    private const int ThumbnailMaxHeightPx = 352;

    /// <summary>When no card width is known up front and a thumbnail
    /// rendered, let the JS sizer fit the card to the image. No-op
    /// otherwise.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS sizing runs only when no width came from the attachment and an img was captured. It
        // runs after every such render, not just the first.
        if (CardWidthStyle is not null || _imageRef is not { } image)
        {
            return;
        }

        try
        {
            // The sizer receives the element and the 352px height cap.
            await JS.InvokeVoidAsync("weltavioMediaViewer.sizeLinkPreview",
                image, ThumbnailMaxHeightPx);
        }
        catch (JSException)
        {
            // Undefined global / detached element — keep CSS sizing.
        }
        catch (InvalidOperationException)
        {
            // Circuit torn down — keep CSS sizing.
        }
    }

    /// <summary>Inline card width derived from the thumbnail attachment.
    /// Null when none can be derived, which keeps the stylesheet's
    /// sizing.</summary>
    private string CardWidthStyle =>
        LinkPreviewThumbnails.CardWidthStyle(ThumbnailAttachment);

    private ElementReference? _imageRef;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WebServiceClient WebClient { get; set; } = default!;
}
