/*
 * Code-behind for the export style tab, where the image-scale setting is the only one with logic.
 * A null template scale inherits the chat's scale from an optional scale service; a number pins
 * it. Slider drags only set a draft value, and a commit writes the template and raises
 * TemplateChanged. The component subscribes to the service's ScaleChanged when initialised and
 * unsubscribes in Dispose.
 */
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Components.Controls;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Components.Export.Tabs;

/// <summary>
/// Style tab: bubble style, colour scheme, image size, font size, spacing and date header.
/// </summary>
public partial class StyleTab : ComponentBase, IDisposable
{
    /// <summary>
    /// Each option pairs an enum value with its display label and a test id.
    /// </summary>
    private static readonly Choice<BubbleStyle>[] BubbleStyles =
    [
        new(BubbleStyle.Styled, "Bubbles", "export-style-bubble-styled"),
        new(BubbleStyle.Plain, "Flat rows", "export-style-bubble-plain"),
        new(BubbleStyle.Compact, "Transcript", "export-style-bubble-compact")
    ];

    private static readonly Choice<BubbleColorScheme>[] ColorSchemes =
    [
        new(BubbleColorScheme.Authentic, "Authentic", "export-style-scheme-authentic"),
        new(BubbleColorScheme.InkSaving, "Ink-saving", "export-style-scheme-inksaving")
    ];

    private static readonly Choice<MessageSpacing>[] Spacings =
    [
        new(MessageSpacing.Normal, "Normal", "export-style-spacing-normal"),
        new(MessageSpacing.Compact, "Compact", "export-style-spacing-compact")
    ];

    private static readonly Choice<DateHeaderStyle>[] DateHeaders =
    [
        new(DateHeaderStyle.Centered, "Centered", "export-style-date-centered"),
        new(DateHeaderStyle.Left, "Left", "export-style-date-left"),
        new(DateHeaderStyle.Hidden, "None", "export-style-date-hidden")
    ];

    private sealed record Choice<TValue>(TValue Value, string Label, string TestId);

    private IImageScaleService? _imageScale;

    /// <summary>Live slider value before it is committed to the template.</summary>
    private double? _draftScale;

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;

    [Parameter, EditorRequired] public ExportTemplate Template { get; set; } = default!;
    [Parameter] public EventCallback TemplateChanged { get; set; }

    protected override void OnInitialized()
    {
        // GetService returns null when nothing is registered, so the tab still works without the
        // service and ChatScale falls back to 1.0.
        _imageScale = ServiceProvider.GetService(typeof(IImageScaleService)) as IImageScaleService;
        if (_imageScale is not null) _imageScale.ScaleChanged += OnChatScaleChanged;
    }

    /// <summary>Follows the chat setting — but only while this field is still inheriting.</summary>
    private void OnChatScaleChanged(double scale) => InvokeAsync(() =>
    {
        // InvokeAsync moves the event onto the renderer's context. A pinned value does not depend
        // on the chat scale, so only an inheriting field needs a re-render.
        if (IsInheriting) StateHasChanged();
    });

    private bool IsInheriting => Template.ImageScale is null;
    private double ChatScale => _imageScale?.Scale ?? 1.0;
    private int ChatPercent => ImageScaleService.ToPercent(ChatScale);
    /// <summary>
    /// The draft wins over the pinned value, which wins over the chat value. With no draft, pinned
    /// 1.5 and chat 0.8, the result is 1.5.
    /// </summary>
    private double EffectiveScale => _draftScale ?? Template.ImageScale ?? ChatScale;
    private bool ShowInheritNote => IsInheriting && _draftScale is null && ChatPercent != 100;

    /// <summary>Preview-only; the template is written when the slider commits.</summary>
    private Task PreviewPinAsync(double scale)
    {
        _draftScale = scale;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task PinAsync(double scale)
    {
        // The draft is cleared so that EffectiveScale reads the newly pinned template value.
        _draftScale = null;
        return Set(t => t.ImageScale = scale);
    }

    private Task MatchChatAsync()
    {
        _draftScale = null;
        // Writing null makes the field inherit the chat scale again.
        return Set(t => t.ImageScale = null);
    }

    private async Task Set(Action<ExportTemplate> mutate)
    {
        // The template object is changed in place, and the parent learns of it only through
        // TemplateChanged.
        mutate(Template);
        await TemplateChanged.InvokeAsync();
    }

    public void Dispose()
    {
        // Unsubscribing stops the service from calling into this component after it is disposed.
        if (_imageScale is not null) _imageScale.ScaleChanged -= OnChatScaleChanged;
    }
}
