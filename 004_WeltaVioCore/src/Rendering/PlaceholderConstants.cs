namespace WeltaVio.Core.Rendering;

/// <summary>
/// Hex tokens for placeholder geometry. PDF uses them on the per-media card body and on the share-export album tile cell; WPF on the photo-tile cell. Kept separate from <see cref="PlaceholderGlyphs"/> so integrity / audit text doesn't collide with the per-bubble card treatment.
/// </summary>
public static class PlaceholderConstants
{
    /// <summary>Per-media card body fill — a card-on-card stack against the document canvas.</summary>
    public const string PlaceholderBackgroundHex = "#3A3A3A";

    /// <summary>Body text + inline glyph colour — muted secondary on the placeholder card.</summary>
    public const string PlaceholderTextHex = "#8E8E93";

    /// <summary>Tile-cell fallback in the album-grid share export — one step deeper than the chat-bubble card so the share-image tile sits a touch further back from the dark canvas.</summary>
    public const string DarkBackgroundHex = "#2C2C2E";
}
