using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Shell.TitleBar;

/// <summary>
/// Native-shell bootstrap transport for the `/api/health` + `/api/devices`
/// native GET pair against the already-verified service origin.
/// </summary>
public interface IShellReadApiTransport
{
    /// <summary>
    /// Base origin used for both GET requests.
    /// </summary>
    string Origin { get; }

    Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken);

    Task<ShellServiceIdentity> GetServiceIdentityAsync(CancellationToken cancellationToken);
}
