using System.Diagnostics.CodeAnalysis;

namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// Which text surface an auto-redact match was found in. Body comes from message <c>body_text</c> (and <c>#fwd</c> preview bodies); ReplyQuote comes from the vendor's plaintext reply-ref columns. Integer persistence — do not reorder; new sources append at the end.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Integer persistence of auto-redact match surface.")]
public enum AutoRedactMatchSource
{
    /// <summary>
    /// Values are persisted as integers; new sources must take new numbers at the end.
    /// </summary>
    Body = 0,
    ReplyQuote = 1,
    BodyText = Body
}
