namespace WeltaVio.Core.Rendering;

/// <summary>
/// A link-preview bubble: a thumbnail with the page title and domain beneath it, in one
/// block, with an optional URL for the whole card.
/// </summary>
public sealed record LinkPreviewCard(
    byte[] ThumbnailData,
    string Title,
    string Domain,
    FontSpec TitleFont,
    FontSpec DomainFont,
    float Width,
    float ThumbnailHeight,
    float TextHeight,
    string BackgroundColor = null,
    string Url = null,
    // Optional stand-in for a missing thumbnail: a glyph shown on an accent color.
    // Null = no placeholder.
    string PlaceholderGlyph = null,
    string PlaceholderAccentColor = null,
    // Optional subtitle line under the page title; null when there is none.
    string Description = null) : ITemplateNode;
