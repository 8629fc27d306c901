#nullable enable

namespace WeltaVio.Core.Models.Enums;

/// <summary>
/// Placement of per-date-group headers in the chat body.
/// </summary>
public enum DateHeaderStyle
{
    /// <summary>
    /// Hidden omits the per-date group headers entirely.
    /// </summary>
    Centered,
    LeftAligned,
    Hidden,
    Subtle = Centered, Left = LeftAligned, None = Hidden
}
