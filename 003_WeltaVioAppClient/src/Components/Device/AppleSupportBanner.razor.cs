namespace WeltaVio.App.Client.Components.Device;

using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Apple Devices setup help body, shown inside <see cref="AppleSupportBanner"/>.
/// </summary>
public partial class AppleDevicesHelpContent
{
}

/// <summary>
/// The dashboard banner for a degraded Apple support state.
/// Each state carries its own message and action:
/// - the Apple Devices app is not installed: an Install action opening the Apple Devices page of
///   the Microsoft Store;
/// - the USB driver is missing: informational driver guidance;
/// - Apple Devices support is not running: a Repair action that asks the service to repair the
///   connection.
/// A separate "Device not showing up?" toggle expands the setup help.
/// Repair outcomes surface inline: a failed repair or an unreachable service produces a clear
/// message.
/// </summary>
public partial class AppleSupportBanner
{
    /// <summary>
    /// Microsoft Store protocol link to the Apple Devices product page; it is handed to the shell
    /// launcher instead of being navigated to in the browser.
    /// </summary>
    private const string AppleDevicesStoreUrl = "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K";

    private const string RepairFailedMessage = "Repair didn't succeed. Reinstall the Apple Devices app, then try again.";

    /// <summary>Whether a repair is in flight, preventing concurrent requests.</summary>
    private bool _repairing;

    /// <summary>Whether the inline setup-help body is expanded.</summary>
    private bool _helpOpen;

    /// <summary>The last repair outcome message; null until a repair has been attempted.</summary>
    private string? _outcome;

    /// <summary>The state last seen, so a genuine change invalidates a stale outcome message.</summary>
    private WeltaVio.App.Client.Services.AppleSupportState _lastState;

    /// <summary>The authoritative Apple support state from the service.</summary>
    [Parameter]
    public WeltaVio.App.Client.Services.AppleSupportState State { get; set; }

    /// <summary>The device client used to ask the service to repair Apple Devices support.</summary>
    [Parameter, EditorRequired]
    public WeltaVio.App.Client.Services.IDeviceClient Client { get; set; } = null!;

    /// <summary>The JavaScript interop runtime, used to open the Microsoft Store link.</summary>
    [Inject]
    public Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // The outcome is cleared only on a real state change, so a parameter re-render with the
        // same state keeps the last repair message visible.
        if (this.State != this._lastState)
        {
            this._lastState = this.State;

            this._outcome = null;
        }
    }

    /// <summary>Toggles the inline setup help body.</summary>
    private void ToggleHelp() => this._helpOpen = !this._helpOpen;

    /// <summary>Installs through the same launcher path the update banner uses.</summary>
    private async Task LaunchStoreAsync()
    {
        // A false result means the launcher could not start the link; a successful launch leaves
        // any earlier outcome in place.
        var launched = await ShellInstallLauncher.RequestLaunchAsync(this.Js, AppleDevicesStoreUrl);

        if (!launched)
        {
            this._outcome =
                "Couldn't start the update installer. Try again, or download the latest version from weltavio.com.";
        }
    }

    /// <summary>
    /// Asks the service to repair Apple Devices support, surfacing the outcome inline. A failed
    /// repair or an unreachable service produces a clear message.
    /// </summary>
    private async Task RepairAsync()
    {
        // Guards against a second click while a request is pending; the disabled button alone
        // would not stop a click queued before the re-render.
        if (this._repairing)
        {
            return;
        }

        this._repairing = true;
        this._outcome = null;

        // Renders immediately so the button shows "Repairing…" and becomes disabled before the
        // await yields.
        this.StateHasChanged();

        try
        {
            // CancellationToken.None: the repair request is not cancelled if the component goes
            // away.
            var result = await this.Client.RepairConnectionAsync(new RepairConnectionRequest(), CancellationToken.None);

            this._outcome = result.Success
                ? "Repair requested. Reconnect your device if it doesn't appear shortly."
                : RepairFailedMessage;
        }
        catch (System.Exception)
        {
            // Any exception, including an unreachable service, is reported with the same failure
            // text as a refused repair.
            this._outcome = RepairFailedMessage;
        }
        finally
        {
            // Reset in finally so a throwing request never leaves the Repair button permanently
            // disabled.
            this._repairing = false;

            this.StateHasChanged();
        }
    }
}
