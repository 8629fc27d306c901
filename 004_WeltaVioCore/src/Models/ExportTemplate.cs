using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models;

/// <summary>
/// Represents an export/generation template containing all rendering options
/// and layout configurations for chat exports.
/// </summary>
public class ExportTemplate
{
    /// <summary>
    /// Unique identifier for this template.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Human-readable template name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Detailed description of the template's purpose and use case.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Indicates whether this is a built-in template that cannot be modified or deleted.
    /// </summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Timestamp when the template was created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp of the last modification to the template.
    /// </summary>
    public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Category for grouping and filtering templates (e.g., "Staff", "User", "Legal").
    /// </summary>
    public string Category { get; set; } = string.Empty;

    // ========== Page Settings ==========

    /// <summary>
    /// Page size configuration (e.g., A4, Letter).
    /// </summary>
    public PageSize PageSize { get; set; } = PageSize.A4;

    /// <summary>
    /// Page orientation (Portrait or Landscape).
    /// </summary>
    public Orientation Orientation { get; set; } = Orientation.Portrait;

    /// <summary>
    /// Top margin in user-selectable units (inches or millimeters).
    /// Default: 1.0.
    /// </summary>
    public decimal MarginTop { get; set; } = 1.0m;

    /// <summary>
    /// Bottom margin in user-selectable units (inches or millimeters).
    /// Default: 1.0.
    /// </summary>
    public decimal MarginBottom { get; set; } = 1.0m;

    /// <summary>
    /// Left margin in user-selectable units (inches or millimeters).
    /// Default: 1.0.
    /// </summary>
    public decimal MarginLeft { get; set; } = 1.0m;

    /// <summary>
    /// Right margin in user-selectable units (inches or millimeters).
    /// Default: 1.0.
    /// </summary>
    public decimal MarginRight { get; set; } = 1.0m;

    // ========== Font Settings ==========

    /// <summary>
    /// Base font size in points for message body text.
    /// Default: 10pt.
    /// </summary>
    public int FontSizeBody { get; set; } = 10;

    /// <summary>
    /// Font size for header and footer text in points.
    /// Calculated as <see cref="FontSizeBody"/> - 2 with a minimum of 5pt.
    /// </summary>
    public int FontSizeSmall => Math.Max(5, FontSizeBody - 2);

    // ========== Bubble & Avatar Display ==========

    /// <summary>
    /// Visual style of message bubbles.
    /// </summary>
    public BubbleStyle BubbleStyle { get; set; } = BubbleStyle.Classic;

    /// <summary>
    /// Color scheme for message bubbles (especially sent vs received).
    /// </summary>
    public BubbleColorScheme BubbleColorScheme { get; set; } = BubbleColorScheme.BlueGray;

    /// <summary>
    /// Whether to display contact profile photos (from iOS Contacts).
    /// </summary>
    public bool ShowProfilePhotos { get; set; } = false;

    /// <summary>
    /// Whether to display avatar initials as fallback when profile photos are unavailable.
    /// </summary>
    public bool ShowAvatarInitials { get; set; } = true;

    /// <summary>
    /// Vertical spacing between consecutive messages.
    /// </summary>
    public MessageSpacing MessageSpacing { get; set; } = MessageSpacing.Normal;

    // ========== Layout & Timestamps ==========

    /// <summary>
    /// Column layout configuration for message positioning.
    /// Affects how sender and recipient messages are horizontally aligned.
    /// </summary>
    public LayoutColumns LayoutColumns { get; set; } = LayoutColumns.Dual;

    /// <summary>
    /// Visual style of date/time headers separating message groups.
    /// </summary>
    public DateHeaderStyle DateHeaderStyle { get; set; } = DateHeaderStyle.Subtle;

    /// <summary>
    /// Whether to display timestamps on individual messages.
    /// </summary>
    public bool ShowTimestamps { get; set; } = true;

    // ========== Sender & Contact Display ==========

    /// <summary>
    /// Whether to include sender names on received (incoming) messages.
    /// </summary>
    public bool IncludeSenderNames { get; set; } = true;

    /// <summary>
    /// How often sender names are displayed within a conversation thread.
    /// </summary>
    public SenderNameFrequency SenderNameFrequency { get; set; } = SenderNameFrequency.FirstInRun;

    /// <summary>
    /// Whether to include delivery status indicators (e.g., "Delivered", "Read", "Failed") on sent iMessage bubbles.
    /// </summary>
    public bool IncludeDeliveryStatus { get; set; } = false;

    /// <summary>
    /// Whether to display the iMessage / SMS / RCS service badge on individual bubbles.
    /// (Distinct from <see cref="LabelThreadsByService"/>, which controls split-duplicate
    /// per-service conversation naming.)
    /// </summary>
    public bool IncludeServiceBadge { get; set; } = false;

