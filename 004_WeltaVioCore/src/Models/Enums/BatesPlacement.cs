/*
 * Six Bates-number positions: left, center or right in header or footer.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum BatesPlacement
{
    HeaderLeft,
    HeaderCenter,
    HeaderRight,
    FooterLeft,
    FooterCenter,
    FooterRight
}
