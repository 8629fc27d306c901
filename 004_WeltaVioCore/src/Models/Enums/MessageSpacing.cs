/*
 * Three message spacing levels, Compact = 0 through Relaxed = 2.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum MessageSpacing
{
    Compact,
    Normal,
    Relaxed
}
