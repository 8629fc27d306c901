namespace WeltaVio.Core.Rendering;

/// <summary>Horizontal stack of children, left→right.</summary>
public sealed record HStack(
    IReadOnlyList<ITemplateNode> Children,
    Spacing Spacing = default,
    HAlign Alignment = HAlign.Start) : ITemplateNode;
