/*
 * Page orientation, Portrait = 0 (the default value) or Landscape = 1.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum Orientation
{
    Portrait,
    Landscape
}
