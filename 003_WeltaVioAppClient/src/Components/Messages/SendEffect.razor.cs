using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Wraps a bubble in the styling for the message's expressive send effect when
/// its send style id maps to a known effect, with the effect's name as an
/// accessible label. Unknown or absent effects render the bubble unchanged.
/// </summary>
public class SendEffect : ComponentBase
{
    private string? _cssClass;
    private string? _label;

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void OnParametersSet()
    {
        _cssClass = SendEffectStyle.ResolveCssClass(Message.ExpressiveSendStyleId);
        _label = SendEffectStyle.ResolveLabel(Message.ExpressiveSendStyleId);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a resolved class the child content is passed through unwrapped, so unknown
        // effects cost no extra element.
        if (_cssClass is null)
        {
            // A different sequence number from the wrapped branch keeps the diff from mixing the
            // two shapes.
            builder.AddContent(8, ChildContent);
            return;
        }

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "message-send-effect " + _cssClass);
        builder.AddAttribute(2, "data-testid", "message-send-effect");
        builder.AddAttribute(3, "data-effect", _cssClass);
        // The class and label are resolved separately, so a known effect may have no label span.
        if (_label is not null)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "send-effect-label");
            builder.AddAttribute(6, "aria-label", _label);
            builder.CloseElement();
        }

        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}
