using System.Collections.Generic;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Documents;

/// <summary>
/// One shared contact card in the contact-details appendix, with its
/// anchor and the id of the message it came from.
/// </summary>
internal readonly record struct ContactDetailEntry(string Anchor, ContactCardContext Card, string SourceMessageId);

/// <summary>
/// Pure helper extracted from
/// <see cref="ConversationDocument"/>. Owns the
/// "Contact Details" appendix section: the index TOC page plus the
/// per-contact detail pages that live after the chat body. The shape mirrors
/// the media-download appendix but is contact-specific so shared contacts
/// with matching filenames can be told apart visually via vCard photos plus
/// phone/email/address text.
/// </summary>
/// <remarks>
/// Anchor format is fixed by
/// <see cref="WeltaVio.Core.Rendering.ContactDetailAnchor"/> as the
/// single source of truth.
/// </remarks>
internal sealed class ConversationContactDetailRenderer
{
    /// <summary>
    /// Walk render contexts, extract every shared-contact context, build
    /// the anchor, and return the full entry list in document order.
    /// </summary>
    internal static IReadOnlyList<ContactDetailEntry> ExtractContactCards(
        IReadOnlyList<MessageRenderContext> contexts)
    {
        var entries = new List<ContactDetailEntry>();
        foreach (var ctx in contexts)
        {
            // Messages without contact cards add nothing; an empty context list yields an empty
            // entry list, in document order.
            for (var i = 0; i < ctx.ContactCards.Count; i++)
            {
                var card = ctx.ContactCards[i];
                // The anchor pairs the message id with the card's position inside that message, so
                // two cards shared in one message get distinct section targets. The TOC link and
                // the detail page must both use this same anchor.
                var anchor = ContactDetailAnchor.Build(ctx.MessageId, i);
                entries.Add(new ContactDetailEntry(anchor, card, ctx.MessageId));
            }
        }
        return entries;
    }

    /// <summary>
    /// Render the contact-details TOC page body. Each entry produces a
    /// tappable TOC line via <c>SectionLink(anchor)</c>; clicking it
    /// navigates to the matching
    /// <see cref="RenderContactDetailPage"/> page.
    /// </summary>
    internal static void RenderContactDetailIndex(
        IContainer container,
        IReadOnlyList<ContactDetailEntry> entries)
    {
        container.Column(col =>
        {
            col.Item().Text("Contact Details").FontSize(20).Bold();
            col.Item().PaddingTop(8).Text(
                  $"{entries.Count} shared contact{(entries.Count == 1 ? "" : "s")} " +
                  "appear in this conversation. Click any name in the list below to " +
                  "jump to that contact's detail page; click the card in the chat body " +
                  "to navigate forward to the matching detail page here.")
                .FontSize(11)
                .FontColor(PdfTemplateRenderer.ParseColor("#3A3A3A"));
            col.Item().PaddingTop(12);

            // Numbering is 1-based and follows entry order, so it matches the order of the detail
            // pages when they are rendered from the same list.
            var idx = 1;
            foreach (var (anchor, card, _) in entries)
            {
                var (title, _) = ResolveTitleForDetail(card);

                // The whole line is the link target, not only the underlined title span.
                col.Item().PaddingTop(2).SectionLink(anchor).Text(t =>
                {
                    t.Span($"{idx}. ").FontSize(11).FontColor(PdfTemplateRenderer.ParseColor("#3A3A3A"));
                    t.Span(title)
                        .FontSize(11)
                        .FontColor(PdfTemplateRenderer.ParseColor("#0067C0"))
                        .Underline();
                });

                idx++;
            }
        });
    }

    /// <summary>
    /// Render a single contact-detail page reached either by clicking a
    /// card in the body or by clicking a link in the TOC list. The anchor
    /// passed in must match the
    /// <see cref="WeltaVio.Core.Rendering.ContactDetailAnchor"/> so the
    /// bookmark wires up correctly.
    /// </summary>
    internal static void RenderContactDetailPage(
        IContainer container,
        ContactDetailEntry entry)
    {
        const string mutedColor = "#8E8E93";
        const string italicLabelColor = "#3A3A3A";

        // Section registers the anchor as a link target, so SectionLink lines from the index page
        // land on this page.
        container.Section(entry.Anchor).Column(col =>
        {
            col.Item().AlignCenter().Element(avatarCell =>
                RenderAvatar(avatarCell, entry, avatarSize: 96f));

            var (title, _) = ResolveTitleForDetail(entry.Card);

            col.Item().PaddingTop(12).AlignCenter().Text(title).FontSize(22).Bold();

            if (!string.IsNullOrEmpty(entry.Card.Organization))
            {
                col.Item().PaddingTop(2).AlignCenter()
                    .Text(entry.Card.Organization!).FontSize(13).Italic()
                    .FontColor(PdfTemplateRenderer.ParseColor(italicLabelColor));
            }

            col.Item().PaddingTop(16);

            RenderContactFields(col, entry, mutedColor);
        });
    }

