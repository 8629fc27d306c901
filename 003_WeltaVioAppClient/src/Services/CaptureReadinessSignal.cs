using System.Threading;
using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Signals the host when the UI is settled for capture (data loads in flight == 0).
/// </summary>
public sealed class CaptureReadinessSignal : ICaptureReadinessSignal
{
    internal const string SignalJsFunction = "weltavioSignalCaptureReady";
    internal const string ResetJsFunction = "weltavioResetCaptureReady";

    private readonly IJSRuntime _js;
    private int _loadsInFlight;

    public CaptureReadinessSignal(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);
        _js = js;
    }

    public bool IsSettled => _loadsInFlight == 0;

    public event Action? Settled;

    /// <summary>
    /// Tells the host the settled state was reached by invoking a JS glue function the shell injects.
    /// </summary>
    public ValueTask SignalReadyAsync(CancellationToken ct = default) => InvokeSafeAsync(SignalJsFunction, ct);

    /// <summary>
    /// Resets the ready latch. Call this just before causing a navigation or reloading the UI so a
    /// stale ready marker does not let the host capture the wrong page.
    /// </summary>
    public ValueTask ResetAsync(CancellationToken ct = default) => InvokeSafeAsync(ResetJsFunction, ct);

    /// <summary>
    /// Every BeginLoad needs exactly one Dispose of the returned scope; a scope that is never
    /// disposed keeps IsSettled false for good.
    /// </summary>
    public IDisposable BeginLoad()
    {
        _loadsInFlight++;
        return new LoadScope(this);
    }

    /// <summary>
    /// Guards against going below zero. Settled fires only on the step from one load to zero, not
    /// on each decrement.
    /// </summary>
    private void EndLoad()
    {
        if (_loadsInFlight == 0)
        {
            return;
        }

        _loadsInFlight--;
        if (_loadsInFlight == 0)
        {
            Settled?.Invoke();
        }
    }

    private async ValueTask InvokeSafeAsync(string jsFunction, CancellationToken ct)
    {
        try
        {
            // A cancelled token raises TaskCanceledException, which is not caught here and reaches
            // the caller.
            await _js.InvokeVoidAsync(jsFunction, ct).ConfigureAwait(false);
        }
        catch (JSException)
        {
            // The glue function may not be injected; a missing signal is not fatal.
        }
        catch (InvalidOperationException)
        {
            // No active JS runtime; same graceful fallback.
        }
    }

    private sealed class LoadScope(CaptureReadinessSignal owner) : IDisposable
    {
        private CaptureReadinessSignal? _owner = owner;

        public void Dispose()
        {
            // Clearing the owner first makes Dispose idempotent, so a second Dispose cannot
            // decrement the count again.
            var owner = _owner;
            _owner = null;
            owner?.EndLoad();
        }
    }
}
