namespace WeltaVio.Core.Rendering;

/// <summary>Multi-span text block wrapping at the available width.</summary>
public sealed record TextBlock(
    IReadOnlyList<StyledSpan> Spans,
    HAlign Alignment = HAlign.Start,
    float LineHeight = 1.2f) : ITemplateNode;