    /// <summary>
    /// Whether to number every displayed message sequentially ("#1, #2, #3...") across the export.
    /// </summary>
    public bool IncludeMessageIndex { get; set; } = false;

    // ========== Message Content ==========

    /// <summary>
    /// Whether to include emoji reactions/tapbacks on messages.
    /// </summary>
    public bool IncludeReactions { get; set; } = true;

    /// <summary>
    /// How to render reactions/tapbacks in the PDF/preview.
    /// <see cref="ReactionRenderMode.InlineDetail"/> renders a full-width row under the message
    /// listing who reacted with what emoji (Messages.app-style); <see cref="ReactionRenderMode.BadgeCount"/>
    /// renders tight count badges only (legacy).
    /// </summary>
    public ReactionRenderMode ReactionRenderMode { get; set; } = ReactionRenderMode.InlineDetail;

    /// <summary>
    /// On-demand hydration for InlineDetail reactions: when true, reacted-on messages not yet
    /// in the snapshot are fetched from the master database (bounded). No effect on BadgeCount.
    /// </summary>
    public bool LoadReactionDetails { get; set; } = false;

    /// <summary>
    /// How reactions are displayed when <see cref="IncludeReactions"/> is enabled.
    /// </summary>
    public ReactionDetailLevel ReactionDetailLevel { get; set; } = ReactionDetailLevel.Compact;

    /// <summary>
    /// Whether to include inline reply quote snippets (the replied-to message rendered above
    /// the reaction bubble). Distinct from the standalone <see cref="MessageType.Reply"/>
    /// thread message type.
    /// </summary>
    public bool IncludeInlineReplies { get; set; } = true;

    /// <summary>
    /// Whether to include link preview metadata (title, description, URL domain) as small cards.
    /// </summary>
    public bool IncludeLinkPreviews { get; set; } = false;

    /// <summary>
    /// Whether to include the full link URL alongside preview cards (when <see cref="IncludeLinkPreviews"/> is enabled).
    /// </summary>
    public bool IncludeLinkPreviewUrl { get; set; } = false;

    /// <summary>
    /// Whether to include messages detected as deleted from the device database.
    /// Deleted messages are shown with a "Deleted" badge.
    /// </summary>
    public bool IncludeDeletedMessages { get; set; } = false;

    /// <summary>
    /// Whether to include the edit history for messages that were edited after sending on iOS.
    /// Messages with edits show the original text crossed out and updated with edit timestamps.
    /// Uses the MessageEdits table from iOS 16+ chat.db.
    /// </summary>
    public bool IncludeEditHistory { get; set; } = false;

    /// <summary>
    /// Whether to include messages that were unsent within the 2-minute undo window.
    /// Unsent messages are shown with an "Unsent" badge.
    /// Detected via _oslastmodified > dateRetracted.
    /// </summary>
    public bool IncludeUnsentMessages { get; set; } = false;

    /// <summary>
    /// Whether to embed image attachment thumbnails inline in the exported pages.
    /// </summary>
    public bool EmbedImageThumbnails { get; set; } = false;

    /// <summary>
    /// Whether to include literal @iMessageNN.Mmmm attachment locator strings in the FTS index
    /// so they can be found by full-text and regex search.
    /// </summary>
    public bool ShowAttachmentLocators { get; set; } = false;

    // ========== Image Scale (per-template override) ==========

    /// <summary>
    /// Overrides the global <see cref="AppPreferences.ImageScale"/> for this template when set.
    /// <c>null</c> = inherit the global preference (factory defaults reproduce the original visuals).
    /// Global setting remains the fallback; see <c>EffectiveImageScale(preferences)</c> in the
    /// web-ui display-settings service (effective = template override ?? preferences.ImageScale ?? 1.0).
    /// </summary>
    public double? ImageScale { get; set; }

    // ========== Legal & Case Summary ==========

    /// <summary>
    /// Whether to include an export summary block (message count, date range, participants)
    /// at the top of the export.
    /// </summary>
    public bool SummaryBlock { get; set; } = false;

    // ========== Header & Footer ==========

    /// <summary>
    /// Whether to display a header on each page.
    /// </summary>
    public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Left section of header text (supports token placeholders like {PageNumber}, {DateRange}).
    /// </summary>
    public string HeaderLeft { get; set; } = "{ConversationName}";

    /// <summary>
    /// Center section of header text.
    /// </summary>
    public string HeaderCenter { get; set; } = string.Empty;

    /// <summary>
    /// Right section of header text.
    /// </summary>
    public string HeaderRight { get; set; } = "{DateRange}";

    /// <summary>
    /// Whether to draw a divider line below the header.
    /// </summary>
    public bool ShowHeaderDivider { get; set; } = true;

