/*
 * Four reaction detail levels, Full = 0 (default) through Footnote = 3.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ReactionDetailLevel
{
    Full,
    Compact,
    Minimal,
    Footnote
}
