using System;
using System.Globalization;
using System.Linq;
using WeltaVio.Core.Rendering;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// QuestPDF renderers for rich-content nodes -- reactions, link previews, contact cards,
/// date separators, and placeholder-bubble diagnostic blocks.
/// Extracted from PdfTemplateRenderer.
/// </summary>
internal sealed class PdfRichContentRenderer
{
    private const string ContactEntryLabelColor = "#B5B5B7";
    private const string ContactDetailAffordanceText = "View details \u203A";
    // Link blue for the tappable detail affordance.
    private const string ContactDetailAffordanceColor = "#4DA3FF";

    internal static void RenderReactionStrip(ReactionStrip node, IContainer container)
    {
        container
            .PaddingTop(2f)
            .Row(row =>
            {
                // Pills are laid out left to right in the order given, each 4pt apart. An empty
                // Pills list still emits the 2pt top padding.
                foreach (var pill in node.Pills)
                {
                    row.AutoItem().PaddingRight(4f).Element(c =>
                    {
                        // A fixed size switches the pill to a square dot of that side length. The
                        // return keeps the capsule chrome and count from being drawn as well.
                        if (pill.FixedSize.HasValue)
                        {
                            // Minimal-detail-level dot indicator. Honors the "transparent"
                            // sentinel on BackgroundColor (per ReactionPillNode contract) so
                            // export pills with a transparent fill don't crash QuestPDF's
                            // hex-color parser.
                            var dotHasOpaqueBg = !string.Equals(
                                pill.BackgroundColor, "transparent", StringComparison.OrdinalIgnoreCase);

                            IContainer dot = c.Width(pill.FixedSize.Value).Height(pill.FixedSize.Value);
                            if (dotHasOpaqueBg)
                                dot = dot.Background(PdfTemplateRenderer.ParseColor(pill.BackgroundColor));

                            // DisplayLabel wins over the raw emoji when set. The dot never shows a
                            // count.
                            dot.AlignCenter()
                               .AlignMiddle()
                               .Text(pill.DisplayLabel ?? pill.Emoji)
                                   .FontFamily(pill.Font.Family)
                                   .FontSize(pill.Font.Size)
                                   .FontColor(PdfTemplateRenderer.ParseColor(pill.Font.Color));
                            return;
                        }

                        // Pill chrome: SVG-rendered rounded rect with optional fill + optional
                        // contrasting stroke. "transparent" background skips the fill so the
                        // pill inherits the surrounding chrome color.
                        var hasOpaqueBg = !string.Equals(
                            pill.BackgroundColor, "transparent", StringComparison.OrdinalIgnoreCase);
                        // A null or empty BorderColor drops the stroke entirely by passing width 0
                        // and a null color, rather than drawing a zero-colored outline.
                        var hasBorder = !string.IsNullOrEmpty(pill.BorderColor);
                        // "none" is the SVG keyword for no fill. It keeps the transparent sentinel
                        // away from the hex parser while the rect still draws any border.
                        var bgFill = hasOpaqueBg ? pill.BackgroundColor : "none";

                        // Assigned inside the Layers callback, which runs synchronously before the
                        // next statement. Everything drawn through inner lands on the primary
                        // layer above the SVG chrome.
                        IContainer inner = null!;
                        c.Layers(layers =>
                        {
                            layers.Layer().Svg(size => PdfTemplateRenderer.BuildRoundedRectSvg(
                                size.Width, size.Height,
                                cornerRadius: Math.Min(size.Width, size.Height) / 2f,
                                bgFill,
                                borderWidth: hasBorder ? 1f : 0f,
                                borderColor: hasBorder ? pill.BorderColor : null));
                            inner = layers.PrimaryLayer();
                        });

                        // Image-only emoji rendering. ThumbnailData is the canonical source --
                        // either Genmoji HEIC (AMT 2007) or the pre-rasterized PNG bytes
                        // produced by the shared EmojiPngRasterizer for every other Unicode
                        // emoji. The chat-panel WPF renderer consumes the same bytes via the
                        // same pill-node path, so reactions are pixel-identical across
                        // preview and export.
                        if (pill.ThumbnailData is { Length: > 0 })
                        {
                            var imgHeight = pill.Font.Size + 4f;
                            // Width: prefer explicit thumbnail dimensions when supplied
                            // (Genmoji HEIC); otherwise fall back to a square box.
                            var aspect = (pill.ThumbnailWidth > 0 && pill.ThumbnailHeight > 0)
                                ? pill.ThumbnailWidth / pill.ThumbnailHeight
                                : 1.0f;
                            var imgWidth = imgHeight * aspect;

                            inner.PaddingHorizontal(8f)
                                 .PaddingVertical(2f)
                                 .Row(pillRow =>
                                 {
                                     // NOTE: do NOT chain .FitArea() here. The explicit
                                     // .Width(imgWidth).Height(imgHeight) bounds already define
                                     // a fixed-size box; QuestPDF's Image element fits naturally
                                     // inside. Adding .FitArea() composes a second aspect-
                                     // preservation strategy on top of the explicit constraints,
                                     // and for portrait-aspect bytes (e.g. Genmoji HEIC with
                                     // ratio < 1.0) QuestPDF cannot satisfy both constraints
                                     // and collapses the image to 0×0, which then propagates
                                     // up as a DocumentLayoutException ("conflicting size
                                     // constraints") at the bubble alignment layer.
                                     pillRow.AutoItem()
                                         .Width(imgWidth)
                                         .Height(imgHeight)
                                         .Image(pill.ThumbnailData);

                                     // A count of 1 is implied by the pill itself, so the number
                                     // is only shown from 2 upward. Invariant culture keeps digits
                                     // free of locale grouping.
                                     if (pill.Count > 1)
                                     {
                                         pillRow.AutoItem()
                                             .PaddingLeft(4f)
                                             .AlignMiddle()
                                             .Text(pill.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                                                 .FontFamily(pill.Font.Family)
                                                 .FontSize(pill.Font.Size)
                                                 .FontColor(PdfTemplateRenderer.ParseColor(pill.Font.Color));
                                     }
                                 });
                        }
                        else
                        {
                            // Last-resort fallback when the rasterizer returned null (font
                            // unavailable on the build machine). Renders the glyph via
                            // Segoe UI Emoji directly -- better than nothing.
                            var glyph = TemplateBuilder.ExtractEmojiGlyph(pill.Emoji);
                            // The count follows the glyph after one space, as in the image path.
                            // It stays hidden for a single reaction.
                            var displayText = pill.Count > 1
                                ? $"{glyph} {pill.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                                : glyph;

                            inner.PaddingHorizontal(8f)
                                 .PaddingVertical(2f)
                                 .Text(displayText)
                                     .FontFamily(pill.Font.Family)
                                     .FontSize(pill.Font.Size)
                                     .FontColor(PdfTemplateRenderer.ParseColor(pill.Font.Color));
                        }
                    });
                }
            });
    }

    internal static void RenderLinkPreviewCard(LinkPreviewCard node, IContainer container)
    {
        // Links without a supplied background fall back to the dark card fill.
        var bgColor = node.BackgroundColor ?? "#1c1c1e";

        // Both bytes and a positive slot height are required. A thumbnail with zero height would
        // otherwise produce a zero-height image item.
        var hasThumbnail = node.ThumbnailData is { Length: > 0 } && node.ThumbnailHeight > 0f;

        // Wrap in a clickable link so every saved card becomes a real anchor.
        // Only emit a link for plausible http/https targets so QuestPDF doesn't
        // reject the URL.
        if (!string.IsNullOrEmpty(node.Url) && IsHttpUrl(node.Url))
            container = container.Hyperlink(node.Url);

        IContainer cardInner = null!;
        container
            .Width(node.Width)
            .Layers(layers =>
            {
                layers.Layer().Svg(size => PdfTemplateRenderer.BuildRoundedRectSvg(
                    size.Width, size.Height, cornerRadius: 8f, bgColor, borderWidth: 0f, borderColor: null));
                cardInner = layers.PrimaryLayer();
            });

        cardInner
            .Column(col =>
            {
                if (hasThumbnail)
                {
                    // The raster is resized to the card width and slot height before embedding. A
                    // null result, such as an undecodable image, leaves the slot out entirely; the
                    // placeholder glyph is not used in that case.
                    var cardThumbBytes = ImageProcessingHelpers.ResizeToFit(
                        node.ThumbnailData, (int)node.Width, (int)node.ThumbnailHeight);

                    if (cardThumbBytes != null)
                    {
                        // FitArea preserves the bitmap's natural aspect inside the
                        // fixed-height slot; UseOriginalImage keeps the already
                        // resized raster as-is.
                        col.Item()
                           .Height(node.ThumbnailHeight)
                           .Image(cardThumbBytes)
                           .FitArea()
                           .UseOriginalImage();
                    }
                }
                else if (!string.IsNullOrEmpty(node.PlaceholderGlyph) && node.ThumbnailHeight > 0f)
                {
                    // No thumbnail: draw the placeholder glyph on an accent block
                    // in the thumbnail slot.
                    col.Item()
                       .Height(node.ThumbnailHeight)
                       .Background(node.PlaceholderAccentColor ?? "#3C90E6")
                       .AlignCenter()
                       .AlignMiddle()
                       .Text(node.PlaceholderGlyph)
                       .FontFamily("Segoe UI Emoji") // Segoe UI Emoji on Windows; falls back to other emoji fonts on other OSes
                       .FontSize(node.ThumbnailHeight * 0.55f)
                       .FontColor("#FFFFFF");
                }

                col.Item()
                   .PaddingHorizontal(10f)
                   .PaddingVertical(8f)
                   .Column(text =>
                   {
                       // The title is always drawn, even when empty, so the text block keeps at
                       // least one line.
                       text.Item()
                           .Text(node.Title)
                           .FontFamily(node.TitleFont.Family)
                           .FontSize(node.TitleFont.Size)
                           .Bold()
                           .FontColor(PdfTemplateRenderer.ParseColor(node.TitleFont.Color));

                       if (!string.IsNullOrEmpty(node.Domain))
                       {
                           text.Item()
                               .PaddingTop(2f)
                               .Text(node.Domain)
                               .FontFamily(node.DomainFont.Family)
                               .FontSize(node.DomainFont.Size)
                               .FontColor(PdfTemplateRenderer.ParseColor(node.DomainFont.Color));
                       }

                       // Third visible line carries the description when present.
                       // Absent -> title+domain only. Reuses DomainFont (small/dim)
                       // like the domain line.
                       if (!string.IsNullOrEmpty(node.Description))
                       {
                           text.Item()
                               .PaddingTop(2f)
                               .Text(node.Description)
                               .FontFamily(node.DomainFont.Family)
                               .FontSize(node.DomainFont.Size)
                               .FontColor(PdfTemplateRenderer.ParseColor(node.DomainFont.Color));
                       }
                   });
            });
    }

    internal static bool IsHttpUrl(string url)
    {
        // Relative or unparseable strings fail here before any scheme check. Scheme comparison is
        // exact because Uri normalizes schemes to lowercase.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Resolves the headline title for the card based on which fallback level the
    /// renderer hit. Stakeholder-confirmed: drop the "vCard"/"vcf"
    /// phrase from any user-facing surface -- WeltaVio PDFs should read as normal
    /// documents, not as devhandoffs.
    /// </summary>
    internal static (string Title, bool IsDegradedHeadline) ResolveContactCardTitle(ContactCardNode node)
    {
        // Precedence runs full name, then structured name, then file name, then a bare label. Only
        // the last two count as degraded, and that flag later suppresses the link and initials.
        if (!string.IsNullOrEmpty(node.FullName))
            return (node.FullName, isDegraded: false);
        if (!string.IsNullOrEmpty(node.StructuredName))
            return (node.StructuredName, isDegraded: false);
        if (!string.IsNullOrEmpty(node.FallbackFileName))
            return ("Shared contact: " + node.FallbackFileName, isDegraded: true);
        return ("Shared contact", isDegraded: true);
    }

    /// <summary>
    /// Two-letter initials for the monogram placeholder when no contact photo exists.
    /// First + last name initials when both are present; a single initial when only
    /// one word is available. Returns "?" when neither is present (degraded fallback).
    /// </summary>
    internal static string ComputeContactInitials(string title, bool isDegraded)
    {
        // Degraded titles are labels like "Shared contact", not names, so they never yield
        // initials.
        if (isDegraded || string.IsNullOrWhiteSpace(title)) return "?";

        // Splitting on single spaces with empty entries removed tolerates runs of spaces. Tabs are
        // not separators, so "Ann\tLee" counts as one word.
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        if (words.Length == 1) return words[0].Substring(0, 1).ToUpperInvariant();
        // First and last words only, so "Mary Ann Lee" gives "ML". A one-word title gives one
        // letter, such as "Cher" giving "C".
        return (words[0].Substring(0, 1) + words[^1].Substring(0, 1)).ToUpperInvariant();
    }

    /// <summary>
    /// LMC contact-card render. Apple's Contacts.app card pattern with light-gray
    /// value text and italic-gray phone-category labels. Avatar shows the contact photo when
    /// available; otherwise a circular near-iOS-gray disc carries the contact's
    /// initials in near-white -- never a visible "happy face" iOS placeholder glyph.
    /// No city/country decoration: that data only flows out of the share via the
    /// MKMapItem share path, not vCard sharing, and inferring it from phone country
    /// codes would be misleading and ungrounded.
    /// </summary>
    internal static void RenderContactCard(ContactCardNode node, IContainer container)
    {
        var (title, isDegraded) = ResolveContactCardTitle(node);

        // The card links to its detail section.
        // When the resolver had to fall back to a degraded headline
        // ("Shared contact" / "Shared contact: <filename>"), the card
        // has no detail record sibling -- skip the link in that
        // case so it doesn't point at a missing anchor.
        if (!isDegraded && !string.IsNullOrEmpty(node.DetailAnchor))
            container = container.SectionLink(node.DetailAnchor!);

        IContainer cardInner = null!;
        // ShowEntire keeps the card from being split across a page break. A card taller than a
        // page would then fail layout.
        container
            .ShowEntire()
            .Layers(layers =>
            {
                layers.Layer().Svg(size => PdfTemplateRenderer.BuildRoundedRectSvg(
                    size.Width, size.Height,
                    cornerRadius: 12f,
                    bgColor: node.BackgroundColor,
                    borderWidth: 1f,
                    borderColor: node.BorderColor));
                cardInner = layers.PrimaryLayer();
            });

        cardInner
            .PaddingLeft(10f).PaddingRight(12f).PaddingTop(8f).PaddingBottom(8f)
            .Row(row =>
            {
                // Avatar: photo or initials-on-near-iOS-gray disc. Fixed width
                // keeps the layout stable when no photo is present.
                row.ConstantItem(40f).Element(c => RenderContactAvatar(node, title, isDegraded, c, 40f));
                row.ConstantItem(10f); // gap between avatar and text

                row.RelativeItem().Column(col =>
                {
                    col.Item()
                       .Text(title)
                       .FontFamily(node.TitleFont.Family)
                       .FontSize(node.TitleFont.Size)
                       .SemiBold()
                       .FontColor(PdfTemplateRenderer.ParseColor(node.TitleFont.Color));

                    if (!string.IsNullOrEmpty(node.Organization))
                    {
                        col.Item()
                           .PaddingTop(1f)
                           .Text(node.Organization)
                           .FontFamily(node.BodyFont.Family)
                           .FontSize(node.BodyFont.Size)
                           .Italic()
                           .FontColor(PdfTemplateRenderer.ParseColor(ContactEntryLabelColor));
                    }

                    // Body rows are the primary value lines only (phone + email when present).
                    if (node.Phones.Count > 0)
                        col.Item().Element(c => RenderContactEntryLine(node.Phones[0], node.BodyFont, c));
                    if (node.Emails.Count > 0)
                        col.Item().Element(c => RenderContactEntryLine(node.Emails[0], node.BodyFont, c));

                    // Visible cue that the card is tappable.
                    if (!isDegraded && !string.IsNullOrEmpty(node.DetailAnchor))
                    {
                        col.Item()
                           .PaddingTop(4f)
                           .Text(ContactDetailAffordanceText)
                           .FontFamily(node.BodyFont.Family)
                           .FontSize(node.BodyFont.Size)
                           .FontColor(PdfTemplateRenderer.ParseColor(ContactDetailAffordanceColor));
                    }
                });
            });
    }

    private static void RenderContactAvatar(
        ContactCardNode node,
        string title,
        bool isDegraded,
        IContainer container,
        float avatarSize)
    {
        // A photo is cropped to the avatar size in pixels, so a 40pt avatar gives a 40px circle. A
        // null crop result falls through to the initials disc.
        if (node.PhotoData is { Length: > 0 } photo)
        {
            var circleCrop = ImageProcessingHelpers.CircleCropToPng(photo, (int)avatarSize);
            if (circleCrop is not null)
            {
                container
                    .Width(avatarSize)
                    .Height(avatarSize)
                    .Image(circleCrop)
                    .FitArea()
                    .UseOriginalImage();
                return;
            }
        }

        // No photo OR decode/crop failed -> grayscale-disc + initials.
        IContainer disc = null!;
        container
            .Width(avatarSize)
            .Height(avatarSize)
            .Layers(layers =>
            {
                layers.Layer().Svg(_ => BuildAvatarCircleSvg(avatarSize, "#3A3A3A"));
                disc = layers.PrimaryLayer();
            });
        disc
            .AlignCenter()
            .AlignMiddle()
            .Text(ComputeContactInitials(title, isDegraded))
            .FontSize(PlaceholderWarningGlyphFontSize) // reuse single initial/two-letter as legible monogram size
            .FontColor(PdfTemplateRenderer.ParseColor("#FFFFFF"))
            .SemiBold();
    }

    private static void RenderContactEntryLine(ContactCardEntry entry, FontSpec bodyFont, IContainer container)
    {
        container
            .PaddingTop(1f)
            .Text(t =>
            {
                t.Span(entry.Value)
                  .FontFamily(bodyFont.Family)
                  .FontSize(bodyFont.Size)
                  .FontColor(PdfTemplateRenderer.ParseColor(bodyFont.Color));

                if (!string.IsNullOrWhiteSpace(entry.Label))
                {
                    // Two spaces separate the value from its lowercased label, for example "555
                    // 0100  mobile". A blank label adds nothing.
                    t.Span("  " + entry.Label.ToLowerInvariant())
                      .FontFamily(bodyFont.Family)
                      .FontSize(bodyFont.Size)
                      .FontColor(PdfTemplateRenderer.ParseColor(ContactEntryLabelColor))
                      .Italic();
                }
            });
    }

    /// <summary>Inline circle SVG used for the avatar disc.</summary>
    private static string BuildAvatarCircleSvg(float size, string fill)
    {
        // Invariant culture keeps the decimal point a dot. A comma from some locales would make
        // the SVG attributes invalid.
        string s = size.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The circle is inscribed in the square. Size 40 gives center 20,20 and radius 20.
        string r = (size / 2f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{s}\" height=\"{s}\">" +
               "\r\n  <circle cx=\"" + r + "\" cy=\"" + r + "\" r=\"" + r + "\" fill=\"" + fill + "\"/>\r\n</svg>";
    }

    internal static void RenderDateSeparator(DateSeparator node, IContainer container)
    {
        (node.Align == HAlign.Left
            ? container.PaddingVertical(6f).AlignLeft()
            : container.PaddingVertical(6f).AlignCenter())
            .Text(node.Text)
                .FontFamily(node.Font.Family)
                .FontSize(node.Font.Size)
                .FontColor(PdfTemplateRenderer.ParseColor(node.Font.Color))
                .Bold();
    }

    // -----------------------------------------------------------------
    // PlaceholderBubble -- LQM failure-mode diagnostic block (extracted from
    // PdfTemplateRenderer). Renders as a diagnostic card -- NOT a chat
    // bubble. Kept in the same highly readable format as every other node type
    // (dark background, readable sans text for labels, monospace only for the
    // inner payload of any recovered ASCII field). Contains GUID / date / sender /
    // layout fingerprint so a WeltaVio operator can grep the backup for the
    // missing record; payload (if recovered) is shown in muted monospace below.
    // -----------------------------------------------------------------

    // Dark near-black to match the main transcript (light text on near-black).
    private const string PlaceholderBackground = "#2A2A2A";
    private const string PlaceholderBorder = "#5A5A5A";
    private const string PlaceholderHeadlineColor = "#FFD166"; // amber attention accent
    private const string PlaceholderBodyColor = "#E5E5E7";
    private const string PlaceholderMutedColor = "#A8A8A8";
    private const string PlaceholderMonospaceFamily = "Consolas";
    private const string PlaceholderHeadlineText = "Message could not be displayed";
    private const string PlaceholderRecoveredHeader = "Possible content (unverified):";
    private const string PlaceholderActionFooter =
        "Diagnostic info available \u2014 see Integrity Report";
    private const float PlaceholderCornerRadius = 12f;
    private const float PlaceholderMaxWidth = 360f;
    private const float PlaceholderWarningGlyphFontSize = 16f;
    private const float PlaceholderHeadlineFontSize = 14f;
    private const float PlaceholderDiagnosticFontSize = 11f;
    private const float PlaceholderRecoveredHeaderFontSize = 11f;
    private const float PlaceholderRecoveredAsciiFontSize = 12f;
    private const float PlaceholderActionFooterFontSize = 11f;

    internal static void RenderPlaceholderBubble(PlaceholderBubble node, IContainer container)
    {
        // Own messages hug the right edge like sent bubbles, and others hug the left. The card
        // width is capped at 360pt either way.
        var aligned = node.IsOwn
            ? container.AlignRight()
            : container.AlignLeft();

        IContainer cardInner = null!;
        aligned
            .MaxWidth(PlaceholderMaxWidth)
            .PaddingBottom(4f)
            .Layers(layers =>
            {
                layers.Layer().Svg(size => PdfTemplateRenderer.BuildRoundedRectSvg(
                    size.Width, size.Height,
                    cornerRadius: PlaceholderCornerRadius,
                    bgColor: PlaceholderBackground,
                    borderWidth: 1f,
                    borderColor: PlaceholderBorder));
                cardInner = layers.PrimaryLayer();
            });

        cardInner
            .PaddingHorizontal(12f)
            .PaddingVertical(10f)
            .Column(col =>
            {
                col.Item()
                    .Row(row =>
                    {
                        row.AutoItem()
                            .PaddingRight(8f)
                            .AlignMiddle()
                            .Text("⚠")
                            .FontFamily("Segoe UI Symbol")
                            .FontSize(PlaceholderWarningGlyphFontSize)
                            .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderHeadlineColor));

                        row.RelativeItem()
                            .AlignMiddle()
                            .Text(PlaceholderHeadlineText)
                            .FontFamily("Segoe UI")
                            .FontSize(PlaceholderHeadlineFontSize)
                            .SemiBold()
                            .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderHeadlineColor));
                    });

                // iMessage app-bundle label (e.g. "Uploaded Photo" for LQM bundle 1081).
                if (!string.IsNullOrEmpty(node.BundleLabel))
                {
                    col.Item()
                        .PaddingTop(6f)
                        .Text(node.BundleLabel)
                        .FontFamily("Segoe UI")
                        .FontSize(PlaceholderHeadlineFontSize)
                        .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderBodyColor));
                }

