#nullable enable

namespace WeltaVio.Core.Models.Enums;

/// <summary>
/// How chat bubbles are rendered.
/// </summary>
public enum BubbleStyle
{
    /// <summary>
    /// Compact draws sender names as deltas and ignores SenderNameFrequency.
    /// </summary>
    Styled,
    Plain,
    Compact,
    Classic = Styled, RoundedBubbles = Styled, FlatRows = Plain, Legal = Plain, Transcript = Compact
}
