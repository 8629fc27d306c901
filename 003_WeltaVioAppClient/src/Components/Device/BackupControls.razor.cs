/*
 * Three button handlers each build a request carrying DeviceUdid and hand a client call to
 * RunAsync. RunAsync marks the component busy, clears the previous error and awaits the command.
 * It records either the result's error message or a fixed service-unreachable message for
 * transport faults, then raises CommandCompleted once the attempt has settled.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// The backup command buttons for one device. <see cref="CancelAsync"/> carries the
/// device UDID on the payload, because a real CancellationToken cannot cross the
/// fire-and-forget @onclick boundary.
/// </summary>
public partial class BackupControls
{
    /// <summary>
    /// True only while RunAsync is awaiting a command; it is cleared in the finally block.
    /// </summary>
    private bool _busy;

    [Parameter, EditorRequired] public IDeviceClient Client { get; set; } = null!;

    [Parameter, EditorRequired] public string DeviceUdid { get; set; } = string.Empty;

    [Parameter] public DeviceState State { get; set; }

    [Parameter] public DeviceCommandSurface Surface { get; set; } = DeviceCommandSurface.Card;

    /// <summary>
    /// Raised after any backup command attempt (success or failure) resolves.
    /// </summary>
    [Parameter] public EventCallback CommandCompleted { get; set; }

    private string? LastError { get; set; }

    private Task StartBackupAsync() =>
        RunAsync(ct => Client.StartBackupAsync(new StartBackupRequest
        {
            DeviceUdid = DeviceUdid,
        }, ct));

    private Task ExtractAsync() =>
        RunAsync(ct => Client.ExtractMessagesAsync(new ExtractMessagesRequest
        {
            DeviceUdid = DeviceUdid,
        }, ct));

    private Task CancelAsync() =>
        RunAsync(ct => Client.CancelBackupAsync(new CancelBackupRequest
        {
            DeviceUdid = DeviceUdid,
        }, ct));

    private async Task RunAsync(System.Func<CancellationToken, Task<DeviceCommandResult>> command)
    {
        _busy = true;
        // Cleared before each attempt, so a stale error never outlives a later successful command.
        LastError = null;
        try
        {
            // A failed result with a null ErrorMessage falls back to the generic "Command failed."
            // text.
            var result = await command(CancellationToken.None);
            if (!result.Success)
                LastError = result.ErrorMessage ?? "Command failed.";
        }
        catch (System.Exception ex) when (DeviceCardPresentation.IsTransportFault(ex))
        {
            LastError = "Can't reach the WeltaVio service. Make sure it's running, then try again.";
        }
        finally
        {
            // Resetting in finally clears the busy state even when an exception escapes the catch
            // filter.
            _busy = false;
        }

        // Raised after the try block finishes, so LastError and _busy already hold their final
        // values.
        await CommandCompleted.InvokeAsync();
    }
}