                col.Item()
                    .PaddingTop(6f)
                    .Column(diag =>
                    {
                        // The GUID is printed as given, with no empty fallback, so an empty GUID
                        // shows as a bare label.
                        AddPlaceholderDiagnosticLine(diag, "GUID", node.Guid);
                        // The date is normalized to UTC with an explicit suffix, so the stamp does
                        // not depend on the exporting machine's time zone.
                        AddPlaceholderDiagnosticLine(diag, "Date",
                            node.Date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
                        // Sender and fingerprint always print, with a parenthesized marker when
                        // empty, so every card has the same fixed rows. The note row only appears
                        // when a note exists.
                        AddPlaceholderDiagnosticLine(diag, "From",
                            string.IsNullOrEmpty(node.SenderDisplay) ? "(unknown)" : node.SenderDisplay);
                        AddPlaceholderDiagnosticLine(diag, "Layout fingerprint",
                            string.IsNullOrEmpty(node.LayoutFingerprint) ? "(none)" : node.LayoutFingerprint);
                        if (!string.IsNullOrEmpty(node.DiagnosticNote))
                        {
                            AddPlaceholderDiagnosticLine(diag, "Note", node.DiagnosticNote);
                        }
                    });

                // Recovered text gets its own header and monospace block, set apart from the
                // verified fields above it.
                if (!string.IsNullOrEmpty(node.RecoveredAscii))
                {
                    col.Item()
                        .PaddingTop(8f)
                        .Text(PlaceholderRecoveredHeader)
                        .FontFamily("Segoe UI")
                        .FontSize(PlaceholderRecoveredHeaderFontSize)
                        .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderMutedColor));

