/*
 * Column layout, Single or Two; SingleColumn, TwoColumn and Dual are aliases.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum LayoutColumns
{
    Single,
    Two,
    SingleColumn = Single, TwoColumn = Two, Dual = Two
}
