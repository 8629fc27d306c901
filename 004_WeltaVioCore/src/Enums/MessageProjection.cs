/*
 * Names three message projections, Full, Display and Summary, as 0 to 2.
 */
namespace WeltaVio.Core.Enums;

public enum MessageProjection
{
    Full = 0,
    Display = 1,
    Summary = 2
}
