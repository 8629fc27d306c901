/*
 * Links devices to an owner SID and holds per-device backup time and identity. Ownership is
 * checked asynchronously from a Device or synchronously from a UDID. Registrations are looked up
 * by owner SID as a list, or by UDID with a possible null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IDeviceRegistry
{

    Task<bool> IsDeviceOwnedByAsync(Device device, string userSid, CancellationToken cancellationToken = default);

    bool IsDeviceOwnedBy(string udid, string ownerSid);

    Task RegisterDeviceAsync(Device device, string userSid, CancellationToken cancellationToken = default);

    void UpdateLastBackupTime(string udid, DateTime backupTime);

    void UpdateDeviceIdentity(string udid, string deviceName, string deviceModel, string productVersion);

    List<DeviceRegistration> GetDevicesBySid(string ownerSid);

    DeviceRegistration? GetDevice(string udid);
}
