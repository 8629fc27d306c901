/*
 * Immutable font value: family name, point size and color string.
 */
namespace WeltaVio.Core.Rendering;

public readonly record struct FontSpec(string Family, float Size, string Color);
