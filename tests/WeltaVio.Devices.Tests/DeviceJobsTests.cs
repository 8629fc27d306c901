/*
 * Checks the device-state services as AddDeviceState wires them, run against StandIn device
 * folders on disk. The first three tests build a provider with StandIn.Services and cover listing
 * an attached device, forgetting a trusted one, and enabling Wi-Fi sync. The last test builds a
 * UsbmuxdHealthMonitor by hand. In it the service controller reports Paused, the socket probe
 * answers and no USB device is present, and the test expects a Healthy verdict.
 */
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.HostInterop;
using WeltaVio.Devices.HostInterop.Interfaces;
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
        // The view is queried only after StartAsync has completed, and the assertions rely on the
        // started host having already filled it.
        await services.GetRequiredService<IDeviceStateHost>().StartAsync(CancellationToken.None);

        var device = services.GetRequiredService<IDeviceStateView>().TryGetDevice(udid);

        Assert.NotNull(device);
        // A collection expression holding only Usb, compared element by element, so a device that
        // also reported Wi-Fi would fail here.
        Assert.Equal([DeviceTransport.Usb], device.Transports);
        Assert.Equal(BackupReadiness.Ready, device.Readiness.Readiness);
        // A device that disconnects later is listed with this as its last-seen time.
        Assert.Equal(device.LastPresentUtc, services.GetRequiredService<IDeviceRecordStore>().TryGet(udid)!.LastPresentUtc);
        // This guard is needed because the equality above would also pass if both times were null.
        Assert.NotNull(device.LastPresentUtc);
    }

    [Fact]
    public async Task Forget_UnpairsAndRemovesTheRecord()
    {
        var udid = StandIn.NewDevice(paired: true);
        await using var services = StandIn.Services();
        var trust = services.GetRequiredService<IDeviceTrustOperations>();
        // Trusting first gives Forget something to remove, so the null check on the record store
        // shows a removal rather than a record that never existed.
        await trust.TrustAsync(udid, CancellationToken.None);

        var result = await trust.ForgetAsync(udid, CancellationToken.None);

        Assert.Equal(ForgetOutcome.Success, result.Outcome);
        Assert.Null(result.Message);
        // Description rereads device.json, so this shows the unpair reached the device's own file
        // and not only the local record.
        Assert.False((bool)StandIn.Description(udid)["Paired"]!);
        Assert.Null(services.GetRequiredService<IDeviceRecordStore>().TryGet(udid));
    }

    [Fact]
    public async Task EnableWifiSync_SetsTheFlagOnAPairedDeviceOnly()
    {
        var paired = StandIn.NewDevice(paired: true);
        var unpaired = StandIn.NewDevice(paired: false);

        // EnableAsync is static and needs no provider. It returns true and writes the nested flag
        // only for the paired device.
        Assert.True(await UsbWifiSyncEnabler.EnableAsync(paired, CancellationToken.None));
        // Each null-forgiving index and the bool cast throw if a key along the path is missing, so
        // a missing flag also fails the test.
        Assert.True((bool)StandIn.Description(paired)["Lockdown"]!["com.apple.mobile.wireless_lockdown"]!["EnableWifiConnections"]!);
        Assert.False(await UsbWifiSyncEnabler.EnableAsync(unpaired, CancellationToken.None));
    }

    [Fact]
    public void AppleHealth_IsHealthyWhenTheClassicServiceSaysPausedButUsbmuxdAnswers()
    {
        // Only the socket probe, the service controller and the USB probe carry behaviour. Every
        // other collaborator is an inert proxy.
        using var monitor = new UsbmuxdHealthMonitor(NullLogger<UsbmuxdHealthMonitor>.Instance,
            Inert<IStatusBroadcaster>(), Inert<INotificationService>(), Inert<IAppleServiceRepairHelper>(),
            Inert<IDeviceDetector>(), Inert<IDeviceRegistry>(), new AnsweringMux(), new PausedService(), new NoUsbDevices(),
            Inert<IAppleDevicesInstallProbe>());

        // CurrentState is read straight after this call, so the assertion relies on the check
        // having finished by the time it returns.
        monitor.TriggerHealthCheckForTesting();

        Assert.Equal(UsbmuxdHealthState.Healthy, monitor.CurrentState);
    }

    /// <summary>
    /// DispatchProxy.Create needs T to be an interface and the proxy type to be non-sealed with a
    /// public parameterless constructor, which is why InertProxy is public.
    /// </summary>
    private static T Inert<T>() where T : class => DispatchProxy.Create<T, InertProxy>();

    public class InertProxy : DispatchProxy
    {
        /// <summary>
        /// Methods returning a plain Task get a completed task, so callers that await them do not
        /// hit null. Every other return type, Task&lt;T&gt; included, gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask : null;
    }

    private sealed class AnsweringMux : IUsbmuxSocketProbe
    {
        /// <summary>
        /// Reports a connected socket, one listed device and an empty failure reason.
        /// </summary>
        public Task<(bool Connected, int ListDevicesCount, string FailureReason)> ProbeAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult((true, 1, ""));
    }

    private sealed class PausedService : IServiceControllerProvider
    {
        /// <summary>
        /// Answers Paused for any service name passed in.
        /// </summary>
        public ServiceControllerStatus? GetServiceStatus(string serviceName) => ServiceControllerStatus.Paused;
    }

    private sealed class NoUsbDevices : IAppleUsbDeviceProbe
    {
        /// <summary>
        /// With no USB device present, the health verdict has to rest on the socket probe's answer.
        /// </summary>
        public bool AnyAppleUsbDevicePresent() => false;
        public IReadOnlyList<AppleUsbDeviceInfo> EnumerateAppleUsbDevices() => [];
    }
}
