using WeltaVio.Core.Template;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Layered composition: base node with a badge overlay.
/// </summary>
public sealed record Overlay(
    ITemplateNode Base,
    ITemplateNode Badge,
    OverlayPosition Position = OverlayPosition.Center) : ITemplateNode;