    private static void RenderAvatar(IContainer avatarCell, ContactDetailEntry entry, float avatarSize)
    {
        var card = entry.Card;
        // The fallback flag is passed on to the initials computation, so titles built from a file
        // name or the generic label are not split into initials like a real name.
        var (title, hasOnlyFallback) = ResolveTitleForDetail(card);
        var photoBytes = card.PhotoData;

        if (photoBytes is { Length: > 0 })
        {
            // A null result from the crop falls through to the initials placeholder below, so a
            // photo that fails to decode still gets an avatar instead of an empty cell.
            var circle = ImageProcessingHelpers.CircleCropToPng(photoBytes, (int)avatarSize);
            if (circle != null)
            {
                avatarCell.Width(avatarSize).Height(avatarSize)
                    .Image(circle).FitArea().UseOriginalImage();
                return;
            }
        }

        // Placeholder circle with initials, layered on top of an SVG
        // background so we keep an exact circular clip.
        IContainer? discContainer = null;
        var placeholderFill = "#3A3A3A";
        var placeholderInitials = PdfRichContentRenderer.ComputeContactInitials(title, hasOnlyFallback);
        avatarCell.Width(avatarSize).Height(avatarSize).Layers(layers =>
        {
            // The circle's centre and radius are both half the avatar size, so the disc exactly
            // fills the square cell: at 96 the SVG is 96x96 with cx, cy and r all 48.
            layers.Layer().Svg(_ => string.Format(
                CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{0}\">\r\n" +
                "  <circle cx=\"{1}\" cy=\"{1}\" r=\"{1}\" fill=\"{2}\"/>\r\n" +
                "</svg>",
                avatarSize.ToString(CultureInfo.InvariantCulture),
                (avatarSize / 2f).ToString(CultureInfo.InvariantCulture),
                placeholderFill));
            // Only the primary layer takes part in layout; the SVG disc sits behind it. The
            // descriptor callback runs before Layers returns, so discContainer is set by the time
            // it is dereferenced below.
            discContainer = layers.PrimaryLayer();
        });
        discContainer!.AlignCenter().AlignMiddle()
            .Text(placeholderInitials)
            .FontSize(36)
            .SemiBold()
            .FontColor(PdfTemplateRenderer.ParseColor("#FFFFFF"));
    }

    private static void RenderContactFields(ColumnDescriptor col, ContactDetailEntry entry, string mutedColor)
    {
        // Each section is written only when it has data, so a card without phones, emails, address
        // or file name shows just the avatar, title and optional organization.
        if (entry.Card.Phones.Count > 0)
        {
            col.Item().Text("Phone")
                .FontSize(11).SemiBold()
                .FontColor(PdfTemplateRenderer.ParseColor(mutedColor));
            foreach (var phone in entry.Card.Phones)
            {
                col.Item().PaddingTop(2).Element(c => RenderDetailEntry(c, phone.Number, phone.Label));
            }
            col.Item().PaddingTop(8);
        }

        if (entry.Card.Emails.Count > 0)
        {
            col.Item().Text("Email")
                .FontSize(11).SemiBold()
                .FontColor(PdfTemplateRenderer.ParseColor(mutedColor));
            foreach (var email in entry.Card.Emails)
            {
                col.Item().PaddingTop(2).Element(c => RenderDetailEntry(c, email.Address, email.Label));
            }
            col.Item().PaddingTop(8);
        }

        if (!string.IsNullOrEmpty(entry.Card.PostalAddress))
        {
            col.Item().Text("Address")
                .FontSize(11).SemiBold()
                .FontColor(PdfTemplateRenderer.ParseColor(mutedColor));
            col.Item().PaddingTop(2).Text(entry.Card.PostalAddress!).FontSize(13);
            col.Item().PaddingTop(8);
        }

        if (!string.IsNullOrEmpty(entry.Card.FallbackFileName))
        {
            col.Item().Text("Source")
                .FontSize(11).SemiBold()
                .FontColor(PdfTemplateRenderer.ParseColor(mutedColor));
            col.Item().PaddingTop(2)
                .Text(entry.Card.FallbackFileName!)
                .FontSize(11)
                .FontColor(PdfTemplateRenderer.ParseColor(mutedColor));
        }
    }

    private static void RenderDetailEntry(IContainer container, string value, string? label)
    {
        container.Text(t =>
        {
            t.Span(value).FontSize(13);
            // Whitespace-only labels are skipped, so no lone grey gap follows the value.
            if (!string.IsNullOrWhiteSpace(label))
            {
                // Labels are lower-cased with the invariant culture, so the output does not depend
                // on the machine's locale.
                t.Span("  " + label!.ToLowerInvariant())
                    .FontSize(11)
                    .FontColor(PdfTemplateRenderer.ParseColor("#8E8E93"))
                    .Italic();
            }
        });
    }

    internal static (string Title, bool HasOnlyFallback) ResolveTitleForDetail(ContactCardContext c)
    {
        // Order of precedence: full name, then structured name, then source file name, then a
        // fixed generic label. Only the last two set HasOnlyFallback.
        if (!string.IsNullOrEmpty(c.FullName)) return (c.FullName!, false);
        if (!string.IsNullOrEmpty(c.StructuredName)) return (c.StructuredName!, false);
        if (!string.IsNullOrEmpty(c.FallbackFileName))
            return ($"Shared contact: {c.FallbackFileName}", true);
        return ("Shared contact", true);
    }
}
