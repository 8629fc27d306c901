namespace WeltaVio.Core.Rendering;

/// <summary>Vertical stack of children, top→bottom.</summary>
public sealed record VStack(IReadOnlyList<ITemplateNode> Children, Spacing Spacing = default) : ITemplateNode;
