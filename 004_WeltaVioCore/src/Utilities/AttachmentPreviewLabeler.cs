using System;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Builds count-aware plaintext placeholders for attachment-only chat messages.
/// While attachments are still being stored, a message whose body is
/// a lone U+FFFC glyph flows unchanged into
/// the observation sink, the durable message table, and the FTS firehose. Searching
/// "Attachment", "Attachment: ", or "1 Attachment" then bucket-matches the shared prefix, which
/// content-type stamping alone cannot fix. This formats the emit-time fallback the
/// chat query projects on read: type buckets with plural forms.
/// </summary>
public static class AttachmentPreviewLabeler
{
    /// <summary>Anchor for bucket-style searches across every attachment message.</summary>
    public const string Prefix = "Attachment: ";

    /// <summary>Object-replacement glyph; scrubbed from persisted placeholder bodies.</summary>
    public const char ObjectReplacementCharacter = '\uFFFC';

    /// <summary>Canonical generic attachment kind.</summary>
    public const string TypeGeneric = "generic";

    /// <summary>Canonical image attachment kind.</summary>
    public const string TypeImage = "image";

    /// <summary>Canonical video attachment kind.</summary>
    public const string TypeVideo = "video";

    /// <summary>Canonical audio/voice attachment kind.</summary>
    public const string TypeAudio = "audio";

    /// <summary>Canonical sticker attachment kind.</summary>
    public const string TypeSticker = "sticker";

    /// <summary>Canonical contact-card attachment kind.</summary>
    public const string TypeVcard = "vcard";

    /// <summary>Canonical location attachment kind.</summary>
    public const string TypeLocation = "location";

    /// <summary>Canonical generic document attachment kind.</summary>
    public const string TypeDocument = "document";

    /// <summary>Canonical mixed-attachment kind.</summary>
    public const string TypeMixed = "mixed";

    /// <summary>
    /// Builds the persisted bucket label for a closed attachment set, e.g.
    /// "Attachment: 3 Photos", "Attachment: 1 Audio Message". Per-kind nouns with proper plural
    /// forms (Photo/Photos, Audio Message, Contact/Contacts) prevent query tokenization from
    /// bridging an awkward "N Kind" so a lone kind token no longer reaches every label under
    /// prefix-agnostic semantic retrieval. Unknown or multiple kinds fall back to
    /// "Attachment"/"Attachments" nouns; callers store a single kind or <see cref="TypeMixed" />.
    /// Blank or null <paramref name="attachmentType" /> behaves as generic.
    /// </summary>
    /// <param name="attachmentType">Canonical kind or null/empty for unknown.</param>
    /// <param name="count">Attachment count (clamped to at least 1).</param>
    public static string BuildLabel(
        string attachmentType,
        int count)
    {
        // Counts of zero or below are clamped to 1, so a label never reads "0 Photos" or shows a
        // negative number; count -3 with a generic kind gives "Attachment: 1 Attachment".
        var normalizedCount = count < 1 ? 1 : count;

        // Example: ("image", 3) gives "Attachment: 3 Photos"; ("mixed", 2) gives "Attachment: 2
        // Attachments".
        return Prefix + Noun(attachmentType, normalizedCount);
    }

    /// <summary>
    /// Returns the count+noun without the "Attachment: " wrapper.
    /// Display consumers use this upstream of their own wrapper to avoid redundant
    /// "Attachment: Attachment: N Nouns" stacking.
    /// </summary>
    public static string Noun(
        string attachmentType,
        int count)
    {
        // Clamped here as well because display callers reach Noun directly, without going through
        // BuildLabel.
        var normalizedCount = count < 1 ? 1 : count;

        var (single, plural) = NounForms(attachmentType);
        // The singular form is used only when the clamped count is exactly 1: ("video", 2) gives
        // "2 Videos", and ("video", 0) gives "1 Video".
        return $"{normalizedCount} {(normalizedCount == 1 ? single : plural)}";
    }

    private static (string Single, string Plural) NounForms(string attachmentType)
    {
        // Trimming and lowercasing let " Image " match "image". A null kind stays null through ?.
        // and takes the default arm, as do blank, unknown and "mixed" kinds.
        var normalized = attachmentType?.Trim().ToLowerInvariant();
        return normalized switch
        {
            TypeImage => ("Photo", "Photos"),
            TypeVideo => ("Video", "Videos"),
            TypeAudio => ("Audio Message", "Audio Messages"),
            TypeSticker => ("Sticker", "Stickers"),
            TypeVcard => ("Contact", "Contacts"),
            TypeLocation => ("Location", "Locations"),
            TypeDocument => ("Document", "Documents"),
            _ => ("Attachment", "Attachments"),
        };
    }

    /// <summary>
    /// Strips line breaks and object-replacement glyphs from a
    /// preview string. Display-time scrub layers use
    /// <see cref="AttachmentPreviewLabeler.Prefix" /> and
    /// <see cref="AttachmentPreviewLabeler.ObjectReplacementCharacter" /> to match the
    /// backend contract.
    /// </summary>
    public static string SanitizePreview(string raw)
    {
        // Null and empty input both return an empty string, so IsPlaceholderOnly treats them as
        // placeholder-only.
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        return raw
            .Replace("\r\n", " ")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace(ObjectReplacementCharacter.ToString(), string.Empty)
            .Trim();
    }

    /// <summary>
    /// True when the post-sanitize preview has no user-legible text (nothing left after removing
    /// U+FFFC), i.e. the attachment-only pattern described in the class summary. Callers decide whether
    /// to substitute BuildLabel or their own wording.
    /// </summary>
    public static bool IsPlaceholderOnly(string content) =>
        SanitizePreview(content).Length == 0;
}
