using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Blazor-side client for the Desktop host's <c>/api/devices</c> surface.
/// </summary>
public interface IDeviceClient
{
    /// <summary>Lists every device the host can see.</summary>
    Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Fetches a single device by its UDID.</summary>
    Task<DeviceInfo> GetDeviceAsync(string deviceUdid, CancellationToken cancellationToken = default);

    /// <summary>Requests the host start a backup.</summary>
    Task<DeviceCommandResult> StartBackupAsync(StartBackupRequest request, CancellationToken cancellationToken = default);

    /// <summary>Cancels an in-flight backup.</summary>
    Task<DeviceCommandResult> CancelBackupAsync(CancelBackupRequest request, CancellationToken cancellationToken = default);

    /// <summary>Requests a message extraction.</summary>
    Task<DeviceCommandResult> ExtractMessagesAsync(ExtractMessagesRequest request, CancellationToken cancellationToken = default);

    /// <summary>Sends a pairing (trust) request to the host.</summary>
    Task<DeviceCommandResult> TrustDeviceAsync(TrustDeviceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Untrusts a device.</summary>
    Task<DeviceCommandResult> UntrustDeviceAsync(UntrustDeviceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Forgets a device.</summary>
    Task<DeviceCommandResult> ForgetDeviceAsync(ForgetDeviceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Toggles Wi-Fi sync on the device.</summary>
    Task<DeviceCommandResult> EnableWifiSyncAsync(EnableWifiSyncRequest request, CancellationToken cancellationToken = default);

    /// <summary>Re-initiates device communication.</summary>
    Task<DeviceCommandResult> RepairConnectionAsync(RepairConnectionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Returns the backup-history log for a device.</summary>
    Task<IReadOnlyList<BackupHistoryDto>> GetBackupHistoryAsync(string deviceUdid, int limit = 20, CancellationToken cancellationToken = default);

    /// <summary>Returns the device session log entries.</summary>
    Task<IReadOnlyList<DeviceLogEntry>> GetDeviceLogAsync(string deviceUdid, int maxLines = 500, CancellationToken cancellationToken = default);

    /// <summary>Returns the integrity report for the device's backup.</summary>
    Task<IntegrityReport> GetIntegrityReportAsync(string deviceUdid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns extraction timings, or null when unavailable. Part of
    /// assembly <c>WeltaVio.App.Client</c>
    /// </summary>
    public Task<ExtractionTimingsDto?> GetExtractionTimingsAsync(
        string deviceUdid,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<ExtractionTimingsDto?>(null);

    /// <summary>Part of assembly <c>WeltaVio.App.Client</c></summary>
    public Task<GetDiagnosticsHarvestResponse?> GetDiagnosticsHarvestAsync(
        GetDiagnosticsHarvestRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<GetDiagnosticsHarvestResponse?>(null);
}
