using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// The Settings → Image size control. The user chooses how large images are drawn across the whole
/// app. This is the companion to the corner-drag handle on an individual message image, which sets
/// the same preference.
/// </summary>
/// <remarks>
/// The current scale binds into a component variable that every stylesheet reads, so dragging the
/// slider here scales the live preview swatches and, through <see cref="ImageScaleService"/>, every
/// image rendered anywhere in the app — before the drag is committed.
/// </remarks>
public partial class ImageSizeSettings : ComponentBase, IDisposable
{
    private double _scale = 1d;
    private IImageScaleService? _service;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        _service = ServiceProvider.GetService(typeof(IImageScaleService)) as IImageScaleService;
        // With no scale service registered, the slider still works locally at the default of 1,
        // but nothing is saved or shared.
        if (_service is not null)
        {
            _scale = _service.Scale;
            _service.ScaleChanged += OnServiceScaleChanged;
        }
    }

    /// <summary>
    /// The event may be raised off the renderer's context, so the update is marshalled through
    /// InvokeAsync before StateHasChanged.
    /// </summary>
    private void OnServiceScaleChanged(double scale)
    {
        // The service announces a saved scale — including one saved from a message image's
        // corner handle — so the slider never drifts from the value in use.
        _ = InvokeAsync(() =>
        {
            _scale = scale;
            StateHasChanged();
        });
    }

    /// <summary>The CSS variable declaration for the preview swatch.</summary>
    private string ScaleVariable => ImageScaleCss.Variable(_scale);

    /// <summary>Renders the header and the scale control.</summary>
    /// <param name="__builder">The render tree builder.</param>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "settings-image-size");
        __builder.AddAttribute(2, "data-testid", "settings-image-size");
        __builder.AddAttribute(3, "data-zoom-target", "settings-image-size");
        {
            // The heading and its reset action share one row, so "Reset to default" belongs
            // to the control it acts upon rather than floating between unrelated elements.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "settings-image-scale-header");
            {
                __builder.AddMarkupContent(6, "<h3 class=\"settings-section-title\">Image size</h3>");
                // The comparison is done on the rounded percentage, so a scale such as 1.001 that
                // shows as 100% does not offer a reset.
                if (ImageScaleService.ToPercent(_scale) != 100)
                {
                    __builder.OpenElement(7, "button");
                    __builder.AddAttribute(8, "type", "button");
                    __builder.AddAttribute(9, "class", "settings-image-scale-reset");
                    __builder.AddAttribute(10, "data-testid", "settings-image-size-reset");
                    __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetAsync));
                    __builder.AddMarkupContent(12, "\r\n                Reset to default\r\n            ");
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(13, "\r\n    ");
        __builder.AddMarkupContent(14, "<p class=\"settings-section-hint\">\r\n        How large photos and other images appear in every conversation.\r\n        You can also drag the corner of any image in a conversation.\r\n    </p>\r\n\r\n    ");
        __builder.OpenComponent<WeltaVio.App.Client.Components.Controls.ImageScaleSlider>(15);
        __builder.AddComponentParameter(16, "Scale", _scale);
        __builder.AddComponentParameter(17, "ScaleChanged", EventCallback.Factory.Create<double>(this, PreviewAsync));
        __builder.AddComponentParameter(18, "OnCommitted", EventCallback.Factory.Create<double>(this, CommitAsync));
        __builder.AddComponentParameter(19, "Label", "Image size");
        __builder.AddComponentParameter(20, "SliderTestId", "settings-image-size-slider");
        __builder.CloseComponent();
        __builder.AddMarkupContent(21, "\r\n\r\n    ");
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "settings-image-scale-preview");
        __builder.AddAttribute(24, "data-testid", "settings-image-size-preview");
        __builder.AddAttribute(25, "style", ScaleVariable);
        __builder.AddAttribute(26, "aria-hidden", "true");
        __builder.AddMarkupContent(27, "<div class=\"settings-image-scale-sample settings-image-scale-sample-landscape\"></div>\r\n        <div class=\"settings-image-scale-sample settings-image-scale-sample-portrait\"></div>\r\n        <div class=\"settings-image-scale-sample settings-image-scale-sample-grid\"></div>");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Preview changes the live scale without saving; only CommitAsync persists it.
    /// </summary>
    private Task PreviewAsync(double scale)
    {
        _scale = scale;
        _service?.Preview(scale);
        return Task.CompletedTask;
    }

    private Task CommitAsync(double scale)
    {
        _scale = scale;
        _service?.Commit(scale);
        return Task.CompletedTask;
    }

    /// <summary>Returns images to the default size in a single commit.</summary>
    private Task ResetAsync()
    {
        // Reset commits straight away with no preview step, so the saved value and every image
        // return to 1 together.
        return CommitAsync(1d);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Unsubscribing keeps the service from holding this disposed component and calling
        // StateHasChanged on it.
        if (_service is not null)
        {
            _service.ScaleChanged -= OnServiceScaleChanged;
        }
    }
}
