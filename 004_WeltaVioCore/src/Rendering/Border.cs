/*
 * Immutable border value: color, width and an optional left-only flag.
 */
namespace WeltaVio.Core.Rendering;

public readonly record struct Border(string Color, float Width, bool LeftOnly = false);
