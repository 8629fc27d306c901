/*
 * Holds the fixed wording of the citation-scheme disclosure as string constants, plus a table
 * pairing numeric tapback codes with their labels. There are no methods or state: a renderer reads
 * the members directly and chooses their order and layout. Each heading constant is followed by
 * the body text that belongs under it. The wording states rules for paragraph numbers, reaction
 * sub-locators and removals, and the rendered pages are expected to be consistent with those
 * rules.
 */
namespace WeltaVio.Export.Documents;

/// <summary>
/// Canonical text for the export's citation-scheme disclosure. Each constant is one
/// heading, paragraph or table element.
/// </summary>
public static class CitationSchemeDocumentation
{
    public const string SectionTitle = "Citation Scheme";

    /// <summary>
    /// Opening text under SectionTitle. It states why stable identifiers exist: so filings can cite
    /// messages and reactions directly.
    /// </summary>
    public const string Preamble =
        "This export uses a forensic citation scheme so that each message and each individual reaction " +
        "to a message has a stable, human-referenceable identifier. The scheme is described below so " +
        "that pleadings and filings can cite this document directly without supplementary expert " +
        "testimony.";

    public const string ParagraphIndexHeading = "Paragraph Index (#N)";

    /// <summary>
    /// Promises numbering from 1, one step per message, across the whole export without restarting
    /// per conversation. Changed source data needs a new export to renumber.
    /// </summary>
    public const string ParagraphIndexBody =
        "Every message in this export is assigned a sequential paragraph number shown in the left margin " +
        "as \"#N\", where N begins at 1 on the first message and increments by one for each subsequent " +
        "message, in the order they appear in the document. The paragraph index is stable for a given " +
        "export: it does not skip numbers, does not restart per conversation, and does not renumber if a " +
        "message is later added or removed from the source data (a new export is required to reflect such " +
        "changes).";

    /// <summary>
    /// The heading shows the pilcrow form "¶N.rM", while the paragraph index heading above uses
    /// "#N".
    /// </summary>
    public const string SubLocatorHeading = "Reaction Sub-Locator (¶N.rM)";

    /// <summary>
    /// Example of the stated rule: message #12 with two reactions, one of them later removed,
    /// yields ¶12.r1 and ¶12.r2, then ¶12.r3 for the removal. No value is ever reused.
    /// </summary>
    public const string SubLocatorBody =
        "Reactions (tapbacks) to a message are cited as \"¶N.rM\", where N is the paragraph index of " +
        "the message being reacted to and M is a 1-indexed counter of reactions on that message in the " +
        "order they were recorded by the device. The counter M is strictly monotonic: if a reaction is " +
        "later removed, a new paragraph documenting the removal is emitted (see \"Removal Notation\" " +
        "below) and M continues to advance from its last value. M never collapses, never reuses an " +
        "earlier value, and never renumbers — this preserves a complete audit trail of the reaction history.";

    public const string VocabularyHeading = "Reaction Vocabulary";

    /// <summary>
    /// Ends in a colon, leading into VocabularyRows, whose six pairs run from code 2000 "Loved" to
    /// 2005 "Questioned".
    /// </summary>
    public const string VocabularyIntro =
        "Reactions use the six standard tapback labels defined by iOS. Each label corresponds to a " +
        "specific numeric \"AssociatedMessageType\" code stored in the source database. The mapping is:";

    /// <summary>
    /// The "AssociatedMessageType" codes treated as one of the six standard tapback labels.
    /// </summary>
    public static readonly IReadOnlyList<(int Code, string Label)> VocabularyRows = new (int Code, string Label)[]
    {
        (2000, "Loved"),
        (2001, "Liked"),
        (2002, "Disliked"),
        (2003, "Laughed"),
        (2004, "Emphasized"),
        (2005, "Questioned"),
    };

    public const string CustomEmojiHeading = "Custom Emoji Notation";

    /// <summary>
    /// Composed emoji list every codepoint in order, separated by spaces, so a sequence joined by
    /// zero-width joiners or carrying a skin-tone modifier can be rebuilt from the text alone.
    /// </summary>
    public const string CustomEmojiBody =
        "When a reaction uses a custom emoji rather than one of the six standard labels above, it is " +
        "recorded in the form \"<glyph> (U+XXXX — Unicode name)\". The glyph is rendered as it appears " +
        "on the device. The \"U+XXXX\" notation is the Unicode codepoint in hexadecimal. The Unicode " +
        "name is the official character name assigned by the Unicode Consortium. For composed emoji — " +
        "such as zero-width-joiner sequences (e.g., family or profession emoji) or skin-tone modified " +
        "glyphs — all constituent codepoints are listed in order, space-separated, so the original " +
        "sequence can be reconstructed exactly.";

    public const string StickerHeading = "Sticker Notation";

    /// <summary>
    /// The short descriptor carries only the first 8 of the 64 hex characters of the SHA-256. The
    /// full hash is in the attachment entries and can be recomputed from the file in "media/".
    /// </summary>
    public const string StickerBody =
        "Sticker reactions are recorded as an inline 24-pixel thumbnail followed by a short textual " +
        "descriptor: the first eight hexadecimal characters of the sticker image file's SHA-256 hash, " +
        "the original filename, and the image's pixel dimensions. The full 64-character SHA-256 hash " +
        "is recorded in the per-attachment entry in this manifest (under \"Attachment Hashes\") and is " +
        "also reproducible by hashing the full-resolution image file, which is preserved alongside the " +
        "PDF in the \"media/\" folder of the export archive.";

    public const string RemovalHeading = "Removal Notation";

    /// <summary>
    /// A removal is its own paragraph with its own sub-locator and UTC timestamp, never a deletion
    /// of the earlier reaction line. This is the case illustrated in the sub-locator example above.
    /// </summary>
    public const string RemovalBody =
        "When a reaction is removed (un-reacted) by the original reactor, the removal event is emitted " +
        "as its own paragraph with its own ¶N.rM citation and its own UTC timestamp — it is never " +
        "silently subtracted from the preceding reaction. This preserves a complete audit trail of " +
        "additions and removals, which is required for spoliation analysis: the presence and subsequent " +
        "removal of a reaction is itself evidence, and cannot be determined after the fact if removals " +
        "are not recorded.";
}
