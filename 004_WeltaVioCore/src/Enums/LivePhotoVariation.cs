namespace WeltaVio.Core.Enums;

/// <summary>
/// Live Photo-with-effect variation.
/// </summary>
public enum LivePhotoVariation
{
    /// <summary>No variation recovered.</summary>
    None = 0,

    /// <summary>The Loop variation.</summary>
    Loop = 1,

    /// <summary>The Bounce variation.</summary>
    Bounce = 2,
}
