namespace WeltaVio.Core.Rendering;

/// <summary>Uniform spacing on all four sides.</summary>
public readonly record struct Spacing(float Value);

/// <summary>Per-side spacing edges.</summary>
public readonly record struct Edges(float Top, float Right, float Bottom, float Left);
