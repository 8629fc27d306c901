/*
 * Renders the trust commands for one paired device and the two confirmation dialogs behind the
 * destructive ones. On the menu surface it shows Untrust or Trust depending on IsTrusted, plus
 * Forget. Trust sends its request at once. Untrust and Forget only set a confirming flag, and that
 * dialog's confirm callback sends the request. All three requests pass through RunAsync, which
 * owns the busy flag and the error text and then raises CommandCompleted so the parent can reload
 * device state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Trust management for a paired device.
///
/// <para>
/// This owns its disabled/busy state directly: every button is disabled while a
/// command is in flight, so a second trust action is never sent while one is
/// already running.
/// </para>
/// </summary>
public class TrustFlow : ComponentBase
{
    [Parameter, EditorRequired]
    public IDeviceClient Client { get; set; } = default!;

    /// <summary>Device UDID, trimmed and non-empty.</summary>
    [Parameter, EditorRequired]
    public string DeviceUdid { get; set; } = string.Empty;

    /// <summary>Whether the device's current trust state is Trusted.</summary>
    [Parameter]
    public bool IsTrusted { get; set; }

    /// <summary>Where this renders; only the menu surface shows the commands.</summary>
    [Parameter]
    public DeviceCommandSurface Surface { get; set; } = DeviceCommandSurface.Menu;

    [Parameter]
    public EventCallback CommandCompleted { get; set; }

    private const string ForgetMessage =
        "This permanently removes this device and all of its extracted data from this PC. " +
        "You will need to pair the device and read its messages again from scratch to browse them here.";

    private const string UntrustMessage =
        "This revokes the trust relationship for this device. Its already-extracted data is " +
        "kept, but you will need to trust the device again before the next backup can run.";

    /// <summary>
    /// Set and cleared only in RunAsync; it feeds the disabled attribute of every menu button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Each confirming flag is its dialog's IsOpen value: a button click sets it, and either dialog
    /// callback clears it.
    /// </summary>
    private bool _confirmingForget;
    private bool _confirmingUntrust;
    /// <summary>
    /// True only while TrustAsync is running; it shows the prompt status next to the Trust button.
    /// </summary>
    private bool _trusting;
    /// <summary>
    /// Message of the most recent failed command; it is cleared when the next command starts.
    /// </summary>
    private string? LastError { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only the Menu surface renders buttons; on any other surface the output is just the two
        // dialogs.
        if (Surface == DeviceCommandSurface.Menu)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device-trust-flow");
            builder.AddAttribute(2, "data-testid", "device-trust-flow");

            if (IsTrusted)
            {
                builder.OpenElement(3, "button");
                builder.AddAttribute(4, "type", "button");
                builder.AddAttribute(5, "class", "device-menu-item device-cmd-untrust");
                builder.AddAttribute(6, "disabled", _busy);
                // Clicking Untrust only opens the confirmation; the request itself is sent from
                // ConfirmUntrustAsync.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmingUntrust = true));
                // Stops the click from bubbling, so a click handler on an ancestor element does
                // not also receive it.
                builder.AddEventStopPropagationAttribute(8, "onclick", true);
                builder.AddContent(9, "Untrust");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "type", "button");
                builder.AddAttribute(12, "class", "device-menu-item device-cmd-trust");
                builder.AddAttribute(13, "disabled", _busy);
                // Trust has no confirmation step and goes straight to TrustAsync.
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TrustAsync));
                builder.AddEventStopPropagationAttribute(15, "onclick", true);
                builder.AddContent(16, "Trust this computer");
                builder.CloseElement();

                // Blazor re-renders after the handler's first await, so this status is visible
                // while the request is pending and disappears once TrustAsync's finally clears the
                // flag.
                if (_trusting)
                {
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "device-menu-status");
                    builder.AddAttribute(19, "role", "status");
                    builder.AddAttribute(20, "data-testid", "device-trust-flow-tap-trust");
                    builder.AddContent(21, "Tap Trust on your iPhone");
                    builder.CloseElement();
                }
            }

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "type", "button");
            builder.AddAttribute(24, "class", "device-menu-item device-menu-item-destructive device-cmd-forget");
            builder.AddAttribute(25, "disabled", _busy);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmingForget = true));
            builder.AddEventStopPropagationAttribute(27, "onclick", true);
            builder.AddContent(28, "Forget this device");
            builder.CloseElement();

            if (LastError != null)
            {
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "device-cmd-error device-menu-error");
                builder.AddAttribute(31, "data-testid", "device-trust-flow-error");
                builder.AddContent(32, LastError);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The dialogs sit outside the Surface check, so they are in the render tree on every
        // surface, and their sequence numbers stay stable whichever branch above ran.
        builder.OpenComponent<ConfirmDialog>(33);
        builder.AddComponentParameter(34, "IsOpen", _confirmingUntrust);
        builder.AddComponentParameter(35, "Title", "Untrust this device?");
        builder.AddComponentParameter(36, "Message", UntrustMessage);
        builder.AddComponentParameter(37, "ConfirmLabel", "Untrust");
        builder.AddComponentParameter(38, "CancelLabel", "Keep trusted");
        builder.AddComponentParameter(39, "IsDestructive", true);
        builder.AddComponentParameter(40, "OnConfirmed", EventCallback.Factory.Create(this, ConfirmUntrustAsync));
        builder.AddComponentParameter(41, "OnCancelled", EventCallback.Factory.Create(this, () => _confirmingUntrust = false));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmDialog>(42);
        builder.AddComponentParameter(43, "IsOpen", _confirmingForget);
        builder.AddComponentParameter(44, "Title", "Forget this device?");
        builder.AddComponentParameter(45, "Message", ForgetMessage);
        builder.AddComponentParameter(46, "ConfirmLabel", "Forget device");
        builder.AddComponentParameter(47, "CancelLabel", "Keep device");
        builder.AddComponentParameter(48, "IsDestructive", true);
        builder.AddComponentParameter(49, "OnConfirmed", EventCallback.Factory.Create(this, ConfirmForgetAsync));
        builder.AddComponentParameter(50, "OnCancelled", EventCallback.Factory.Create(this, () => _confirmingForget = false));
        builder.CloseComponent();
    }

    /// <summary>
    /// The explicit in-app way to start trusting an already-paired device. Sends a
    /// single trust request and never retries.
    /// </summary>
    private async Task TrustAsync()
    {
        _trusting = true;
        try
        {
            // RunAsync always passes CancellationToken.None, so nothing here cancels the trust
            // request.
            await RunAsync(ct => Client.TrustDeviceAsync(new TrustDeviceRequest { DeviceUdid = DeviceUdid }, ct));
        }
        finally
        {
            _trusting = false;
        }
    }

    private Task ConfirmUntrustAsync()
    {
        // The flag is cleared before the command starts, so the dialog closes on the render made
        // while the request is in flight instead of after it finishes.
        _confirmingUntrust = false;

        return RunAsync(ct => Client.UntrustDeviceAsync(new UntrustDeviceRequest { DeviceUdid = DeviceUdid }, ct));
    }

    private Task ConfirmForgetAsync()
    {
        _confirmingForget = false;

        // AlsoUntrust is always true, so forgetting a device also revokes its trust in the same
        // request.
        return RunAsync(ct => Client.ForgetDeviceAsync(
            new ForgetDeviceRequest { DeviceUdid = DeviceUdid, AlsoUntrust = true },
            ct));
    }

    private async Task RunAsync(Func<CancellationToken, Task<DeviceCommandResult>> command)
    {
        // Both fields are set before the await, so the first render during the command shows
        // disabled buttons and no stale error from an earlier attempt.
        _busy = true;
        LastError = null;

        try
        {
            var result = await command(CancellationToken.None);

            if (!result.Success)
            {
                // A failed result with a null ErrorMessage shows the generic fallback text
                // instead.
                LastError = result.ErrorMessage ?? "Command failed.";
            }
        }
        finally
        {
            // If the command throws, the buttons are still re-enabled, but the exception leaves
            // the method and CommandCompleted is not raised.
            _busy = false;
        }

        // Converge on server truth after every command, including forget.
        await CommandCompleted.InvokeAsync();
    }
}
