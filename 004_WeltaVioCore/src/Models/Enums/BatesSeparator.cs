/*
 * Bates separator choices; Dash equals Hyphen and Nothing equals None (0).
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum BatesSeparator
{
    None,
    Hyphen,
    Underscore,
    Dash = Hyphen, Nothing = None
}
