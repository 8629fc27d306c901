/*
 * Shows one device's wireless sync state and, on the menu surface, a command to enable it. The
 * inline surface renders only the status label and stops there. The menu surface renders the
 * enable button when its conditions hold, plus any error text. EnableAsync sends one request,
 * keeps the busy flag and error text in this component, and then raises CommandCompleted so the
 * parent can supply a fresh Status.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Wireless-sync status and enable command for a paired device. The inline surface
/// shows the status label only; the menu surface offers enable while network backup
/// is allowed and the device is not already Ready.
/// </summary>
public class WifiSyncToggle : ComponentBase
{
    [Parameter, EditorRequired]
    public IDeviceClient Client { get; set; } = default!;

    /// <summary>Device UDID, trimmed and non-empty.</summary>
    [Parameter, EditorRequired]
    public string DeviceUdid { get; set; } = string.Empty;

    [Parameter]
    public WirelessSyncStatus Status { get; set; }

    [Parameter]
    public DeviceCommandSurface Surface { get; set; }

    /// <summary>Whether network backup is currently allowed.</summary>
    [Parameter]
    public bool NetworkBackupEnabled { get; set; }

    [Parameter]
    public EventCallback CommandCompleted { get; set; }

    private bool _busy;
    private string? LastError { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The inline branch returns early, so any other Surface value falls through to the menu
        // markup below.
        if (Surface == DeviceCommandSurface.Inline)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device-wifi-sync");
            builder.AddAttribute(2, "data-testid", "device-wifi-sync");
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "device-wifi-status");
            builder.AddContent(5, DeviceStatePresentation.WirelessSyncLabel(Status));
            builder.CloseElement();
            builder.CloseElement();

            return;
        }

        // Example: with NetworkBackupEnabled true and Status Ready, no button renders, only the
        // error span if LastError is set.
        if (NetworkBackupEnabled
            && Status != WirelessSyncStatus.Ready)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", "device-menu-item device-cmd-wifi-enable");
            // Blazor re-renders after the handler's first await, so the button stays disabled for
            // as long as the request is pending.
            builder.AddAttribute(9, "disabled", _busy);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableAsync));
            builder.AddContent(11, "Enable Wi-Fi sync");
            builder.CloseElement();
        }

        if (LastError != null)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "device-cmd-error device-menu-error");
            builder.AddAttribute(14, "data-testid", "device-wifi-sync-error");
            builder.AddContent(15, LastError);
            builder.CloseElement();
        }
    }

    private async Task EnableAsync()
    {
        _busy = true;
        LastError = null;

        try
        {
            var request = new EnableWifiSyncRequest { DeviceUdid = DeviceUdid };
            // CancellationToken.None means the request runs until the client returns; nothing here
            // cancels it.
            var result = await Client.EnableWifiSyncAsync(request, CancellationToken.None);

            if (!result.Success)
            {
                // A failed result with a null ErrorMessage shows the generic fallback text.
                LastError = result.ErrorMessage ?? "Command failed.";
            }
        }
        finally
        {
            // If the call throws, the button is still re-enabled, but CommandCompleted is skipped
            // because the exception leaves the method.
            _busy = false;
        }

        // Converge on server truth, whatever the outcome.
        await CommandCompleted.InvokeAsync();
    }
}
