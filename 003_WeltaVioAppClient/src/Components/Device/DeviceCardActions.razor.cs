using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Card footer with a primary and a secondary action slot and an error line; device errors arrive
/// by subscription and command failures from each command's result.
/// </summary>
public class DeviceCardActions : ComponentBase, IDisposable
{
    // The most recent command or device error shown under the slots; cleared when the card issues a new command.
    private string? _lastError;
    private bool _busy;
    private IDisposable? _errorSubscription;
    private string? _subscribedUdid;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "device-card-actions");
        builder.AddAttribute(2, "data-testid", "device-backup-controls");
        builder.AddContent(3, RankedSlot(Primary, true));
        builder.AddMarkupContent(4, "\r\n    ");
        builder.AddContent(5, RankedSlot(Secondary, false));
        if (_lastError is not null)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "device-cmd-error");
            builder.AddAttribute(8, "data-testid", "device-card-actions-error");
            builder.AddContent(9, _lastError);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The owned <see cref="IDeviceClient"/> connection every command the card issues rides.
    /// </summary>
    [Parameter, EditorRequired] public IDeviceClient Client { get; set; } = default!;

    /// <summary>The one state the card presents — the slots' decision input.</summary>
    [Parameter, EditorRequired] public DeviceCardState CardState { get; set; }

    /// <summary>
    /// Whether network backup is blocked for this device; it feeds the choice of the primary and
    /// secondary actions. Defaults to <c>false</c>.
    /// </summary>
    [Parameter] public bool NetworkBackupBlocked { get; set; }

    /// <summary>
    /// Whether the service refused the backup the card issued; it feeds the choice of the primary
    /// and secondary actions. Defaults to <c>false</c>.
    /// </summary>
    [Parameter] public bool BackupRefusedByService { get; set; }

    /// <summary>
    /// Fires after each control command finishes, whatever its outcome, so the page can query status
    /// again and refresh the card.
    /// </summary>
    [Parameter] public EventCallback CommandCompleted { get; set; }

    /// <summary>
    /// Fires when the <c>Browse messages</c> action is pressed.
    /// </summary>
    [Parameter] public EventCallback BrowseMessages { get; set; }

    private bool IsDemoDevice
        => Core.Infrastructure.DemoDevice.Is(DeviceUdid);

    private DeviceCardAction Primary
        => DeviceCardPresentation.Primary(CardState, NetworkBackupBlocked, BackupRefusedByService, IsDemoDevice);

    private DeviceCardAction Secondary
        => DeviceCardPresentation.Secondary(CardState, NetworkBackupBlocked, IsDemoDevice, BackupRefusedByService);

    protected override void OnParametersSet()
    {
        // Resubscribes only when the device changes, so a re-render with the same device keeps one
        // subscription; with no event source registered the card simply shows no pushed errors.
        if (_subscribedUdid == DeviceUdid || string.IsNullOrWhiteSpace(DeviceUdid) ||
            Services.GetService(typeof(IDeviceEventSource)) is not IDeviceEventSource eventSource)
            return;

        // Drops the previous device's subscription first so a stale device's errors can't reach
        // this card.
        _errorSubscription?.Dispose();
        // Recorded before subscribing, so a subscription that throws is not retried on every
        // parameter set for the same device.
        _subscribedUdid = DeviceUdid;
        try
        {
            _errorSubscription = eventSource.SubscribeDeviceError(DeviceUdid, message =>
            {
                _lastError = message;
                // The callback may fire off the render context, so the re-render is marshalled
                // through InvokeAsync.
                InvokeAsync(StateHasChanged);
            });
        }
        catch (InvalidOperationException)
        {
            // A refused subscription leaves the card working, just without pushed device errors.
            _errorSubscription = null;
        }
    }

    /// <summary>
    /// Ends the error subscription so the callback can't touch a disposed card.
    /// </summary>
    public void Dispose()
        => _errorSubscription?.Dispose();

    /// <summary>
    /// One slot's control — a <c>&lt;button&gt;</c> for an action, or, when the action is
    /// <see cref="DeviceCardAction.None"/>, a hidden placeholder span so the slot keeps its place
    /// yet offers no click target.
    /// </summary>
    private RenderFragment RankedSlot(DeviceCardAction action, bool isPrimary)
    {
        return builder =>
        {
            var tierClass = isPrimary ? "device-cmd-primary" : "device-cmd-secondary";
            var testId = isPrimary ? "device-card-primary-action" : "device-card-secondary-action";

            // A None action still occupies its slot, keeping both slots' positions stable as
            // actions come and go.
            if (action == DeviceCardAction.None)
            {
                // Sequence numbers differ from the button branch so the diff never reuses one
                // frame for the other element.
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", $"device-cmd-reserved {tierClass}-reserved");
                builder.AddAttribute(2, "data-testid", $"{testId}-reserved");
                builder.AddAttribute(3, "aria-hidden", "true");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", $"btn btn-primary device-cmd {tierClass} {DeviceCardPresentation.ActionCssClass(action)}");
            builder.AddAttribute(7, "data-testid", testId);
            builder.AddAttribute(8, "aria-label", DeviceCardPresentation.ActionAccessibleName(action));
            // Disables the buttons while a command is in flight, so repeated clicks don't issue
            // duplicate commands.
            builder.AddAttribute(9, "disabled", _busy);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => InvokeAsync_(action)));
            builder.AddContent(11, DeviceCardPresentation.ActionLabel(action));
            builder.CloseElement();
        };
    }

    private Task InvokeAsync_(DeviceCardAction action)
    {
        switch (action)
        {
            case DeviceCardAction.BrowseMessages:
                return BrowseMessages.InvokeAsync();

            // Retry issues the same start request as Backup.
            case DeviceCardAction.Backup:
            case DeviceCardAction.Retry:
                return RelayAsync(ct => Client.StartBackupAsync(new StartBackupRequest { DeviceUdid = DeviceUdid }, ct));

            case DeviceCardAction.Cancel:
                return RelayAsync(ct => Client.CancelBackupAsync(new CancelBackupRequest { DeviceUdid = DeviceUdid }, ct));

            // Actions with no command, such as None, do nothing.
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Issues one control command, records its failure, if any, and then tells the page to refresh
    /// the card.
    /// </summary>
    private async Task RelayAsync(Func<CancellationToken, Task<DeviceCommandResult>> command)
    {
        // The busy flag and the error clear take effect at the render of the first await, before
        // the command returns.
        _busy = true;
        _lastError = null;
        try
        {
            var result = await command(CancellationToken.None);
            // A failure with no message still shows a generic text, so a failed command is never
            // silent.
            if (!result.Success)
                _lastError = result.ErrorMessage ?? "Command failed.";
        }
        catch (Exception ex) when (DeviceCardPresentation.IsTransportFault(ex))
        {
            _lastError = "Can't reach the WeltaVio service. Make sure it's running, then try again.";
        }
        finally
        {
            _busy = false;
        }

        // Runs after busy is cleared and for success or a recorded failure, so the page's refresh
        // sees the card enabled.
        await CommandCompleted.InvokeAsync();
    }

    [Inject] private IServiceProvider Services { get; set; } = default!;

    /// <summary>The device the card's commands address.</summary>
    [Parameter, EditorRequired] public string DeviceUdid { get; set; } = string.Empty;
}
