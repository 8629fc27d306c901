using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Controls;

/// <summary>
/// Design-system toggle button — two-state on/off control with a track and
/// thumb, for anywhere a bound boolean deserves a switch-style affordance.
///
/// <para>
/// <b>Accessibility.</b> Renders as a <c>&lt;button type="button"&gt;</c> with
/// <c>role="switch"</c> + <c>aria-checked</c> so assistive tech announces the
/// control's state without depending on the label text.
/// </para>
/// </summary>
public partial class ToggleButtonControl : ComponentBase
{
    /// <summary>Bound state. Caller owns this; the component flips it internally and fires <see cref="OnChanged"/>.</summary>
    [Parameter] public bool On { get; set; }

    /// <summary>Fires with the new <see cref="On"/> value after the user clicks.</summary>
    [Parameter] public EventCallback<bool> OnChanged { get; set; }

    /// <summary>Accessible label announced by assistive tech AND rendered next to the thumb. Keep short — the visible label and the A11Y label should match for a single-control switch.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>Disable the control. The visible state is unchanged; the button just stops accepting clicks.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Flips the local copy first, then reports the new state, so the switch shows its new position
    /// without waiting for the parent.
    /// </summary>
    private async Task ToggleAsync()
    {
        // Guards against a click that arrives while disabled, in addition to the disabled
        // attribute on the button.
        if (Disabled) return;
        On = !On;
        await OnChanged.InvokeAsync(On);
    }
}
