namespace WeltaVio.Core.Rendering.Glyphs;

/// <summary>
/// Cloud and warning glyphs for inline placeholder rendering in contexts where a full placeholder painter is wrong: integrity text dump, audit rows, attribution footer prose, anywhere a glyph reads as content. On a host without a matching symbol font the colour-emoji fallback (☁ / ⚠) carries.
/// </summary>
public static class PlaceholderGlyphs
{
    /// <summary>
    /// Single characters that double as colour-emoji fallbacks when the host lacks a symbol font.
    /// </summary>
    public const string CloudUnavailable = "☁";
    public const string WarningDecodeFailed = "⚠";
    /// <summary>
    /// Text labels paired with the glyphs, for places where a glyph alone would read as content.
    /// </summary>
    public const string UnavailableLabel = "Not on device";
    public const string DecodeFailedLabel = "Could not decode";
}
