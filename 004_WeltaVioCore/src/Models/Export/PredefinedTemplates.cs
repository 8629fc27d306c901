/*
 * Supplies three built-in export templates: a phone-like personal style, a court-filing style with
 * Bates numbers and legal artifacts, and a dense print-archive style, plus a list of all three.
 * Each property is expression-bodied, so every read constructs a new ExportTemplate rather than
 * handing out a shared instance. Properties a preset omits keep ExportTemplate's own initial
 * values. Each preset carries a fixed Guid, so it can be recognised by Id even though every read
 * yields a different object.
 */
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

public static class PredefinedTemplates
{
    /// <summary>
    /// Personal preset with styled bubbles, profile photos, sender names, full reactions, inline
    /// replies and link previews, but no timestamps or deleted messages; the header shows
    /// conversation name and date range, and the footer shows page number of total.
    /// </summary>
    public static ExportTemplate Authentic => new()
    {
        Id = new Guid("00000000-0000-0000-0000-000000000001"),
        Name = "Authentic",
        Description = "Looks just like your iPhone",
        IsBuiltIn = true,
        Category = "Personal",

        FontSizeBody = 10,
        BubbleStyle = BubbleStyle.Styled,
        BubbleColorScheme = BubbleColorScheme.Authentic,
        ShowProfilePhotos = true,
        LayoutColumns = LayoutColumns.Single,
        MessageSpacing = MessageSpacing.Normal,
        ShowTimestamps = false,
        IncludeSenderNames = true,
        IncludeReactions = true,
        ReactionDetailLevel = ReactionDetailLevel.Full,
        IncludeInlineReplies = true,
        IncludeLinkPreviews = true,
        IncludeDeletedMessages = false,
        EmbedImageThumbnails = true,
        HeaderLeft = "{ConversationName}",
        HeaderRight = "{DateRange}",
        FooterLeft = "Exported from WeltaVio",
        FooterRight = "Page {PageNumber} of {TotalPages}"
    };

    /// <summary>
    /// Legal preset that turns on every evidentiary option set here: timestamps, delivery status,
    /// service badge, message index, deleted, edited and unsent messages, a hashed manifest,
    /// archival PDF, affidavit cover page, metadata CSV and full-resolution attachments. Reactions
    /// appear only as footnotes. Bates numbers use prefix SMG, start at 1 and have padding width 6.
    /// OutputFormatPdfA alone is not enough, because ExportRequest.PdfAEnabled also requires the
    /// request's PdfArchivalFormatEnabled gate.
    /// </summary>
    public static ExportTemplate LegalCourtFiling => new()
    {
        Id = new Guid("00000000-0000-0000-0000-000000000002"),
        Name = "Legal – Court Filing",
        Description = "Court-ready with Bates numbering",
        IsBuiltIn = true,
        Category = "Legal",

        ImageScale = 1.0,
        FontSizeBody = 8,
        BubbleStyle = BubbleStyle.Plain,
        BubbleColorScheme = BubbleColorScheme.InkSaving,
        ShowProfilePhotos = false,
        LayoutColumns = LayoutColumns.Single,
        MessageSpacing = MessageSpacing.Compact,

        ShowTimestamps = true,
        IncludeSenderNames = true,
        IncludeDeliveryStatus = true,
        IncludeServiceBadge = true,
        IncludeMessageIndex = true,
        IncludeReactions = true,
        ReactionDetailLevel = ReactionDetailLevel.Footnote,
        ReactionRenderMode = ReactionRenderMode.FootnoteOnly,
        LoadReactionDetails = true,
        IncludeInlineReplies = true,

        IncludeDeletedMessages = true,
        IncludeEditHistory = true,
        IncludeUnsentMessages = true,
        EmbedImageThumbnails = true,
        ShowAttachmentLocators = true,

        SummaryBlock = true,
        HeaderLeft = "{CaseName}",
        HeaderCenter = "{CaseNumber}",
        HeaderRight = "{DeviceName}",
        FooterLeft = "{AttorneyName} · {AttorneyBarNumber}",
        FooterCenter = "{ExportDate} · {ExhibitNumber}",
        FooterRight = "{BatesNumber}",
        IncludeDeviceProvenanceFooter = true,

        BatesNumbering = true,
        BatesPrefix = "SMG",
        BatesStartNumber = 1,
        BatesPaddingWidth = 6,

        ManifestMode = ManifestMode.ManifestWithHashes,
        IncludeAttachmentList = true,
        OutputFormatPdfA = true,
        IncludeAffidavitCoverPage = true,
        IncludeMetadataCsv = true,
        IncludeFullResAttachments = true
    };

    /// <summary>
    /// Paper-saving preset: Letter portrait with 0.75 margins on every side, body font size 8,
    /// compact ink-saving bubbles, timestamps and minimal reactions, with no photos, link previews,
    /// deleted messages or thumbnails. The right header and left footer are set to empty strings
    /// explicitly rather than left at their defaults.
    /// </summary>
    public static ExportTemplate CompactPrintArchive => new()
    {
        Id = new Guid("00000000-0000-0000-0000-000000000003"),
        Name = "Compact – Print & Archive",
        Description = "Dense single-column layout for paper-saving archives",
        IsBuiltIn = true,
        Category = "Professional",

        PageSize = PageSize.Letter,
        Orientation = Orientation.Portrait,
        MarginTop = 0.75m,
        MarginBottom = 0.75m,
        MarginLeft = 0.75m,
        MarginRight = 0.75m,
        FontSizeBody = 8,
        BubbleStyle = BubbleStyle.Compact,
        BubbleColorScheme = BubbleColorScheme.InkSaving,
        ShowProfilePhotos = false,
        LayoutColumns = LayoutColumns.Single,
        MessageSpacing = MessageSpacing.Compact,
        ShowTimestamps = true,
        IncludeSenderNames = true,
        IncludeReactions = true,
        ReactionDetailLevel = ReactionDetailLevel.Minimal,
        IncludeInlineReplies = true,
        IncludeLinkPreviews = false,
        IncludeDeletedMessages = false,
        EmbedImageThumbnails = false,
        HeaderLeft = "{ConversationName}",
        HeaderRight = "",
        FooterLeft = "",
        FooterRight = "Page {PageNumber} of {TotalPages}"
    };

    /// <summary>
    /// Rebuilt on every read from the three getters, in Authentic, LegalCourtFiling,
    /// CompactPrintArchive order, so each call returns a new list of new template objects.
    /// </summary>
    public static IReadOnlyList<ExportTemplate> All =>
    [
        Authentic,
        LegalCourtFiling,
        CompactPrintArchive
    ];
}
