/*
 * Gives the message thread a drag gesture that rescales inline images. A JS module, loaded once
 * after render, reports each finished drag through OnScaleCommit. That method commits the new
 * scale to the image scale service, keeps the previous value as a timed undo target, updates a
 * hidden live-region announcement and may show a toast. Every ScaleChanged event from the service
 * is pushed back into JS through the handle that init returned. DisposeAsync unsubscribes and then
 * releases the JS handle, the module and the .NET reference, in that order.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Wraps the message thread. A drag across the thread scales every inline image across all
/// conversations on this device. JS records the gesture; this component commits the value to the
/// <see cref="IImageScaleService"/> and owns the inline announcement, the undo window and the toast.
/// </summary>
public class ImageResizeGesture : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The undo window and the toast's auto-dismiss time share this value, so the toast disappears
    /// when undo is no longer accepted.
    /// </summary>
    private const int UndoWindowMs = 8000;
    private const int UndoToastFirstUses = 3;
    private const double UndoToastDeltaPoints = 15;
    private const double FastDragMs = 250;

    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Parameter] public string ThreadSelector { get; set; } = ".message-thread";

    private IImageScaleService? _scale;
    private INotificationService? _toasts;
    private IJSObjectReference? _module;
    private IJSObjectReference? _handle;
    private DotNetObjectReference<ImageResizeGesture>? _selfRef;

    private double? _undoTo;
    private DateTime _undoExpiresUtc;
    private string _announcement = string.Empty;
    private int _commitCount;
    private bool _started;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Polite live region: announced once per committed change, never mid-drag.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "visually-hidden");
        __builder.AddAttribute(2, "aria-live", "polite");
        __builder.AddAttribute(3, "data-testid", "image-scale-announcement");
        __builder.AddContent(4, _announcement);
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // GetService returns null when a service is not registered, so the component still renders
        // without scaling or toasts.
        _scale = ServiceProvider.GetService(typeof(IImageScaleService)) as IImageScaleService;
        _toasts = ServiceProvider.GetService(typeof(INotificationService)) as INotificationService;
        if (_scale is not null)
            _scale.ScaleChanged += OnScaleChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set only after init succeeds or throws. If init returns a null handle, the
        // flag stays unset and the next render tries again.
        if (_started)
            return;
        try
        {
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./js/image-resize-drag.js");
            _selfRef ??= DotNetObjectReference.Create(this);
            var handle = await _module.InvokeAsync<IJSObjectReference>("init", _selfRef, ThreadSelector);
            if (handle is null)
                return; // No thread to attach to yet.
            _handle = handle;
            _started = true;
            // Sends the current scale once, so the JS side starts from the value the service
            // already holds.
            await PushScaleAsync();
        }
        catch (Exception)
        {
            _started = true; // Never retry a broken module init every render.
        }
    }

    private void OnScaleChanged(double scale)
    {
        // ScaleChanged may fire off the renderer's context, so the JS call is dispatched through
        // InvokeAsync and the task is discarded.
        _ = InvokeAsync(PushScaleAsync);
    }

    private async Task PushScaleAsync()
    {
        if (_handle is null || _scale is null)
            return;
        try
        {
            await _handle.InvokeVoidAsync("setScale", _scale.Scale);
        }
        catch (Exception)
        {
            // Renderer circuit closed mid-update.
        }
    }

    [JSInvokable]
    public Task OnScaleCommit(double scale, double elapsedMs)
    {
        if (_scale is null)
            return Task.CompletedTask;
        // The scale is read before Commit so that undo restores the value in effect before this
        // drag.
        var from = _scale.Scale;
        _scale.Commit(scale);

        _undoTo = from;
        _undoExpiresUtc = DateTime.UtcNow.AddMilliseconds(UndoWindowMs);
        // The count is incremented before ShouldToast runs, so the first three commits see a count
        // of 1 to 3 and always toast.
        _commitCount++;

        var pct = ImageScaleService.ToPercent(scale);
        _announcement = $"Image size {pct} percent. Applies to all conversations.";

        if (ShouldToast(from, scale, elapsedMs))
        {
            _toasts?.Show(
                $"Image size set to {pct}% for all conversations",
                ToastSeverity.Info,
                title: null,
                autoDismissMs: UndoWindowMs);
        }

        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnScaleAbort() => Task.CompletedTask;

    private bool ShouldToast(double from, double to, double elapsedMs)
    {
        if (_commitCount <= UndoToastFirstUses)
            return true;
        // For example, a change from 100 to 110 on the ToPercent scale differs by 10, below 15, so
        // it toasts only for a fast drag. A change from 100 to 120 always toasts.
        if (Math.Abs(ImageScaleService.ToPercent(to) - ImageScaleService.ToPercent(from)) >= UndoToastDeltaPoints)
            return true;
        // An elapsed time of zero or less fails this test, so a drag with no measured duration
        // never counts as fast.
        return elapsedMs > 0 && elapsedMs < FastDragMs; // A deliberate fast drag deserves feedback.
    }

    [JSInvokable]
    public Task OnUndoRequested()
    {
        // Undo works only while a target is held and the expiry set at commit has not passed.
        if (_scale is not null && _undoTo is { } from && DateTime.UtcNow <= _undoExpiresUtc)
        {
            // The target is cleared before committing, so a second request cannot undo again, and
            // the undo itself does not create a new undo target.
            _undoTo = null;
            _scale.Commit(from);
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_scale is not null)
            _scale.ScaleChanged -= OnScaleChanged;

        if (_handle is not null)
        {
            try
            {
                // Asks the JS side to detach its own listeners before the handle reference is
                // released in finally.
                await _handle.InvokeVoidAsync("dispose");
            }
            catch (Exception)
            {
                // Renderer circuit closed mid-update.
            }
            finally
            {
                await SafeDisposeAsync(_handle);
                _handle = null;
            }
        }

        // The module is released after the handle that it created.
        await SafeDisposeAsync(_module);
        _module = null;
        _selfRef?.Dispose();
        _selfRef = null;
    }

    private static async ValueTask SafeDisposeAsync(IJSObjectReference? reference)
    {
        if (reference is null)
            return;
        try
        {
            await reference.DisposeAsync();
        }
        catch (Exception)
        {
            // Disposing a JS handle after the circuit has closed throws; ignore it.
        }
    }
}
