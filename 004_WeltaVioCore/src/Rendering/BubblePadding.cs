namespace WeltaVio.Core.Rendering;

/// <summary>
/// Shared padding constants for chat bubble painters. Standard top padding is intentionally taller than side padding to read inside the font ascender band; persisted bubble-height features embed these numbers so changing them later requires a schema bump.
/// </summary>
public static class BubblePadding
{
    /// <summary>
    /// Top padding is larger than side padding (6 against 10) for the font ascender; persisted
    /// bubble heights depend on these values, so changing them needs a schema bump.
    /// </summary>
    public const float StandardTop = 6f;
    public const float StandardSide = 10f;
    /// <summary>
    /// Compact padding is 2 less than Standard on every side.
    /// </summary>
    public const float CompactTop = 4f;
    public const float CompactSide = 8f;
}
