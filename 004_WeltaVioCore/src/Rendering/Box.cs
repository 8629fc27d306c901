namespace WeltaVio.Core.Rendering;

/// <summary>Container with background, padding, corner radius, optional border.</summary>
public sealed record Box(
    ITemplateNode Child,
    Edges Padding = default,
    string? BackgroundColor = null,
    float CornerRadius = 0f,
    Border? Border = null,
    float? MaxWidthFraction = null) : ITemplateNode;
