using System.Buffers;
using System.Runtime.CompilerServices;
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders one decoded Digital Touch variant as a 300x300 image.
/// New variants (heartbeat, kiss, fireball, …) are additive implementations —
/// no change to <see cref="IBalloonImageRenderer.Render"/>'s dispatch surface.
/// </summary>
public interface IDigitalTouchVariantRenderer
{
    /// <summary>
    /// Callers are expected to check this before calling Render. Render's behaviour for a variant
    /// this rejects is left to each implementation.
    /// </summary>
    bool CanRender(DigitalTouchDecoded decoded);

    /// <summary>
    /// Returns encoded image bytes for a variant CanRender accepted.
    /// </summary>
    byte[] Render(DigitalTouchDecoded decoded);
}
