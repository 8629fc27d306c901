namespace WeltaVio.Core.Rendering;

/// <summary>Position within the parent node where an Overlay child is pinned.</summary>
public enum OverlayPosition
{
    /// <summary>
    /// Corner or centre of the parent where an Overlay child is pinned.
    /// </summary>
    Center,
    TopRight,
    BottomLeft,
    BottomRight
}
