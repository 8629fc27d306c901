namespace WeltaVio.Core.Data;

/// <summary>
/// SQL fragment builders for the attachment-preview parsing that lets
/// the bubble preview pane show "Photo" / "3 Audio Messages" in place
/// of "[No content]" for media-only messages.
/// </summary>
/// <remarks>
/// SQLite's JSON1 module owns the parsing work — every fragment
/// returned here is a fixed-shape SQL string that walks
/// <c>json_each</c> over the preview column without deserialising
/// the JSON in the engine. Callers pass the alias of the bound
/// message table (usually <c>m</c>) and embed the result inside a
/// larger projection.
/// </remarks>
public static class AttachmentPreviewSql
{
    /// <summary>
    /// SQL expression for the message body with U+FFFC (object
    /// replacement) characters stripped and surrounding whitespace
    /// trimmed. Returns <c>''</c> for a NULL column.
    /// </summary>
    /// <param name="alias">Alias of the bound message table (typically <c>m</c>).</param>
    public static string StrippedContentExpression(string alias)
    {
        // CHAR(65532) is U+FFFC. A body made only of these placeholders and whitespace trims to
        // '', so the preview moves on to the attachment branches.
        return $"TRIM(REPLACE(COALESCE({alias}.Content, ''), CHAR(65532), ''))";
    }

    /// <summary>
    /// SQL expression that classifies an attachment-only message's
    /// dominant type: the single type shared by every entry of the
    /// preview array, or <c>mixed</c> when the array spans more than
    /// one type.
    /// </summary>
    /// <param name="alias">Alias of the bound message table (typically <c>m</c>).</param>
    public static string DistinctTypeExpression(string alias)
    {
        // If the column is not valid JSON or not an array, the WHERE filter leaves no rows. COUNT
        // is then 0, so the result is 'mixed' and the label uses the generic wording.
        return $"""
            (
                    SELECT CASE WHEN COUNT(DISTINCT json_extract(att.value, '$.Type')) = 1
                                THEN MIN(json_extract(att.value, '$.Type'))
                                ELSE 'mixed'
                           END
                    FROM json_each({alias}.AttachmentPreview) AS att
                    WHERE json_valid({alias}.AttachmentPreview)
                      AND json_type({alias}.AttachmentPreview) = 'array'
                )
            """;
    }

    /// <summary>
    /// SQL expression that produces the readable media-only label —
    /// e.g. <c>'Attachment: 3 Audio Messages'</c>, <c>'Attachment: 1 Photo'</c>
    /// — from the dominant-type expression and the message's
    /// AttachmentCount column, with a generic singular/plural fallback
    /// when the type is unknown or mixed.
    /// </summary>
    /// <param name="alias">Alias of the bound message table (typically <c>m</c>).</param>
    public static string AttachmentLabelExpression(string alias)
    {
        // A NULL, zero or negative count is raised to 1. This text is repeated inline in every
        // CASE arm, so SQLite evaluates it several times.
        var count = $"MAX(COALESCE({alias}.AttachmentCount, 1), 1)";
        var distinctType = DistinctTypeExpression(alias);

        // The alias is interpolated straight into SQL, so it must be a known table alias and never
        // user input.
        return $"""
            (
                        'Attachment: ' || {count} || ' ' ||
                        CASE {distinctType}
                            WHEN 'image'    THEN CASE WHEN {count} = 1 THEN 'Photo'         ELSE 'Photos'         END
                            WHEN 'video'    THEN CASE WHEN {count} = 1 THEN 'Video'         ELSE 'Videos'         END
                            WHEN 'audio'    THEN CASE WHEN {count} = 1 THEN 'Audio Message' ELSE 'Audio Messages' END
                            WHEN 'sticker'  THEN CASE WHEN {count} = 1 THEN 'Sticker'       ELSE 'Stickers'       END
                            WHEN 'vcard'    THEN CASE WHEN {count} = 1 THEN 'Contact'       ELSE 'Contacts'       END
                            WHEN 'location' THEN CASE WHEN {count} = 1 THEN 'Location'      ELSE 'Locations'      END
                            WHEN 'document' THEN CASE WHEN {count} = 1 THEN 'Document'      ELSE 'Documents'      END
                            ELSE CASE WHEN {count} = 1 THEN 'Attachment' ELSE 'Attachments' END
                        END
                    )
            """;
    }

    /// <summary>
    /// Full per-row preview projection: the optional group-event
    /// branch first, then the stripped-content branch, then the
    /// audio-message label, then the dominant-type attachment label,
    /// then the fallback string.
    /// </summary>
    /// <param name="alias">Alias of the bound message table (typically <c>m</c>).</param>
    /// <param name="includeGroupEventBranch">
    /// When <c>true</c>, messages with <c>MessageType = 1</c> render as
    /// <c>[Group event]</c> ahead of the stripped-content branch.
    /// </param>
    /// <param name="fallback">
    /// Text for the trailing <c>ELSE</c> branch, emitted as a quoted
    /// SQL string literal.
    /// </param>
    public static string PreviewCaseExpression(
        string alias,
        bool includeGroupEventBranch = true,
        string? fallback = "[No content]")
    {
        var stripped = StrippedContentExpression(alias);
        // The empty string leaves a blank line inside the CASE, which SQL ignores.
        var groupEventBranch = includeGroupEventBranch
            ? $"WHEN {alias}.MessageType = 1 THEN '[Group event]'"
            : string.Empty;
        // Single quotes are doubled for the SQL literal. A null fallback yields an empty literal,
        // ''.
        var fallbackLiteral = fallback?.Replace("'", "''");

        // Branch order decides precedence. A group event wins even over non-empty text, and the
        // IsAudioMessage flag is checked before the attachment count, so it gives a fixed label
        // even when the count is 0.
        return $"""
            CASE
                            {groupEventBranch}
                            WHEN {stripped} != '' THEN {stripped}
                            WHEN {alias}.IsAudioMessage = 1 THEN 'Attachment: 1 Audio Message'
                            WHEN COALESCE({alias}.AttachmentCount, 0) > 0 THEN {AttachmentLabelExpression(alias)}
                            ELSE '{fallbackLiteral}'
                        END
            """;
    }
}
