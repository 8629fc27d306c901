/*
 * Subscribe takes an IDeviceDetector. Connect and disconnect are handled asynchronously from
 * DeviceEventArgs, and AutoBackupRequested and DeviceDisconnectedRequested are raised as events.
 */
using System;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces.Orchestration;

public interface IDeviceEventCoordinator
{
    event EventHandler<DeviceEventArgs>? AutoBackupRequested;

    event EventHandler<DeviceEventArgs>? DeviceDisconnectedRequested;

    Task HandleDeviceConnectedAsync(DeviceEventArgs e);

    Task HandleDeviceDisconnectedAsync(DeviceEventArgs e);

    void Subscribe(IDeviceDetector deviceDetector);
}
