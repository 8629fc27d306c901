/*
 * Drives the export action bar from parent parameters plus its own download state, folding them
 * into one of four states that choose the button label, CSS class, busy bar and error line.
 * Clicking the button either asks the parent to run the export or, once a job handle exists,
 * downloads the artifact itself. A download fetches the artifact bytes through the export client,
 * imports a JS module once and hands it the file as base64 with the handle's name and content
 * type. Download failures are kept locally and shown ahead of the parent's error until the next
 * run or download clears them; the imported module is released on disposal.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The single, state-swapped action bar of the export canvas: idle, busy, done (download)
/// and error states share one button, a range statement and an error line.
/// </summary>
public class ExportActionBar : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Imported on the first download and reused afterwards; released in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// True only while a download is in flight; it makes the state Busy and blocks a second
    /// download.
    /// </summary>
    private bool _downloading;
    private string? _downloadError;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Inject]
    private IExportClient ExportClient { get; set; } = default!;

    [Parameter]
    public ExportJobHandle? Handle { get; set; }

    [Parameter]
    public bool IsRunning { get; set; }

    [Parameter]
    public bool IsActionBlocked { get; set; }

    [Parameter]
    public string? ErrorMessage { get; set; }

    [Parameter]
    public string? RangeStatement { get; set; }

    [Parameter]
    public EventCallback OnRun { get; set; }

    /// <summary>
    /// Checked in priority order: error, busy, done, idle. For example, an ErrorMessage while
    /// IsRunning is true yields Error, not Busy.
    /// </summary>
    internal ActionBarState State
    {
        get
        {
            if (!string.IsNullOrEmpty(EffectiveError))
            {
                return ActionBarState.Error;
            }

            if (IsRunning || _downloading)
            {
                return ActionBarState.Busy;
            }

            return Handle is not null ? ActionBarState.Done : ActionBarState.Idle;
        }
    }

    /// <summary>
    /// A local download failure wins over the parent's error message.
    /// </summary>
    private string? EffectiveError => _downloadError ?? ErrorMessage;

    private string StateClass => State switch
    {
        ActionBarState.Idle => "idle",
        ActionBarState.Busy => "busy",
        ActionBarState.Done => "done",
        ActionBarState.Error => "error",
        _ => "idle",
    };

    private string ActionLabel => State switch
    {
        ActionBarState.Busy => _downloading ? "Preparing your file…" : "Saving…",
        ActionBarState.Done => "Save to my computer",
        _ => "Save PDF",
    };

    /// <summary>
    /// Busy is always disabled; Idle and Error are disabled only while the parent blocks the
    /// action, so Done stays clickable even when blocked.
    /// </summary>
    private bool IsDisabled =>
        State == ActionBarState.Busy
        || (IsActionBlocked && State is ActionBarState.Idle or ActionBarState.Error);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-action-bar export-action-bar--" + StateClass);
        builder.AddAttribute(2, "data-testid", "export-action-bar");
        // The enum renders as its name, for example Busy.
        builder.AddAttribute(3, "data-action-state", State);

        // Idle renders no button, so the run branch of OnActionAsync is reached by clicking in the
        // Error state.
        if (State != ActionBarState.Idle)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "btn btn-primary export-action-button");
            builder.AddAttribute(7, "data-testid", "export-action-button");
            builder.AddAttribute(8, "disabled", IsDisabled);
            builder.AddAttribute(9, "aria-live", "polite");
            builder.AddAttribute(10, "aria-busy", State == ActionBarState.Busy);
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnActionAsync));
            builder.AddContent(12, ActionLabel);
            builder.CloseElement();
        }

        var rangeStatement = RangeStatement;
        if (!string.IsNullOrEmpty(rangeStatement))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "export-action-range");
            builder.AddAttribute(15, "data-testid", "export-action-range");
            builder.AddContent(16, rangeStatement);
            builder.CloseElement();
        }

        if (State == ActionBarState.Busy)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "export-action-busy");
            builder.AddAttribute(19, "data-testid", "export-action-busy");
            builder.AddMarkupContent(20,
                "<div class=\"export-action-busy-bar\" role=\"progressbar\" aria-label=\"Saving your export\" aria-valuetext=\"Saving your export\">"
                + "<div class=\"export-action-busy-bar-fill\"></div></div>");
            builder.CloseElement();
        }

        var error = EffectiveError;
        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "export-action-error");
            builder.AddAttribute(23, "data-testid", "export-action-error");
            builder.AddAttribute(24, "role", "alert");
            builder.AddContent(25, error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Clicks while Busy are ignored; Done downloads; any other state runs the export again.
    /// </summary>
    private Task OnActionAsync() => State switch
    {
        ActionBarState.Busy => Task.CompletedTask,
        ActionBarState.Done => DownloadAsync(),
        _ => RunAsync(),
    };

    private async Task RunAsync()
    {
        // Clears an earlier download error so the parent's state decides what shows next.
        _downloadError = null;
        await OnRun.InvokeAsync();
    }

    private async Task DownloadAsync()
    {
        var handle = Handle;
        // Stops on a missing handle and on a second click while a download is still in flight.
        if (handle is null || _downloading)
        {
            return;
        }

        // Set before the first await so the render made at that await already shows Busy with the
        // label Preparing your file….
        _downloading = true;
        _downloadError = null;
        try
        {
            var bytes = await ExportClient.GetArtifactBytesAsync(handle.ExportId, CancellationToken.None);
            var module = await EnsureModuleAsync();
            var base64 = Convert.ToBase64String(bytes);
            // The bytes cross into JavaScript as a base64 string, alongside the handle's file name
            // and content type.
            await module.InvokeVoidAsync("saveArtifact", handle.SuggestedFileName, handle.ContentType, base64);
        }
        catch (Exception ex) when (ex is HttpRequestException or JSException or InvalidOperationException)
        {
            // Only HTTP, JS interop and invalid-operation failures become this message; any other
            // exception propagates out of the handler.
            _downloadError = "The export could not be downloaded. Please try again.";
        }
        finally
        {
            // Runs after success and failure alike, so the bar leaves Busy after every attempt.
            _downloading = false;
        }
    }

    private async Task<IJSObjectReference> EnsureModuleAsync()
    {
        // Imports the module on the first call only; later calls return the cached reference.
        _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./weltavio-export.js");
        return _module;
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                // A JSDisconnectedException means the JS side is already gone, so there is nothing
                // left to release and it is ignored.
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    internal enum ActionBarState
    {
        Idle = 0,
        Busy = 1,
        Done = 2,
        Error = 3,
    }
}
