using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings → Window tab. Toggle for whether the window should restore
/// its size and position on the next launch. Default-on because
/// most users want their window to come back where they left it.
///
/// The <see cref="OnRestoreChanged"/> callback fires on every toggle
/// change so the parent can persist the new value.
/// The checkbox is rendered <i>checked</i> when the field is true.
/// </summary>
public partial class WindowStateSettings
{
    /// <summary>
    /// True when the user wants WeltaVio to come up at its last-saved
    /// size and position on the next launch. Defaults to true.
    /// </summary>
    [Parameter]
    public bool RestoreOnLaunch { get; set; } = true;

    /// <summary>
    /// Fires when the user flips the toggle. Parent component is expected
    /// to persist the value and update its own display.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnRestoreChanged { get; set; }

    /// <summary>
    /// Sets the local display property and fires the callback.
    /// </summary>
    private async Task OnRestoreToggledAsync(ChangeEventArgs e)
    {
        // Anything other than a boxed true, including null, reads as unchecked.
        var value = e.Value is bool b && b;
        // Assigning a parameter locally keeps the checkbox in step until the parent re-renders and
        // passes its own value back.
        RestoreOnLaunch = value;
        // Without a listener the toggle still flips visually but nothing is persisted.
        if (OnRestoreChanged.HasDelegate)
        {
            await OnRestoreChanged.InvokeAsync(value);
        }
    }
}
