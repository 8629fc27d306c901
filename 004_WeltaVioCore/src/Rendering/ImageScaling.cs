namespace WeltaVio.Core.Rendering;

/// <summary>Scaling policy for a Picture node inside a flex container.</summary>
public enum ImageScaling
{
    /// <summary>Preserve aspect ratio; fit within the allotted box. Default.</summary>
    FitArea,
    /// <summary>Fit horizontally, scale vertically by the same ratio.</summary>
    FitWidth,
    /// <summary>Fill the target box; aspect ratio is allowed to distort.</summary>
    Stretch
}
