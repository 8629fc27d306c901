namespace WeltaVio.Core.Rendering;

/// <summary>Empty space.</summary>
public sealed record Spacer(float Width = 0f, float Height = 0f) : ITemplateNode;
