/*
 * Renders a sender avatar: an image from the service client's photo URL when the contact id is not
 * blank, otherwise an initials span, or nothing when the initials come back as "?". The image's
 * onerror callback sets a flag, and the re-render that follows skips the photo branch and shows
 * initials instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// Group-chat sender avatar: the sender's contact photo when one exists, otherwise an
/// initials circle. A photo that fails to load falls back to initials.
/// </summary>
public class MessageSenderAvatar : ComponentBase
{
    [Parameter] public string? SenderContactId { get; set; }
    [Parameter] public string? SenderName { get; set; }

    [Inject] private Services.WebServiceClient ServiceClient { get; set; } = null!;

    /// <summary>
    /// Set only by the image's onerror callback, and the photo branch stays skipped while it is
    /// true.
    /// </summary>
    private bool _photoFailed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (PhotoUri != null && !_photoFailed)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "message-sender-photo");
            builder.AddAttribute(2, "src", PhotoUri);
            builder.AddAttribute(3, "alt", "");
            builder.AddAttribute(4, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnPhotoFailed));
            builder.CloseElement();
            // Returning here keeps the photo and the initials from both rendering.
            return;
        }

        if (HasInitials)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "message-sender-photo message-sender-initials");
            builder.AddAttribute(7, "aria-hidden", "true");
            builder.AddContent(8, Initials);
            builder.CloseElement();
        }
    }

    private bool HasContact => !string.IsNullOrWhiteSpace(SenderContactId);

    private void OnPhotoFailed() => _photoFailed = true;

    private string? PhotoUri =>
        HasContact ? ServiceClient.BuildSenderPhotoUrl(SenderContactId!) : null;

    /// <summary>
    /// When the helper returns "?", neither element renders, so the sender row shows no avatar.
    /// </summary>
    private bool HasInitials => Initials != "?";

    private string Initials => Services.InitialsHelper.From(SenderName);
}
