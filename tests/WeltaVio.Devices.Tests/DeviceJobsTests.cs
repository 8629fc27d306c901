using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.DeviceState;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.Tests;

/// <summary>The device jobs through 001's own classes as AddDeviceState joins them.</summary>
public class DeviceJobsTests
{
    [Fact]
    public async Task ListDevices_ShowsAnAttachedDeviceReadyOverUsb()
    {
        var udid = StandIn.NewDevice(paired: true);
        await using var services = StandIn.Services();
        await services.GetRequiredService<IDeviceStateHost>().StartAsync(CancellationToken.None);

        var device = services.GetRequiredService<IDeviceStateView>().TryGetDevice(udid);

        Assert.NotNull(device);
        Assert.Equal([DeviceTransport.Usb], device.Transports);
        Assert.Equal(BackupReadiness.Ready, device.Readiness.Readiness);
        // A device that disconnects later is listed with this as its last-seen time.
        Assert.Equal(device.LastPresentUtc, services.GetRequiredService<IDeviceRecordStore>().TryGet(udid)!.LastPresentUtc);
        Assert.NotNull(device.LastPresentUtc);
    }

    [Fact]
    public async Task Forget_UnpairsAndRemovesTheRecord()
    {
        var udid = StandIn.NewDevice(paired: true);
        await using var services = StandIn.Services();
        var trust = services.GetRequiredService<IDeviceTrustOperations>();
        await trust.TrustAsync(udid, CancellationToken.None);

        var result = await trust.ForgetAsync(udid, CancellationToken.None);

        Assert.Equal(ForgetOutcome.Success, result.Outcome);
        Assert.Null(result.Message);
        Assert.False((bool)StandIn.Description(udid)["Paired"]!);
        Assert.Null(services.GetRequiredService<IDeviceRecordStore>().TryGet(udid));
    }

    [Fact]
    public async Task EnableWifiSync_SetsTheFlagOnAPairedDeviceOnly()
    {
        var paired = StandIn.NewDevice(paired: true);
        var unpaired = StandIn.NewDevice(paired: false);

        Assert.True(await UsbWifiSyncEnabler.EnableAsync(paired, CancellationToken.None));
        Assert.True((bool)StandIn.Description(paired)["Lockdown"]!["com.apple.mobile.wireless_lockdown"]!["EnableWifiConnections"]!);
        Assert.False(await UsbWifiSyncEnabler.EnableAsync(unpaired, CancellationToken.None));
    }
}
