/*
 * Builds the integrity-manifest page of a PDF export with QuestPDF. It prints the export date and
 * version, then device provenance, file hashes, attachment and derivative listings, verification
 * instructions and an optional citation-scheme section. Each optional section is emitted only when
 * its data is present. The constructor captures the manifest data, a template and a preview flag.
 * When QuestPDF calls Compose, all content goes into one vertical column on a letter-size page.
 * The template supplies body and small font sizes and a reaction render mode, which decides
 * whether the citation scheme is appended.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Export.Manifest;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Implements IDocument, so QuestPDF obtains metadata, settings and layout from the three methods
/// below when the document is generated.
/// </summary>
public sealed class ManifestPageDocument : IDocument
{
    /// <summary>
    /// Every section in Compose reads this data; the fields are set once in the constructor and not
    /// changed afterwards.
    /// </summary>
    private readonly ExportManifestData _manifest;
    private readonly ExportTemplate _template;
    /// <summary>
    /// Only controls whether the preview watermark is applied to the page.
    /// </summary>
    private readonly bool _isPreview;

    /// <summary>
    /// Chains to the full constructor with isPreview false, so documents built this way never get
    /// the watermark.
    /// </summary>
    public ManifestPageDocument(ExportManifestData manifest, ExportTemplate template)
        : this(manifest, template, isPreview: false)
    {
    }

    /// <summary>
    /// Neither argument is checked for null here; a null manifest or template fails only later,
    /// when Compose dereferences its members.
    /// </summary>
    public ManifestPageDocument(ExportManifestData manifest, ExportTemplate template, bool isPreview)
    {
        _manifest = manifest;
        _template = template;
        _isPreview = isPreview;
    }

    /// <summary>
    /// The title is fixed and does not vary with the manifest contents.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = "Document Integrity Manifest",
    };

    public DocumentSettings GetSettings() => new()
    {
        CompressDocument = true,
    };

    public void Compose(IDocumentContainer container)
    {
        // Page size, margins, optional watermark and content are all set on this single page
        // descriptor.
        container.Page(page =>
        {
            // Letter size with 1-inch margins on every side leaves a content area 6.5 inches wide
            // by 9 inches tall.
            page.Size(8.5f, 11f, Unit.Inch);
            page.Margin(1, Unit.Inch);

            // The watermark is applied only in preview mode, before any content is added.
            if (_isPreview)
                PreviewWatermark.Apply(page);

            page.Content().Column(col =>
            {
                // The heading size is fixed at 16 and ignores the template, unlike the other text,
                // which follows FontSizeBody or FontSizeSmall.
                col.Item().Text("Document Integrity Manifest")
                    .Bold()
                    .FontSize(16);

                col.Item().PaddingTop(4)
                    .LineHorizontal(0.5f)
                    .LineColor(Colors.DividerGray);

                // Values are inserted by string interpolation, so their appearance depends on how
                // each value formats itself.
                col.Item().PaddingTop(8)
                    .Text($"Export Date: {_manifest.ExportDate}")
                    .FontSize(_template.FontSizeBody);

                col.Item().Text($"WeltaVio Version: {_manifest.WeltaVioVersion}")
                    .FontSize(_template.FontSizeBody);

                // The whole provenance block is skipped when provenance is null. Inside it, the
                // device name and UDID are always printed, while serial and backup date lines
                // appear only when non-null.
                if (_manifest.DeviceProvenance is not null)
                {
                    col.Item().PaddingTop(8).Text("Device Provenance")
                        .Bold()
                        .FontSize(_template.FontSizeBody + 1);

                    var dp = _manifest.DeviceProvenance;
                    col.Item().Text($"Device: {dp.DeviceName}")
                        .FontSize(_template.FontSizeBody);
                    col.Item().Text($"UDID: {dp.Udid}")
                        .FontSize(_template.FontSizeBody);
                    if (dp.SerialNumber is not null)
                        col.Item().Text($"Serial: {dp.SerialNumber}")
                            .FontSize(_template.FontSizeBody);
                    if (dp.BackupDate is not null)
                        col.Item().Text($"Backup Date: {dp.BackupDate}")
                            .FontSize(_template.FontSizeBody);
                }

                // SHA-256 hashes. Two are recorded for two different purposes:
                //
                //   • Content SHA-256 (contentSha256): covers only the conversation
                //     pages, excluding this manifest page, and can be recomputed
                //     from a re-render of the same content.
                //
                //   • pdfSha256: the SHA-256 of the entire PDF file bytes
                //     INCLUDING this manifest page. It is computed after this page
                //     is appended and is recorded in the manifest.json sidecar.
                if (_manifest.ContentSha256 is not null || _manifest.PdfSha256 is not null)
                {
                    // This heading appears only when at least one of the two hashes is present.
                    col.Item().PaddingTop(8).Text("File Integrity")
                        .Bold()
                        .FontSize(_template.FontSizeBody + 1);

                    if (_manifest.ContentSha256 is not null)
                    {
                        // The hash goes on its own line in Courier at the small size, so its hex
                        // characters keep a fixed width.
                        col.Item().PaddingTop(2)
                            .Text("Content SHA-256 (manifest excluded):")
                            .FontSize(_template.FontSizeBody);
                        col.Item()
                            .Text(_manifest.ContentSha256)
                            .FontSize(_template.FontSizeSmall)
                            .FontFamily("Courier");
                    }

                    // Printed only when a full-file hash has been supplied in the manifest data.
                    if (_manifest.PdfSha256 is not null)
                    {
                        col.Item().PaddingTop(4)
                            .Text("Full-file SHA-256 (entire PDF including this page):")
                            .FontSize(_template.FontSizeBody);
                        col.Item()
                            .Text(_manifest.PdfSha256)
                            .FontSize(_template.FontSizeSmall)
                            .FontFamily("Courier");
                    }

                    // This explanatory paragraph is printed whenever the section appears,
                    // whichever of the two hashes is present.
                    col.Item().PaddingTop(6)
                        .Text("Two hashes are provided. The Content SHA-256 above covers only the conversation pages and can be recomputed from a re-render of the same content. The full-file SHA-256 (also recorded in the companion manifest.json file as pdfSha256) covers the entire PDF including this manifest page; it is computed after this page is appended, which is why it cannot appear here. Both can be verified independently.")
                        .FontSize(_template.FontSizeSmall);
                }

                // An empty attachment array omits this section entirely, including its heading and
                // note.
                if (_manifest.Attachments.Length > 0)
                {
                    col.Item().PaddingTop(8).Text("Authentic Attachments")
                        .Bold()
                        .FontSize(_template.FontSizeBody + 1);

                    col.Item().Text("Extracted from the device. SHA-256 reflects the on-device bytes.")
                        .FontSize(_template.FontSizeSmall)
                        .Italic();

                    foreach (var a in _manifest.Attachments)
                    {
                        // A null or empty locator yields no prefix. Otherwise the locator is
                        // followed by one space, e.g. locator "¶12" and file "a.heic" give "¶12
                        // a.heic (…)". N0 adds thousands separators to the size, and a missing
                        // hash prints as "n/a".
                        var locatorPrefix = string.IsNullOrEmpty(a.Locator) ? string.Empty : $"{a.Locator} ";
                        col.Item().PaddingTop(2)
                            .Text($"{locatorPrefix}{a.FileName} ({a.MimeType}, {a.FileSize:N0} bytes): {a.Sha256 ?? "n/a"}")
                            .FontSize(_template.FontSizeSmall);
                    }
                }

                // Listed separately from authentic attachments, and omitted entirely when there
                // are no derivatives.
                if (_manifest.ViewingDerivatives.Length > 0)
                {
                    col.Item().PaddingTop(8).Text("Viewing Derivatives")
                        .Bold()
                        .FontSize(_template.FontSizeBody + 1);

                    col.Item().Text("Generated by WeltaVio so the original (HEIC/AVIF) attachments render in browsers without HEIF Image Extensions. NOT part of the integrity claim — verification belongs to the source attachment.")
                        .FontSize(_template.FontSizeSmall)
                        .Italic();

                    foreach (var v in _manifest.ViewingDerivatives)
                    {
                        // The prefix comes from the source attachment's locator, so each
                        // derivative line is cited under the attachment it was made from.
                        var locatorPrefix = string.IsNullOrEmpty(v.DerivedFromLocator) ? string.Empty : $"{v.DerivedFromLocator} ";
                        col.Item().PaddingTop(2)
                            .Text($"{locatorPrefix}{v.FileName} ({v.MimeType}, {v.FileSize:N0} bytes; from {v.DerivedFromFileName}): {v.Sha256 ?? "n/a"}")
                            .FontSize(_template.FontSizeSmall);
                    }
                }

                // Unlike the sections above, the verification instructions are emitted
                // unconditionally.
                col.Item().PaddingTop(12)
                    .Text("Verification Instructions")
                    .Bold()
                    .FontSize(_template.FontSizeBody + 1);

                col.Item().Text(_manifest.VerificationInstructions)
                    .FontSize(_template.FontSizeBody);

                // The citation scheme is omitted only in the FullyHidden reaction mode; every
                // other mode includes it.
                if (_template.ReactionRenderMode != Core.Models.Enums.ReactionRenderMode.FullyHidden)
                {
                    ComposeCitationScheme(col);
                }
            });
        });
    }

    /// <summary>
    /// Emits the forensic citation-scheme section: how messages and reactions are
    /// cited, which reaction codes map to which labels, what the custom-emoji and
    /// sticker notation means, and how reaction removals are recorded. The
    /// vocabulary table is generated from CitationSchemeDocumentation.VocabularyRows.
    /// </summary>
    private void ComposeCitationScheme(ColumnDescriptor col)
    {
        // This heading is two points above body size, one point larger than the other section
        // headings, which sets the scheme apart as its own part of the page.
        col.Item().PaddingTop(16).Text("Citation Scheme")
            .Bold()
            .FontSize(_template.FontSizeBody + 2);
        col.Item().PaddingTop(4)
            .LineHorizontal(0.5f)
            .LineColor(Colors.DividerGray);
        col.Item().PaddingTop(6)
            .Text("This export uses a forensic citation scheme so that each message and each individual reaction to a message has a stable, human-referenceable identifier. The scheme is described below so that pleadings and filings can cite this document directly without supplementary expert testimony.")
            .FontSize(_template.FontSizeBody);

        // The explanatory prose in this method is fixed text. Nothing here checks it against the
        // rendered message pages or the actual numbering.
        col.Item().PaddingTop(10).Text("Paragraph Index (#N)")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("Every message in this export is assigned a sequential paragraph number shown in the left margin as \"#N\", where N begins at 1 on the first message and increments by one for each subsequent message, in the order they appear in the document. The paragraph index is stable for a given export: it does not skip numbers, does not restart per conversation, and does not renumber if a message is later added or removed from the source data (a new export is required to reflect such changes).")
            .FontSize(_template.FontSizeBody);

        col.Item().PaddingTop(10).Text("Reaction Sub-Locator (¶N.rM)")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("Reactions (tapbacks) to a message are cited as \"¶N.rM\", where N is the paragraph index of the message being reacted to and M is a 1-indexed counter of reactions on that message in the order they were recorded by the device. The counter M is strictly monotonic: if a reaction is later removed, a new paragraph documenting the removal is emitted (see \"Removal Notation\" below) and M continues to advance from its last value. M never collapses, never reuses an earlier value, and never renumbers — this preserves a complete audit trail of the reaction history.")
            .FontSize(_template.FontSizeBody);

        col.Item().PaddingTop(10).Text("Reaction Vocabulary")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("Reactions use the six standard tapback labels defined by iOS. Each label corresponds to a specific numeric \"AssociatedMessageType\" code stored in the source database. The mapping is:")
            .FontSize(_template.FontSizeBody);

        // The table has two columns: a fixed 80-point column for the numeric code, with the label
        // column taking the remaining width.
        col.Item().PaddingTop(4).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(80);
                c.RelativeColumn();
            });

            // The header row is defined separately from the body cells, which QuestPDF can repeat
            // if the table spans pages.
            table.Header(header =>
            {
                header.Cell().Text("Code").Bold().FontSize(_template.FontSizeBody);
                header.Cell().Text("Label").Bold().FontSize(_template.FontSizeBody);
            });

            // Each tuple fills two consecutive cells, code then label, so rows follow the order of
            // VocabularyRows. Codes are printed with their default ToString form.
            foreach (var (code, label) in CitationSchemeDocumentation.VocabularyRows)
            {
                table.Cell().Text(code.ToString()).FontSize(_template.FontSizeBody);
                table.Cell().Text(label).FontSize(_template.FontSizeBody);
            }
        });

        col.Item().PaddingTop(10).Text("Custom Emoji Notation")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("When a reaction uses a custom emoji rather than one of the six standard labels above, it is recorded in the form \"<glyph> (U+XXXX — Unicode name)\". The glyph is rendered as it appears on the device. The \"U+XXXX\" notation is the Unicode codepoint in hexadecimal. The Unicode name is the official character name assigned by the Unicode Consortium. For composed emoji — such as zero-width-joiner sequences (e.g., family or profession emoji) or skin-tone modified glyphs — all constituent codepoints are listed in order, space-separated, so the original sequence can be reconstructed exactly.")
            .FontSize(_template.FontSizeBody);

        col.Item().PaddingTop(10).Text("Sticker Notation")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("Sticker reactions are recorded as an inline 24-pixel thumbnail followed by a short textual descriptor: the first eight hexadecimal characters of the sticker image file's SHA-256 hash, the original filename, and the image's pixel dimensions. The full 64-character SHA-256 hash is recorded in the per-attachment entry in this manifest (under \"Attachment Hashes\") and is also reproducible by hashing the full-resolution image file, which is preserved alongside the PDF in the \"media/\" folder of the export archive.")
            .FontSize(_template.FontSizeBody);

        col.Item().PaddingTop(10).Text("Removal Notation")
            .Bold()
            .FontSize(_template.FontSizeBody + 1);
        col.Item()
            .Text("When a reaction is removed (un-reacted) by the original reactor, the removal event is emitted as its own paragraph with its own ¶N.rM citation and its own UTC timestamp — it is never silently subtracted from the preceding reaction. This preserves a complete audit trail of additions and removals, which is required for spoliation analysis: the presence and subsequent removal of a reaction is itself evidence, and cannot be determined after the fact if removals are not recorded.")
            .FontSize(_template.FontSizeBody);
    }
}
