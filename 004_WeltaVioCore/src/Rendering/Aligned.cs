namespace WeltaVio.Core.Rendering;

/// <summary>Wraps a child and pins it to a horizontal alignment.</summary>
public sealed record Aligned(ITemplateNode Child, HAlign Horizontal) : ITemplateNode;
