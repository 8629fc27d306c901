/*
 * Page sizes; Tabloid is an alias of A3, not a separate size.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum PageSize
{
    Letter,
    A4,
    Legal,
    A3,
    Tabloid = A3
}
