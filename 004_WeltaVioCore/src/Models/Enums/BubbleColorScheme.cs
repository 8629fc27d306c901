/*
 * Colour schemes; obsolete Monochrome keeps value 2, while BlueGray, Standard and FullColor alias
 * Authentic.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum BubbleColorScheme
{
    Authentic,
    InkSaving,

    [Obsolete("Use InkSaving. Monochrome is treated as InkSaving at render time.")]
    Monochrome,
    BlueGray = Authentic, Standard = Authentic, FullColor = Authentic
}
