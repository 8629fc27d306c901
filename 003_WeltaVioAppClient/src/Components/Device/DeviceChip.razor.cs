/*
 * Renders one device as a compact span whose content grows with Tier: IconOnly shows a device
 * glyph and the state dot, Abbreviated shows the dot, name and connectivity/state badge, and Full
 * also adds model and iOS version. ChipTitle carries the full description at every tier through
 * both title and aria-label, so hover text and assistive technology lose nothing when the visible
 * content is trimmed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// The compact device chip for the device strip — a state dot, plus the name, model, iOS version
/// and connectivity/state badge as far as <see cref="Tier"/> allows.
/// </summary>
public class DeviceChip : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Combines the tier suffix with the state class so styling can vary by both fit and device
        // state at once.
        builder.AddAttribute(1, "class", $"device-chip device-chip-{TierCssSuffix} {DeviceStatePresentation.StateCssClass(Device.DeviceState)}");
        builder.AddAttribute(2, "data-testid", "device-chip");
        builder.AddAttribute(3, "data-chip-tier", TierCssSuffix);
        builder.AddAttribute(4, "data-device-udid", Device.Udid);
        builder.AddAttribute(5, "title", ChipTitle);
        builder.AddAttribute(6, "aria-label", ChipTitle);
        // The glyph appears only at IconOnly, where it stands in for the hidden name.
        if (Tier == ChipTier.IconOnly)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "device-chip-glyph");
            builder.AddAttribute(9, "aria-hidden", "true");
            builder.AddContent(10, DeviceGlyph);
            builder.CloseElement();
        }
        // The dot is emitted at every tier, between the glyph and the name.
        builder.AddMarkupContent(11, "<span class=\"device-chip-dot\" aria-hidden=\"true\"></span>");
        if (Tier != ChipTier.IconOnly)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "device-chip-name");
            builder.AddContent(14, Device.DeviceName);
            builder.CloseElement();
            // Model and iOS version appear only at Full, so Abbreviated keeps just the name and
            // badge.
            if (Tier == ChipTier.Full)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "device-chip-model");
                builder.AddContent(17, Device.DeviceModel);
                builder.CloseElement();
                builder.AddMarkupContent(18, "\r\n            ");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "device-chip-ios");
                builder.AddContent(21, "iOS ");
                builder.AddContent(22, Device.ProductVersion);
                builder.CloseElement();
            }
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "device-chip-badge");
            builder.AddContent(25, DeviceStatePresentation.ConnectivityLabel(Device.Connectivity));
            builder.AddMarkupContent(26, " · ");
            builder.AddContent(27, DeviceStatePresentation.StateLabel(Device.DeviceState));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The device to render this chip for.
    /// </summary>
    [Parameter, EditorRequired] public DeviceInfo Device { get; set; } = default!;

    /// <summary>The chip's fit tier — <c>Full</c> by default.</summary>
    [Parameter] public ChipTier Tier { get; set; } = ChipTier.Full;

    /// <summary>
    /// The default arm maps any value outside the three declared tiers to "full", the same as the
    /// parameter's default.
    /// </summary>
    private string TierCssSuffix
        => Tier switch
        {
            ChipTier.Full => "full",
            ChipTier.Abbreviated => "abbreviated",
            ChipTier.IconOnly => "icon-only",
            _ => "full"
        };

    /// <summary>
    /// Any model containing "iPad", in any letter case, gets the first glyph; every other model
    /// gets the second.
    /// </summary>
    private string DeviceGlyph
        => Device.DeviceModel.Contains("iPad", StringComparison.OrdinalIgnoreCase) ? "▭" : "▯";

    /// <summary>
    /// Joins name, model, iOS version, connectivity label and state label with " · ", so every
    /// chip's tooltip has these five parts whatever its tier.
    /// </summary>
    private string ChipTitle
        => $"{Device.DeviceName} · {Device.DeviceModel} · iOS {Device.ProductVersion} · {DeviceStatePresentation.ConnectivityLabel(Device.Connectivity)} · {DeviceStatePresentation.StateLabel(Device.DeviceState)}";

    /// <summary>How much of the chip is shown.</summary>
    public enum ChipTier
    {
        /// <summary>
        /// Values rise as the chip shows less, from the complete chip to the glyph alone.
        /// </summary>
        Full = 0,
        Abbreviated = 1,
        IconOnly = 2
    }
}
