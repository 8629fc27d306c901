using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// Holds the shell's full-screen overlays above the section-host workspace.
/// Overlay surfaces use these slots: the media viewer needs a fullscreen backdrop (clicks outside the image
/// viewport fall through to the backdrop and dismiss), and the search drawer reuses the same slot for symmetry.
/// </summary>
public partial class ShellOverlayHost : ComponentBase
{
    /// <summary>
    /// Rendered inside the media layer, whose click handler stops propagation, so clicks on it
    /// never reach the backdrop dismissal.
    /// </summary>
    [Parameter]
    public RenderFragment? MediaViewer { get; set; }

    [Parameter]
    public RenderFragment? SearchDrawer { get; set; }

    [Parameter]
    public bool IsMediaViewerOpen { get; set; }

    [Parameter]
    public bool IsSearchDrawerOpen { get; set; }

    [Parameter]
    public EventCallback OnMediaViewerDismissed { get; set; }

    [Parameter]
    public EventCallback OnSearchDrawerDismissed { get; set; }

    /// <summary>
    /// Defaults to the shell's id, so a second host needs its own value to keep test selectors
    /// distinct.
    /// </summary>
    [Parameter, EditorRequired]
    public string BackdropTestId { get; set; } = "shell-overlay-backdrop";

    // Escape on the outer div dismisses whichever overlay is currently open.
    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            await DismissActiveAsync();
        }
    }

    // Click on the fullscreen backdrop closes whichever overlay is active. Inner children stop click propagation so
    // clicks on the image / drawer panel do not trigger the backdrop dismissal.
    private async Task DismissActiveAsync()
    {
        // Media viewer wins when both overlays are open: one Escape or backdrop click closes only
        // the media viewer, and a second one then reaches the search drawer.
        if (IsMediaViewerOpen)
        {
            await OnMediaViewerDismissed.InvokeAsync();
        }
        else if (IsSearchDrawerOpen)
        {
            await OnSearchDrawerDismissed.InvokeAsync();
        }
    }
}