                    col.Item()
                        .PaddingTop(2f)
                        .Text(node.RecoveredAscii)
                        .FontFamily(PlaceholderMonospaceFamily)
                        .FontSize(PlaceholderRecoveredAsciiFontSize)
                        .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderBodyColor));
                }

                // The footer is always drawn last, whatever other fields are present.
                col.Item()
                    .PaddingTop(10f)
                    .Text(PlaceholderActionFooter)
                    .FontFamily("Segoe UI")
                    .FontSize(PlaceholderActionFooterFontSize)
                    .Italic()
                    .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderMutedColor));
            });
    }

    private static void AddPlaceholderDiagnosticLine(ColumnDescriptor col, string label, string value)
    {
        col.Item()
            .PaddingVertical(1f)
            .Text(text =>
            {
                // The label is in the proportional font and the value in monospace, so identifiers
                // stay character-aligned and easy to copy.
                text.Span(label + ": ")
                    .FontFamily("Segoe UI")
                    .FontSize(PlaceholderDiagnosticFontSize)
                    .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderMutedColor));

                text.Span(value)
                    .FontFamily(PlaceholderMonospaceFamily)
                    .FontSize(PlaceholderDiagnosticFontSize)
                    .FontColor(PdfTemplateRenderer.ParseColor(PlaceholderBodyColor));
            });
    }
}
