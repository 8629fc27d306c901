/*
 * Builds the export's first page as a QuestPDF document: a title and rule, then matter details
 * from the template, source-device and per-conversation provenance from the manifest, and content
 * hashes, all stacked in one column. Every labelled value goes through Line, so null or blank data
 * prints as "(not specified)" instead of an empty label. Font sizes come from the template, with
 * section headings one point above body size. The preview flag set at construction only adds a
 * watermark.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Export.Manifest;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Renders the Affidavit of Export cover page — the first page of a conversation export.
/// States the matter identifiers from <see cref="ExportTemplate"/>, source-device provenance from
/// <see cref="ExportManifestData.DeviceProvenance"/>, and the content hash authenticating the document.
/// </summary>
public sealed class AffidavitCoverPageDocument : IDocument
{
    /// <summary>
    /// Shared placeholder for absent values. Line uses it for blank strings, and it also stands in
    /// for a missing device provenance and a missing SHA-256.
    /// </summary>
    private const string NotSpecified = "(not specified)";

    private readonly ExportManifestData _manifest;
    private readonly ExportTemplate _template;

    /// <summary>
    /// When true, Compose applies PreviewWatermark to the page. The text content is identical
    /// either way.
    /// </summary>
    private readonly bool _isPreview;

    /// <summary>
    /// Two-argument form, which forwards isPreview false so no watermark is drawn.
    /// </summary>
    public AffidavitCoverPageDocument(ExportManifestData manifest, ExportTemplate template)
        : this(manifest, template, isPreview: false) { }

    public AffidavitCoverPageDocument(ExportManifestData manifest, ExportTemplate template, bool isPreview)
    {
        _manifest = manifest;
        _template = template;
        _isPreview = isPreview;
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = "Affidavit of Export",
    };

    public DocumentSettings GetSettings() => new()
    {
        CompressDocument = true,
    };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // US Letter, 8.5 by 11 inches, with a one-inch margin on every side.
            page.Size(8.5f, 11f, Unit.Inch);
            page.Margin(1, Unit.Inch);
            if (_isPreview)
            {
                PreviewWatermark.Apply(page);
            }

            page.Content().Column(col =>
            {
                col.Item().Text("Affidavit of Export").FontSize(16).Bold();
                col.Item().PaddingTop(4).LineHorizontal(0.5f, Unit.Point).LineColor(Colors.DividerGray);

                // The sections are appended to one column in this order, so the hashes always come
                // after matter and provenance.
                ComposeMatter(col);
                ComposeProvenance(col);
                ComposeIntegrity(col);
            });
        });
    }

    private void ComposeMatter(ColumnDescriptor col)
    {
        // Headings use the template body size plus one, e.g. 11 when FontSizeBody is 10.
        col.Item().PaddingTop(10).Text("Matter").FontSize(_template.FontSizeBody + 1).Bold();
        Line(col, "Case Name", _template.CaseName);
        Line(col, "Case Number", _template.CaseNumber);
        Line(col, "Jurisdiction", _template.Jurisdiction);
        Line(col, "Attorney", _template.AttorneyName);
        Line(col, "Bar Number", _template.AttorneyBarNumber);
    }

    private void ComposeProvenance(ColumnDescriptor col)
    {
        col.Item().PaddingTop(10).Text("Source Device").FontSize(_template.FontSizeBody + 1).Bold();

        var provenance = _manifest.DeviceProvenance;
        // With no provenance, one placeholder line replaces the four device lines. Export date,
        // version and conversation lines still print.
        if (provenance == null)
        {
            col.Item().Text(NotSpecified).FontSize(_template.FontSizeBody);
        }
        else
        {
            Line(col, "Device", provenance.DeviceName);
            Line(col, "UDID", provenance.Udid);
            // A null serial or backup date becomes an empty string, which Line then prints as the
            // placeholder.
            Line(col, "Serial", provenance.SerialNumber ?? string.Empty);
            Line(col, "Backup Date", provenance.BackupDate ?? string.Empty);
        }

        Line(col, "Export Date", _manifest.ExportDate);
        Line(col, "WeltaVio Version", _manifest.WeltaVioVersion);

        // Each conversation gets four lines plus an optional scope note. An empty list prints no
        // conversation lines.
        foreach (var conversation in _manifest.Conversations)
        {
            Line(col, "Conversation", conversation.ConversationName);
            Line(col, "Message Count", conversation.MessageCount.ToString());
            Line(col, "Earliest Message", conversation.DateRangeStart ?? string.Empty);
            Line(col, "Latest Message", conversation.DateRangeEnd ?? string.Empty);
            ComposeScopeLimitation(col, conversation);
        }
    }

    /// <summary>
    /// States the conversation-scope gap explicitly when the exporting account's plan entitlement
    /// withheld any messages, so the exhibit's own first-message and last-message dates above and the
    /// conversation's full span cannot be mistaken for the same thing. Renders nothing for any export
    /// that retained the device backup's full span.
    /// </summary>
    private void ComposeScopeLimitation(ColumnDescriptor col, ConversationManifestSection conversation)
    {
        // Both a cutoff and a withheld count above zero are required. A missing cutoff, or a null,
        // zero or negative count, returns without drawing anything.
        if (conversation.EntitlementCutoff is not { } cutoff ||
            conversation.MessagesWithheldByEntitlement is not > 0)
        {
            return;
        }

        // N0 groups the count by the current culture, so 1234 prints as "1,234" under en-US. The
        // cutoff is inserted in its default string form.
        string text =
            $"Scope Limitation: The dates above describe this excerpt, not the full " +
            $"conversation. {conversation.MessagesWithheldByEntitlement:N0} earlier message(s) exist in the source and were not " +
            $"included: the excerpt was limited to messages on or after {cutoff} by the " +
            "exporting account's plan entitlement.";

        col.Item().PaddingTop(2).Text(text).FontSize(_template.FontSizeBody);
    }

    private void ComposeIntegrity(ColumnDescriptor col)
    {
        col.Item().PaddingTop(10).Text("Content Integrity").FontSize(_template.FontSizeBody + 1).Bold();

        // Omitted rather than rendered as a placeholder when the manifest carries no page total.
        if (_manifest.TotalPages is { } totalPages)
        {
            Line(col, "Total Pages In This Document", totalPages.ToString());
        }

        col.Item().PaddingTop(2).Text("Content SHA-256 (conversation pages):").FontSize(_template.FontSizeBody);
        // A null SHA-256 prints as the placeholder. The hash is set in Courier at the template's
        // small size, directly under its label.
        col.Item().Text(_manifest.ContentSha256 ?? NotSpecified).FontSize(_template.FontSizeSmall).FontFamily("Courier");

        // The MD5 label and value appear only when the manifest carries one. Otherwise nothing
        // marks its absence.
        if (_manifest.ContentMd5 != null)
        {
            col.Item().PaddingTop(4).Text("Content MD5 (legacy intake systems only; not a verification primitive):")
                .FontSize(_template.FontSizeBody);
            col.Item().Text(_manifest.ContentMd5).FontSize(_template.FontSizeSmall).FontFamily("Courier");
        }

        // This closing statement prints regardless of which hashes were present.
        col.Item().PaddingTop(8).Text(
            "The conversation pages that follow this cover page were produced by WeltaVio from the " +
            "source device identified above. The full-file SHA-256 covering this entire document, " +
            "together with per-attachment hashes, is recorded on the Document Integrity Manifest page " +
            "and in the companion manifest.json file.").FontSize(_template.FontSizeSmall);
    }

    /// <summary>
    /// Writes "Label: value" at body size with 2 points of top padding. Null, empty or
    /// whitespace-only values print the placeholder, e.g. a Case Number of "  " renders "Case
    /// Number: (not specified)".
    /// </summary>
    private void Line(ColumnDescriptor col, string label, string value)
    {
        col.Item().PaddingTop(2)
            .Text($"{label}: {(string.IsNullOrWhiteSpace(value) ? NotSpecified : value)}")
            .FontSize(_template.FontSizeBody);
    }
}
