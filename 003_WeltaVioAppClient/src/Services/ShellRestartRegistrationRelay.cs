using Microsoft.JSInterop;

using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Bridges the service's staged-restart event to the shell host. The service holds an applied update until this
/// surface acknowledges it, so the app — which still holds the only line to the host — makes the acknowledgement
/// once the host has taken the registration. Acknowledging before that would let the service apply while the webview
/// can still browse, and the webview browsing away before the restart begins is what closed the app without relaunching.
/// </summary>
internal sealed class ShellRestartRegistrationRelay : IDisposable
{
    /// <summary>App→shell token asking the host to take a close-time relaunch registration.</summary>
    public const string RegisterRestartToken = "app.update.registerRestart";

    /// <summary>
    /// The subscription handle is kept so Dispose can release it; it is null until StartAsync has
    /// run.
    /// </summary>
    private readonly IUpdateEventSource _updateEvents;
    private readonly ISettingsClient _settings;
    private readonly IJSRuntime _js;
    private IDisposable? _subscription;
    /// <summary>
    /// Holds at most one pending apply id. A newer staged event overwrites an older one that has
    /// not yet been acknowledged.
    /// </summary>
    private string? _applyId;

    public ShellRestartRegistrationRelay(IUpdateEventSource updateEvents, ISettingsClient settings, IJSRuntime js)
    {
        _updateEvents = updateEvents;
        _settings = settings;
        _js = js;
    }

    /// <summary>
    /// Begins relaying. Returns once the update-event subscription is actually in place, so the caller can announce
    /// readiness knowing a staged apply will still be seen — rather than fire-and-forgetting the subscription and
    /// announcing ready before it exists.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The subscription is only made after the event source has started. Subscribing first
        // could miss an apply that arrives between subscribing and announcing ready.
        await _updateEvents.EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
        // The relay is fire-and-forget so the event callback never blocks; RelayAsync swallows its
        // own JS failures.
        _subscription = _updateEvents.SubscribeUpdateApplying(applying => _ = RelayAsync(applying));
    }

    /// <summary>Receives the staged-restart event and asks the host for the relaunch registration.</summary>
    /// <remarks>Internal so the sequencing — ask the host before acknowledging — can be exercised without a SignalR connection.</remarks>
    internal async Task RelayAsync(UpdateApplyingEvent applying)
    {
        // Held until the host confirms the registration: acknowledging on the ask instead would let the service apply while the
        // webview can still browse away — the race that opened the app after the restart rather than relaunching it.
        _applyId = applying.ApplyId;

        // When there is no shell host the ask is dropped silently. No acknowledgement follows, and
        // the service falls back to its own timeout.
        try
        {
            await _js.InvokeVoidAsync("weltavioShellInterop.postToShell", RegisterRestartToken);
        }
        catch (JSException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Called when the host confirms it has taken the registration (<see cref="ShellCommandReceiver"/>'s restart ack). Acknowledges
    /// the staged apply to the service, which then applies the update; the shell close → Named Event → worker → relaunch chain
    /// is the existing path, now reached with a registration the host is known to hold.
    /// </summary>
    public async Task ConfirmRegisteredAsync()
    {
        // The field is read once into a local, so a new apply id arriving during the await is not
        // cleared by this call.
        string? applyId = _applyId;
        if (string.IsNullOrEmpty(applyId))
        {
            return;
        }

        // The id is cleared before the await, so a repeated or duplicate restart ack from the
        // shell acknowledges the apply only once.
        _applyId = null;
        try
        {
            await _settings.AcknowledgeRestartAsync(applyId).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort: without an acknowledgement the service applies on its timeout instead, by the same operation.
        }
    }

    public void Dispose() => _subscription?.Dispose();
}
