namespace WeltaVio.Core.Rendering;


/// <summary>
/// Render projection for reaction stickers. Contains the saved thumbnail asset
/// path plus key metadata.
/// </summary>
public sealed record ReactionStickerRenderData(
    string ThumbnailFilePath,
    string Sha256Hex,
    float ThumbnailWidth,
    float ThumbnailHeight,
    int OriginalWidth,
    int OriginalHeight,
    string FileName)
{
}
