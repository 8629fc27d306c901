using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Components.Chrome;

/// <summary>
/// Sticky-top pill that surfaces the date of whichever day-divider is
/// closest to the thread's viewport-top edge while the operator scrolls.
///
/// <para>
/// <b>Live updates.</b> A JS bridge module (<c>./js/viewport-date-pill.js</c>)
/// watches the scroll container and the day-divider labels, and reports the
/// top-most-visible divider's label via <see cref="OnViewportDateChanged"/>.
/// </para>
/// </summary>
public partial class ViewportDatePill : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Set by the DI container before any lifecycle method runs.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Optional overrides for the bridge's element selectors. The bridge
    /// listens to the thread scroll container; the divider selector picks
    /// the per-divider content the pill displays.
    /// </summary>
    [Parameter] public string ScrollSelector { get; set; } = ".message-thread-scroll";
    [Parameter] public string DividerSelector { get; set; } = ".date-divider-label";

    /// <summary>
    /// True when a chat is engaged and the pill should be active. The bridge
    /// init/dispose lifecycle gates on this: a chat opening triggers init,
    /// a chat closing triggers dispose. The Razor template only renders the
    /// pill markup when HasChat is true.
    /// </summary>
    [Parameter] public bool HasChat { get; set; }

    /// <summary>
    /// The imported module is kept across chat open and close so it is imported only once; it is
    /// released only in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// The per-session tracker returned by init. It is replaced on each start and released on each
    /// stop.
    /// </summary>
    private IJSObjectReference? _handle;
    private DotNetObjectReference<ViewportDatePill>? _selfRef;
    private string? _label;
    private bool _flashing;
    /// <summary>
    /// Tracks whether init has been attempted, so each HasChat change acts once even though
    /// OnAfterRenderAsync runs on every render.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Display label resolved from <see cref="_label"/>. A null label renders
    /// as empty text.
    /// </summary>
    private string DisplayLabel => _label ?? string.Empty;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Lifecycle gate: the bridge init follows HasChat (chat opens →
        // init; chat closes → dispose), so the pill never stays bound to a
        // closed chat's scroll stream.
        if (HasChat && !_started)
        {
            // Set before the await so a render that overlaps the init does not start a second
            // tracker.
            _started = true;
            await StartTrackingAsync();
        }
        else if (!HasChat && _started)
        {
            _started = false;
            // Cleared so a reopened chat starts with no stale date and the first label it reports
            // counts as a change.
            _label = null;
            await StopTrackingAsync();
        }
    }

    private async Task StartTrackingAsync()
    {
        try
        {
            // If the import or init throws, _started stays true, so tracking is not retried until
            // HasChat goes false and then true again.
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./js/viewport-date-pill.js");
            _selfRef ??= DotNetObjectReference.Create(this);
            _handle = await _module.InvokeAsync<IJSObjectReference>(
                "init", _selfRef, ScrollSelector, DividerSelector);
        }
        catch (Exception)
        {
            // Bridge unavailable — the pill simply stays without a label.
        }
    }

    private async Task StopTrackingAsync()
    {
        if (_handle is not null)
        {
            try
            {
                await _handle.InvokeVoidAsync("dispose");
            }
            catch (Exception)
            {
                // JS side already gone — nothing to release there.
            }
            // The reference is released even when the JS dispose call failed.
            await SafeDisposeAsync(_handle);
            _handle = null;
        }
    }

    /// <summary>
    /// Called by the bridge when the topmost-visible divider's label
    /// changes. Empty or unchanged labels are ignored.
    /// </summary>
    [JSInvokable]
    public async Task OnViewportDateChanged(string label)
    {
        // Empty / identical label → no-op so a no-day-break stretch doesn't
        // bounce the fade state.
        if (string.IsNullOrWhiteSpace(label) || string.Equals(label, _label, StringComparison.Ordinal)) return;
        // Stored before the flash, so overlapping calls each set the label, and the first delay to
        // finish ends the flash early.
        _label = label;

        // Replay the flash per day change: add the flash class, render,
        // then remove it again after the animation window.
        _flashing = true;
        await InvokeAsync(StateHasChanged);
        // 600 ms is the flash window; the class is removed afterwards whether or not a newer date
        // has arrived.
        await Task.Delay(600);
        _flashing = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Stops the tracker before releasing the module and the .NET reference, so the bridge is told
    /// to stop while its callback target still exists.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopTrackingAsync();
        await SafeDisposeAsync(_module);
        _module = null;
        _selfRef?.Dispose();
        _selfRef = null;
    }

    /// <summary>
    /// Null is accepted, so callers can pass fields that were never set.
    /// </summary>
    private static async ValueTask SafeDisposeAsync(IJSObjectReference? reference)
    {
        if (reference is null) return;
        try
        {
            await reference.DisposeAsync();
        }
        catch (Exception)
        {
            // Circuit teardown — JS interop has already gone away. Swallow.
        }
    }
}
