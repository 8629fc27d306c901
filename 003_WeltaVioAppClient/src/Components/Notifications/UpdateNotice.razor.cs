using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events;

namespace WeltaVio.App.Client.Components.Notifications;

/// <summary>
/// The user-facing update notice. Subscribes to service-pushed
/// <c>update_available</c> events and, when one is pending, offers to hand the
/// update to the OS-level updater, applying it automatically after a countdown.
/// </summary>
public partial class UpdateNotice : ComponentBase, IDisposable
{
    /// <summary>
    /// Delay before the notice applies its pending update automatically.
    /// </summary>
    internal const int AutoApplyDelayMs = 300_000;

    /// <summary>
    /// Delay after which a deferred notice represents itself.
    /// </summary>
    internal const int RemindLaterDelayMs = 1_800_000;

    /// <summary>
    /// Delay before the countdown is restarted after the handoff declined to
    /// take over the running instance (<see cref="UpdateApplyResult.WasLaunched"/>
    /// is <see langword="false"/>), so a decline is retried on a bounded cadence
    /// instead of looping.
    /// </summary>
    internal const int RefusalRetryDelayMs = 30_000;

    /// <summary>
    /// What happens when an auto-apply or re-presentation countdown completes.
    /// </summary>
    private enum DeferralOutcome
    {
        /// <summary>
        /// The notice hands the update to the OS-level updater helper.
        /// </summary>
        Apply,

        /// <summary>
        /// The notice presents itself again for the user to act on.
        /// </summary>
        Represent,
    }

    [Inject]
    private ISettingsClient Settings { get; set; } = default!;

    [Inject]
    private IUpdateEventSource UpdateEvents { get; set; } = default!;

    /// <summary>
    /// Invoked with the pending update when the user chooses to apply it.
    /// When provided, the caller owns the apply flow (and the notice hides
    /// itself); when omitted the notice asks the service to apply the update.
    /// </summary>
    [Parameter]
    public EventCallback<UpdateAvailableEvent> OnApply { get; set; }

    /// <summary>
    /// Suspends for the given delay under the notice countdown's cancellation.
    /// Replaceable for tests; completion reaching the notice is treated as the
    /// delay elapsing and cancellation as the countdown being cancelled.
    /// </summary>
    [Parameter]
    public Func<int, CancellationToken, Task>? DelayAsync { get; set; }

    private IDisposable? _subscription;
    private CancellationTokenSource? _countdown;
    private UpdateAvailableEvent? _pending;
    private bool _visible;
    private bool _applying;
    private string? _refusal;

    /// <summary>
    /// Example: the delays are 300,000 ms (5 min) auto-apply, 1,800,000 ms (30 min) remind-later
    /// and 30,000 ms refusal retry.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribe before the one-time hint RPC so an event pushed while the
        // hint is in flight is still surfaced (and the subsequent Present
        // no-ops if the hint set the identical version).
        await UpdateEvents.EnsureStartedAsync(CancellationToken.None);
        _subscription = UpdateEvents.SubscribeUpdateAvailable(OnUpdateAvailable);

        // A single hint read surfaces an update whose push landed before this
        // component subscribed; it degrades to silence when the service is
        // unreachable.
        UpdateStatusSnapshot status;
        try
        {
            status = await Settings.GetUpdateStatusAsync();
        }
        catch
        {
            // Hint is best-effort; the pushed event remains the live source.
            return;
        }

