/*
 * Snapshot the title bar shows: chosen device name and UDID, connection state and device chips.
 */
using System.Collections.Generic;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Shell.TitleBar;

public readonly record struct ShellDeviceStatus(
    string? DeviceName,
    string? DeviceUdid,
    ShellConnectionStatus Connection,
    IReadOnlyList<ShellDeviceChip>? Devices = null)
{
    /// <summary>
    /// A null chip list passed to the constructor becomes an empty list.
    /// </summary>
    public IReadOnlyList<ShellDeviceChip> Devices { get; init; } = Devices ?? System.Array.Empty<ShellDeviceChip>();

    public static ShellDeviceStatus Disconnected { get; } = new(null, null, ShellConnectionStatus.Disconnected);
    public static ShellDeviceStatus Connecting { get; } = new(null, null, ShellConnectionStatus.Connecting);
}
