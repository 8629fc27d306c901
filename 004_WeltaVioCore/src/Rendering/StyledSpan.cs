using WeltaVio.Core.Template;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// A styled text run — bold, italic, hyperlink, redaction mask placeholder.
/// </summary>
public sealed record StyledSpan(
    string Text,
    FontSpec Font,
    bool Bold = false,
    bool Italic = false,
    bool Strikethrough = false,
    bool Underline = false,
    string? HyperlinkTarget = null,
    bool IsRedacted = false);
