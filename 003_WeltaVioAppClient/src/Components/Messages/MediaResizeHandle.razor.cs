using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Corner arrow on inline media that marks where dragging resizes all media and a double-click
/// resets it. Purely presentational; hidden from assistive technology.
/// </summary>
public class MediaResizeHandle : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // aria-hidden keeps the glyph out of the accessibility tree; the resize is announced by
        // the gesture wrapper instead.
        __builder.AddMarkupContent(0,
            "<span class=\"message-attachment-resize-handle\" aria-hidden=\"true\" title=\"Drag to resize all media · Double-click to reset\">"
            + "<svg class=\"message-attachment-resize-glyph\" viewBox=\"0 0 20 20\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\">"
            + "<path d=\"M15 5 L5 15 M15 11 L11 15\"></path></svg></span>");
    }
}
