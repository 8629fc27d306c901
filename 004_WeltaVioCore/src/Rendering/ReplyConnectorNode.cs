namespace WeltaVio.Core.Rendering;

/// <summary>Small quote/reply entry connector.</summary>
public sealed record ReplyConnectorNode(
    float Width,
    float Height,
    float CornerRadius,
    float StrokeWidth,
    string Color) : ITemplateNode;
