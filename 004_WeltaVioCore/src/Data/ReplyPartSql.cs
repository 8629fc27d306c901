namespace WeltaVio.Core.Data;

/// <summary>
/// SQL expressions for decoding a colon-delimited reply part-index string. The string is
/// expected in the shape <c>"index:length:kind"</c> (e.g. <c>"0:3:1"</c>): the leading part
/// index, a length component, and a final part-kind code where <c>1</c> marks an attachment.
/// </summary>
/// <remarks>
/// <para>
/// These expressions are embedded in queries, so the math lives here once. In SQLite,
/// <c>instr(x, ':')</c> is the first delimiter's offset (1-based; 0 when absent), and an
/// attachment part ends in <c>...:1</c>.
/// </para>
/// </remarks>
public static class ReplyPartSql
{
    /// <summary>
    /// SQL expression for the leading part index, or NULL when the string has no usable
    /// leading delimited element (nothing before the first delimiter, a negative value, or
    /// no delimiter at all).
    /// </summary>
    public static string PartIndex(string column) => $"""
(
        CASE WHEN {column} IS NOT NULL AND instr({column}, ':') > 1
                  AND CAST(substr({column}, 1, instr({column}, ':') - 1) AS INTEGER) >= 0
             THEN CAST(substr({column}, 1, instr({column}, ':') - 1) AS INTEGER)
        END
    )
""";

    /// <summary>
    /// SQL expression that is true when the delimited string has exactly two delimiters and
    /// its last element is the attachment part-kind marker <c>1</c> (e.g. <c>"0:3:1"</c>);
    /// NULL counts as false.
    /// </summary>
    public static string IsAttachmentPart(string column) => $"""
(
        {column} IS NOT NULL
        AND length({column}) - length(replace({column}, ':', '')) = 2
        AND substr({column}, instr(substr({column}, instr({column}, ':') + 1), ':')
                              + instr({column}, ':') + 1) = '1'
    )
""";
}
