using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Controls;

public class ImageScaleSlider : ComponentBase
{
    /// <summary>
    /// The value the host owns and persists. The slider controls "size", "zoom",
    /// "scale", etc. - the parent decides what to call it.
    /// </summary>
    [Parameter]
    public double Scale { get; set; } = 1.0;

    /// <summary>
    /// Fires as the user moves the slider. A live preview only - the host should not
    /// persist this; wait for <see cref="OnCommitted" /> instead.
    /// </summary>
    [Parameter]
    public EventCallback<double> ScaleChanged { get; set; }

    /// <summary>
    /// Fires when the user has settled on a value: the input's change event, or any
    /// handled key (arrow and page keys, Home, End, Enter).
    /// </summary>
    [Parameter]
    public EventCallback<double> OnCommitted { get; set; }

    /// <summary>The control's accessible name.</summary>
    [Parameter]
    public string Label { get; set; } = "Image size";

    /// <summary>Lets callers target this control in tests when one page hosts two instances.</summary>
    [Parameter]
    public string SliderTestId { get; set; } = "image-scale-slider";

    /// <summary>
    /// The snapped position this slider is showing, derived from <see cref="Scale" />.
    /// </summary>
    private int Index =>
        ImageScaleSliderMap.IndexOf(Scale);

    /// <summary>
    /// The snapped scale is used so the readout and aria value match a stop even if the host passes
    /// an off-stop Scale.
    /// </summary>
    private int Percent =>
        ImageScaleService.ToPercent(ImageScaleSliderMap.Snap(Scale));

    private static bool IsDefaultStop(double stop) =>
        stop.Equals(1.0);

    /// <summary>
    /// "default" is added only at the 100% stop, so screen readers announce when the value is back
    /// at the default.
    /// </summary>
    private string ValueText =>
        Percent == ImageScaleService.ToPercent(1.0)
            ? $"{Percent} percent, default"
            : $"{Percent} percent";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "image-scale-slider");
        builder.AddAttribute(2, "data-testid", SliderTestId);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "image-scale-slider-endpoints");
        builder.OpenElement(5, "span");
        builder.AddContent(6, "Smaller");
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddContent(8, "Larger");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "image-scale-slider-track");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "image-scale-slider-fill");
        builder.AddAttribute(13, "style", FillStyle);
        builder.AddAttribute(14, "aria-hidden", "true");
        builder.CloseElement();

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "range");
        builder.AddAttribute(17, "class", "image-scale-slider-input");
        builder.AddAttribute(18, "data-testid", $"{SliderTestId}-input");
        builder.AddAttribute(19, "min", "0");
        builder.AddAttribute(20, "max", ImageScaleSliderMap.StopCount - 1);
        builder.AddAttribute(21, "step", "1");
        builder.AddAttribute(22, "role", "slider");
        builder.AddAttribute(23, "aria-label", Label);
        // These bounds must match the Home and End targets (0.25 and 2.0) in OnKeyDownAsync.
        builder.AddAttribute(24, "aria-valuemin", ImageScaleService.ToPercent(0.25));
        builder.AddAttribute(25, "aria-valuemax", ImageScaleService.ToPercent(2.0));
        builder.AddAttribute(26, "aria-valuenow", Percent);
        builder.AddAttribute(27, "aria-valuetext", ValueText);
        // The native input works in stop indices 0..StopCount-1, not in scale values; the aria
        // attributes carry the percent instead.
        builder.AddAttribute(28, "value", Index);
        builder.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInputAsync));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCommitAsync));
        builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "image-scale-slider-ticks");
        builder.AddAttribute(34, "aria-hidden", "true");

        for (var i = 0; i < ImageScaleSliderMap.StopCount; i++)
        {
            var stop = ImageScaleSliderMap.FromIndex(i);

            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "image-scale-slider-tick " + (IsDefaultStop(stop) ? "is-default" : null));
            // A tick is placed by its index, so the stops are evenly spaced even when their scale
            // values are not.
            builder.AddAttribute(37, "style", $"left: {Css(PositionPercent(i))}%");
            builder.AddContent(38, ImageScaleService.ToPercent(stop));
            builder.AddContent(39, "%");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "image-scale-slider-readout");
        builder.AddAttribute(42, "data-testid", $"{SliderTestId}-readout");
        builder.AddContent(43, Percent);
        builder.AddContent(44, "%");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Where tick <paramref name="index" /> sits along the track, as a percentage.
    /// Each thumb position is an index, not a zoom level, so this is index/(count-1),
    /// never the zoom value itself.
    /// </summary>
    private static double PositionPercent(int index) =>
        ImageScaleSliderMap.StopCount <= 1
            ? 0d
            : (double)index * 100d / (ImageScaleSliderMap.StopCount - 1);

    /// <summary>
    /// Fills between the default tick and the current value, so a value away from
    /// 100% is visibly offset however it got there.
    /// </summary>
    private string FillStyle
    {
        get
        {
            // The fill spans from the default stop to the current stop in either direction.
            // Example: default at 50 and current at 25 gives left 25, width 25.
            var from = PositionPercent(ImageScaleSliderMap.DefaultIndex);
            var to = PositionPercent(Index);
            var left = Math.Min(from, to);
            var width = Math.Abs(to - from);

            return $"left: {Css(left)}%; width: {Css(width)}%";
        }
    }

    private Task OnInputAsync(ChangeEventArgs args) =>
        SetFromIndexAsync(args.Value, commit: false);

    private Task OnCommitAsync(ChangeEventArgs args) =>
        SetFromIndexAsync(args.Value, commit: true);

    private async Task SetFromIndexAsync(object? raw, bool commit)
    {
        // Input that is not an integer is dropped, so no value is applied and no event fires.
        if (!int.TryParse(
            raw?.ToString(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var index))
        {
            return;
        }

        await ApplyAsync(ImageScaleSliderMap.FromIndex(index), commit);
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        // Arrow and page keys move one stop at a time; any other key is ignored and does not
        // commit.
        double? next = args.Key switch
        {
            "ArrowRight" or "ArrowUp" or "PageUp" => ImageScaleSliderMap.Step(Scale, 1),
            "ArrowLeft" or "ArrowDown" or "PageDown" => ImageScaleSliderMap.Step(Scale, -1),
            "Home" => 0.25,
            "End" => 2.0,
            "Enter" => 1.0,
            _ => null,
        };

        if (next is double scale)
        {
            await ApplyAsync(scale, commit: true);
        }
    }

    private async Task ApplyAsync(double scale, bool commit)
    {
        var snapped = ImageScaleSliderMap.Snap(scale);

        // ScaleChanged fires only when the snapped value differs, so dragging within one stop
        // sends no duplicate previews.
        if (!snapped.Equals(Scale))
        {
            Scale = snapped;
            await ScaleChanged.InvokeAsync(snapped);
        }

        // The commit fires even when the value has not changed, so releasing on the same stop or
        // pressing Enter at 100% still reports a settled value.
        if (commit
            && OnCommitted.HasDelegate)
        {
            await OnCommitted.InvokeAsync(snapped);
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a '.' in CSS whatever the user's locale.
    /// </summary>
    private static string Css(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);
}