    /// <summary>
    /// Whether to display a footer on each page.
    /// </summary>
    public bool ShowFooter { get; set; } = true;

    /// <summary>
    /// Left section of footer text.
    /// </summary>
    public string FooterLeft { get; set; } = "Exported from WeltaVio";

    /// <summary>
    /// Center section of footer text.
    /// </summary>
    public string FooterCenter { get; set; } = string.Empty;

    /// <summary>
    /// Right section of footer text (supports page number tokens).
    /// </summary>
    public string FooterRight { get; set; } = "Page {PageNumber} of {TotalPages}";

    /// <summary>
    /// Whether to draw a divider line above the footer.
    /// </summary>
    public bool ShowFooterDivider { get; set; } = true;

    /// <summary>
    /// Font size in points for header and footer text.
    /// </summary>
    public int HeaderFooterFontSize { get; set; } = 8;

    /// <summary>
    /// Whether to include device-level provenance footer on each page.
    /// Shows: instance vendor label, device serial, OS version (ProductVersion),
    /// backup PLIST hash, and schema version (user_version).
    /// </summary>
    public bool IncludeDeviceProvenanceFooter { get; set; } = false;

    // ========== Bates Numbering ==========

    /// <summary>
    /// Whether to apply Bates numbering to each exported page.
    /// </summary>
    public bool BatesNumbering { get; set; } = false;

    /// <summary>
    /// Prefix applied to each Bates number (e.g., "SMG").
    /// </summary>
    public string BatesPrefix { get; set; } = "SMG";

    /// <summary>
    /// First Bates number in the sequence.
    /// </summary>
    public int BatesStartNumber { get; set; } = 1;

    /// <summary>
    /// Zero-padding width for the numeric portion of the Bates number.
    /// </summary>
    public int BatesPaddingWidth { get; set; } = 6;

    /// <summary>
    /// Where the Bates number is placed on each page.
    /// </summary>
    public BatesPlacement BatesPlacement { get; set; } = BatesPlacement.FooterRight;

    /// <summary>
    /// Separator character between prefix and number in the Bates stamp.
    /// </summary>
    public BatesSeparator BatesSeparator { get; set; } = BatesSeparator.Hyphen;

    // ========== Legal Cover Page ==========

    /// <summary>
    /// Whether to prepend an affidavit cover page with metadata summary,
    /// attorney declaration, and hash verification block.
    /// </summary>
    public bool IncludeAffidavitCoverPage { get; set; } = false;

    // ========== Legal Attachment Manifest ==========

    /// <summary>
    /// Whether the legal bundle includes a manifest of attachments cited in the PDF,
    /// with Bates numbers linking each attachment to its referring message.
    /// </summary>
    public bool IncludeAttachmentList { get; set; } = false;

    // ========== Output Format ==========

    /// <summary>
    /// Whether to output the export as a PDF/A-3 compliant archival PDF.
    /// </summary>
    public bool OutputFormatPdfA { get; set; } = false;

    // ========== Metadata CSV ==========

    /// <summary>
    /// Whether to include a CSV metadata export alongside the PDF,
    /// listing message GUIDs, timestamps, senders, and attachment associations.
    /// </summary>
    public bool IncludeMetadataCsv { get; set; } = false;

    // ========== Full-Resolution Attachments ==========

    /// <summary>
    /// Whether to copy original full-resolution attachment files into the export bundle,
    /// organized by conversation with Bates-numbered filenames.
    /// </summary>
    public bool IncludeFullResAttachments { get; set; } = false;

    // ========== Manifest ==========

    /// <summary>
    /// JSON manifest configuration mode controlling attachment provenance metadata output.
    /// </summary>
    public ManifestMode ManifestMode { get; set; } = ManifestMode.None;

    // ========== Case Information ==========

    /// <summary>
    /// Name of the legal case or matter for which this export is generated.
    /// </summary>
    public string CaseName { get; set; } = string.Empty;

    /// <summary>
    /// Case or matter number for docket/file reference.
    /// </summary>
    public string CaseNumber { get; set; } = string.Empty;

    /// <summary>
    /// Name of the attorney or firm responsible for the export.
    /// </summary>
    public string AttorneyName { get; set; } = string.Empty;

    /// <summary>
    /// Attorney bar number or registration identifier.
    /// </summary>
    public string AttorneyBarNumber { get; set; } = string.Empty;

    /// <summary>
    /// Jurisdiction or court where the case is filed.
    /// </summary>
    public string Jurisdiction { get; set; } = string.Empty;

    /// <summary>
    /// Create a shallow copy of this template (all values, including the ID, are copied).
    /// </summary>
    public ExportTemplate ShallowCopy()
    {
        // MemberwiseClone copies the Id as well, so callers that need a distinct template must
        // assign a new Id themselves.
        ExportTemplate copy = (ExportTemplate)MemberwiseClone();
        return copy;
    }