        // A missing or blank version is treated as no update, so the notice never opens with an
        // empty version label.
        if (status.UpdateAvailable && !string.IsNullOrWhiteSpace(status.AvailableVersion))
        {
            OnUpdateAvailable(new UpdateAvailableEvent
            {
                Version = status.AvailableVersion,
                DisplayVersion = status.AvailableDisplayVersion,
                ReleaseNotesUrl = status.ReleaseNotesUrl,
                Channel = status.Channel,
                InstallUri = status.InstallUri ?? string.Empty,
            });
        }
    }

    private void OnUpdateAvailable(UpdateAvailableEvent received)
    {
        // A local-install payload is never an update offer and must not open
        // the notice.
        if (received.Channel == UpdateChannel.LocalInstall)
        {
            return;
        }

        // Presenting again calls StartCountdown, which cancels whatever countdown is running; this
        // guard keeps a repeat offer from resetting it.
        if ((_visible || _countdown is not null) && _pending?.Version == received.Version)
        {
            // An offer for the version the notice is already presenting or
            // holding deferred changes nothing; re-announcing it would collapse an open
            // "Remind me later" window back into the full auto-apply
            // countdown. A genuinely different version still refreshes the
            // offer and re-presents the notice below.
            return;
        }

        _pending = received;
        Present();
    }

    private void Present()
    {
        _visible = true;
        _refusal = null;
        InvokeAsync(StateHasChanged);
        // Every presentation restarts the full auto-apply countdown and clears any earlier refusal
        // text.
        StartCountdown(AutoApplyDelayMs, DeferralOutcome.Apply);
    }

    private void StartCountdown(int delayMs, DeferralOutcome outcome)
    {
        // Only one countdown lives at a time; starting a new one always cancels the previous one
        // first.
        CancelCountdown();
        var countdown = new CancellationTokenSource();
        // The field holds the current source; CancelCountdown swaps it out before cancelling so a
        // stale ElapseAsync observes cancellation and returns.
        _countdown = countdown;
        // Fire-and-forget: the countdown's outcome runs on completion, not in the caller.
        _ = ElapseAsync(delayMs, outcome, countdown.Token);
    }

    private void CancelCountdown()
    {
        var countdown = _countdown;
        _countdown = null;
        countdown?.Cancel();
        countdown?.Dispose();
    }

    private async Task ElapseAsync(int delayMs, DeferralOutcome outcome, CancellationToken cancellationToken)
    {
        try
        {
            // A supplied delegate replaces the real timer, letting tests complete countdowns
            // instantly.
            if (DelayAsync is null)
            {
                await Task.Delay(delayMs, cancellationToken);
            }
            else
            {
                await DelayAsync(delayMs, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation means another countdown, an apply or disposal took over; nothing more
            // runs.
            return;
        }

        if (outcome == DeferralOutcome.Represent)
        {
            Present();
            return;
        }

        await ApplyAsync();
    }

    private Task ApplyNowAsync() => ApplyAsync();

    private async Task ApplyAsync()
    {
        var update = _pending;
        // The _applying flag keeps a button click and an elapsing countdown from applying the same
        // update twice.
        if (update is null || _applying)
        {
            return;
        }

        _applying = true;
        await InvokeAsync(StateHasChanged);
        UpdateApplyResult? result;
        try
        {
            result = await ApplyCoreAsync(update);
        }
        finally
        {
            // Reset in finally so a throwing OnApply handler still re-enables the buttons.
            _applying = false;
        }

        // A declined handoff keeps the notice open and retries on a bounded
        // cadence — the pending update is never dropped on this path. An
        // absent result means the caller owns the apply flow and its
        // lifecycle.
        if (result is { WasLaunched: false })
        {
            StartCountdown(RefusalRetryDelayMs, DeferralOutcome.Apply);
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task<UpdateApplyResult?> ApplyCoreAsync(UpdateAvailableEvent update)
    {
        // Cancelled before either path so the countdown cannot fire a second apply while this one
        // is in flight.
        CancelCountdown();
        if (OnApply.HasDelegate)
        {
            // With a caller-supplied handler the notice hides and hands off entirely; returning
            // null signals no retry.
            _visible = false;
            await InvokeAsync(StateHasChanged);
            await OnApply.InvokeAsync(update);
            return null;
        }

        _refusal = null;

        UpdateApplyResult result;
        try
        {
            result = await Settings.ApplyUpdateAsync(update.Version);
        }
        catch
        {
            // Any exception from the call is folded into an unreachable result, so it follows the
            // same refusal path instead of escaping.
            result = UpdateApplyResult.Unreachable();
        }

        if (result.WasLaunched)
        {
            // A genuine handoff: hide the notice.
            _visible = false;
        }
        else
        {
            // The service declined to take over the running instance: keep
            // the notice visible with the plain-language reason so the
            // endpoint never fails invisibly, and clear the spinner.
            _refusal = result.DisplayMessage;
        }

        await InvokeAsync(StateHasChanged);
        return result;
    }

    private Task RemindLaterAsync()
    {
        // Hidden but not dropped: _pending stays set and the Represent countdown brings the notice
        // back after 30 minutes.
        _visible = false;
        StartCountdown(RemindLaterDelayMs, DeferralOutcome.Represent);
        return InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Cancelling first stops a pending countdown from calling Present or ApplyAsync on a
        // disposed component.
        CancelCountdown();
        _subscription?.Dispose();
    }
}
