namespace WeltaVio.Core.Rendering;

/// <summary>
/// A reaction rendered below a reacted message as a compact row: an optional prefix, an
/// optional sender thumbnail, then the count text in the given font. <see cref="Label"/>
/// is an optional readable description of the reactions.
/// </summary>
public sealed record ReactionParagraph(
    string Locator,
    string Text,
    FontSpec Font,
    byte[] ThumbnailData = null,
    float ThumbnailWidth = 0,
    float ThumbnailHeight = 0,
    string Prefix = null,
    string Sender = null,
    string Label = null) : ITemplateNode;