    /// <summary>
    /// Generate a hash of all rendering settings (excludes Id, Name, Description, Timestamps).
    /// Used to detect if template has unsaved changes.
    /// </summary>
    public string GetSettingsHash()
    {
        // The fields are joined with '|' in a fixed order; reordering, inserting or removing an
        // entry changes every stored hash, so saved templates would all appear modified.
        var settings = new StringBuilder();
        settings.Append(PageSize).Append('|');
        settings.Append(Orientation).Append('|');
        // Decimal values append with the current culture, so a culture that uses a comma decimal
        // separator produces a different hash for the same margins.
        settings.Append(MarginTop).Append('|');
        settings.Append(MarginBottom).Append('|');
        settings.Append(MarginLeft).Append('|');
        settings.Append(MarginRight).Append('|');
        // FontSizeSmall is left out because it is derived from FontSizeBody.
        settings.Append(FontSizeBody).Append('|');
        settings.Append(BubbleStyle).Append('|');
        settings.Append(BubbleColorScheme).Append('|');
        settings.Append(ShowProfilePhotos).Append('|');
        settings.Append(ShowAvatarInitials).Append('|');
        settings.Append(MessageSpacing).Append('|');
        settings.Append(LayoutColumns).Append('|');
        settings.Append(DateHeaderStyle).Append('|');
        settings.Append(ShowTimestamps).Append('|');
        settings.Append(IncludeSenderNames).Append('|');
        settings.Append(SenderNameFrequency).Append('|');
        settings.Append(IncludeDeliveryStatus).Append('|');
        settings.Append(IncludeServiceBadge).Append('|');
        settings.Append(IncludeMessageIndex).Append('|');
        settings.Append(IncludeReactions).Append('|');
        settings.Append(ReactionDetailLevel).Append('|');
        settings.Append(IncludeInlineReplies).Append('|');
        settings.Append(IncludeLinkPreviews).Append('|');
        settings.Append(IncludeLinkPreviewUrl).Append('|');
        settings.Append(IncludeDeletedMessages).Append('|');
        settings.Append(IncludeEditHistory).Append('|');
        // Decimals and bools are rendered with their default ToString, for example "True" and
        // "1.0".
        settings.Append(IncludeUnsentMessages).Append('|');
        settings.Append(EmbedImageThumbnails).Append('|');
        settings.Append(ShowAttachmentLocators).Append('|');
        settings.Append(SummaryBlock).Append('|');
        settings.Append(ShowHeader).Append('|');
        // Free-text fields are appended raw, so a '|' inside them can make two different settings
        // produce the same joined string.
        settings.Append(HeaderLeft).Append('|');
        settings.Append(HeaderCenter).Append('|');
        settings.Append(HeaderRight).Append('|');
        settings.Append(ShowHeaderDivider).Append('|');
        settings.Append(ShowFooter).Append('|');
        settings.Append(FooterLeft).Append('|');
        settings.Append(FooterCenter).Append('|');
        settings.Append(FooterRight).Append('|');
        settings.Append(ShowFooterDivider).Append('|');
        settings.Append(HeaderFooterFontSize).Append('|');
        settings.Append(IncludeDeviceProvenanceFooter).Append('|');
        settings.Append(BatesNumbering).Append('|');
        settings.Append(BatesPrefix).Append('|');
        settings.Append(BatesStartNumber).Append('|');
        settings.Append(BatesPaddingWidth).Append('|');
        settings.Append(BatesPlacement).Append('|');
        settings.Append(BatesSeparator).Append('|');
        settings.Append(IncludeAttachmentList).Append('|');
        settings.Append(OutputFormatPdfA).Append('|');
        settings.Append(IncludeAffidavitCoverPage).Append('|');
        settings.Append(IncludeMetadataCsv).Append('|');
        settings.Append(IncludeFullResAttachments).Append('|');
        settings.Append(ManifestMode).Append('|');
        settings.Append(CaseName).Append('|');
        settings.Append(CaseNumber).Append('|');
        settings.Append(AttorneyName).Append('|');
        settings.Append(AttorneyBarNumber).Append('|');
        settings.Append(Jurisdiction).Append('|');
        // Fields added later are appended at the end, which keeps the hashes of older fields in
        // the same positions.
        settings.Append(ReactionRenderMode).Append('|');
        settings.Append(LoadReactionDetails).Append('|');
        // Invariant culture keeps the hash stable across server locales; null becomes "inherit",
        // so an unset scale hashes differently from an explicit 1.0.
        settings.Append(ImageScale?.ToString(CultureInfo.InvariantCulture) ?? "inherit");
        // The result is 64 uppercase hex characters from SHA-256 over the UTF-8 bytes of the
        // joined settings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.ToString())));
    }
}
