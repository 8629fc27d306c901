namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Periodic + on-demand monitor of usbmuxd health; subscribers observe state
///     transitions via <see cref="StateChanged"/>.
/// </summary>
public interface IUsbmuxdHealthMonitor : IDisposable
{
    /// <summary>The most recent observed state.</summary>
    WeltaVio.Devices.Contracts.Enums.UsbmuxdHealthState CurrentState { get; }

    /// <summary>
    ///     Most-recent detection-counter snapshot, or null if none has been observed.
    ///     Tuple is <c>(appleUsbDeviceCount, muxDeviceCount)</c>.
    /// </summary>
    (int AppleUsbDeviceCount, int? MuxDeviceCount)? DetectionCounts { get; }

    /// <summary>
    ///     Raised on every state transition.
    /// </summary>
    event EventHandler<WeltaVio.Devices.Contracts.Enums.UsbmuxdHealthState>? StateChanged;

    /// <summary>Starts monitoring.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops monitoring.</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Attempts a repair of the Apple Mobile Device Service.
    /// </summary>
    Task<WeltaVio.Devices.Contracts.Enums.RepairOutcome> TryRepairAsync(
        CancellationToken cancellationToken = default);
}
