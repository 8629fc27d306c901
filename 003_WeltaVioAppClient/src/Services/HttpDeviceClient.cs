/*
 * The production device client. Reads such as the device list, backup history, device log,
 * integrity report, timings and diagnostics harvest go out through the page transport. Backup,
 * extraction, trust, untrust, forget, Wi-Fi sync and repair commands go out through the device
 * transport. Most reads pass through Ensure, so a refused read throws HttpRequestException, but
 * the timings and harvest reads return null instead. Commands never throw for a refusal: ToResult
 * turns the response's Success flag into a DeviceCommandResult that the caller checks.
 */
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;
using WeltaVio.Devices.Contracts.Models.Dtos;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The production <see cref="IDeviceClient"/> over the service's device endpoints. Reads go
/// through the page transport; commands go through the device transport, which makes sure a
/// token is held before it sends.
/// </summary>
internal sealed class HttpDeviceClient : IDeviceClient
{
    private readonly WebRpcTransport _web;
    private readonly DeviceRpcTransport _device;

    /// <summary>
    /// Both transports are required, and a null one throws at construction rather than at the first
    /// call.
    /// </summary>
    internal HttpDeviceClient(WebRpcTransport web, DeviceRpcTransport device)
    {
        _web = web ?? throw new ArgumentNullException(nameof(web));
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        // The request carries no device. A refusal throws from Ensure, so an empty list always
        // means the service knows no device.
        var response = await _web.SendAsync<GetDevicesRequest, GetDevicesResponse>(
            ApiEndpoints.Devices.GetDevices, new GetDevicesRequest(), cancellationToken).ConfigureAwait(false);
        return Ensure(response).Devices;
    }

    public async Task<DeviceInfo> GetDeviceAsync(string deviceUdid, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceUdid);
        // No single-device endpoint is used. The whole list is fetched and searched, so each call
        // costs one full device-list round trip.
        var devices = await ListDevicesAsync(cancellationToken).ConfigureAwait(false);
        // The match is ordinal and so case-sensitive. If two entries share a UDID, the first one
        // wins, and a UDID not in the list throws KeyNotFoundException.
        return devices.FirstOrDefault(d => string.Equals(d.Udid, deviceUdid, StringComparison.Ordinal))
            ?? throw new KeyNotFoundException($"The service does not know device {deviceUdid}.");
    }

    public Task<DeviceCommandResult> StartBackupAsync(StartBackupRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<StartBackupRequest, StartBackupResponse>(ApiEndpoints.Devices.StartBackup, request, cancellationToken);

    public Task<DeviceCommandResult> CancelBackupAsync(CancelBackupRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<CancelBackupRequest, CancelBackupResponse>(ApiEndpoints.Devices.CancelBackup, request, cancellationToken);

    public Task<DeviceCommandResult> ExtractMessagesAsync(ExtractMessagesRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<ExtractMessagesRequest, ExtractMessagesResponse>(ApiEndpoints.Devices.ExtractMessages, request, cancellationToken);

    public async Task<DeviceCommandResult> TrustDeviceAsync(TrustDeviceRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Trust goes through the device transport directly rather than CommandAsync, because the
        // response carries an Outcome that has to be checked as well as the Success flag.
        var response = await _device.SendAsync<TrustDeviceRequest, TrustDeviceResponse>(
            ApiEndpoints.Devices.TrustDevice, request, cancellationToken).ConfigureAwait(false);
        // The service answers a declined or timed-out pairing with Success and the outcome.
        if (response.Success && response.Outcome != TrustOutcome.Trusted)
        {
            // Without a service message the text names the outcome, as in "The device was not
            // trusted (X)." where X is the outcome's name.
            return DeviceCommandResult.Fail(response.Message ?? $"The device was not trusted ({response.Outcome}).");
        }

        // The remaining cases are a Trusted success, which becomes Ok, and a refusal, which keeps
        // the service's ErrorMessage.
        return ToResult(response);
    }

    public Task<DeviceCommandResult> UntrustDeviceAsync(UntrustDeviceRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<UntrustDeviceRequest, UntrustDeviceResponse>(ApiEndpoints.Devices.UntrustDevice, request, cancellationToken);

    public Task<DeviceCommandResult> ForgetDeviceAsync(ForgetDeviceRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<ForgetDeviceRequest, ForgetDeviceResponse>(ApiEndpoints.Devices.ForgetDevice, request, cancellationToken);

    public Task<DeviceCommandResult> EnableWifiSyncAsync(EnableWifiSyncRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<EnableWifiSyncRequest, EnableWifiSyncResponse>(ApiEndpoints.Devices.EnableWifiSync, request, cancellationToken);

    public Task<DeviceCommandResult> RepairConnectionAsync(RepairConnectionRequest request, CancellationToken cancellationToken = default) =>
        CommandAsync<RepairConnectionRequest, RepairConnectionResponse>(ApiEndpoints.Devices.RepairConnection, request, cancellationToken);

    public async Task<IReadOnlyList<BackupHistoryDto>> GetBackupHistoryAsync(string deviceUdid, int limit = 20, CancellationToken cancellationToken = default)
    {
        // Unlike the integrity report, this read names the device in the request body. Limit
        // defaults to 20 entries.
        var response = await _web.SendAsync<GetBackupHistoryRequest, GetBackupHistoryResponse>(
            ApiEndpoints.Devices.GetBackupHistory,
            new GetBackupHistoryRequest { Udid = deviceUdid, Limit = limit },
            cancellationToken).ConfigureAwait(false);
        return Ensure(response).Entries;
    }

    public async Task<IReadOnlyList<DeviceLogEntry>> GetDeviceLogAsync(string deviceUdid, int maxLines = 500, CancellationToken cancellationToken = default)
    {
        // The device and a MaxLines cap, 500 by default, go in the request body.
        var response = await _web.SendAsync<GetDeviceLogRequest, GetDeviceLogResponse>(
            ApiEndpoints.Diagnostics.GetDeviceLog,
            new GetDeviceLogRequest { Udid = deviceUdid, MaxLines = maxLines },
            cancellationToken).ConfigureAwait(false);
        return Ensure(response).Entries;
    }

    /// <summary>The service reads the device from the active-device header, as for every device-context read.</summary>
    public async Task<IntegrityReport> GetIntegrityReportAsync(string deviceUdid, CancellationToken cancellationToken = default)
    {
        var response = await _web.SendAsync<GetIntegrityReportRequest, GetIntegrityReportResponse>(
            ApiEndpoints.Devices.GetIntegrityReport, new GetIntegrityReportRequest(), cancellationToken).ConfigureAwait(false);
        // A successful answer with no report still yields a report object with an empty chat list,
        // so callers never receive null.
        return Ensure(response).Report ?? new IntegrityReport { Chats = [] };
    }

    public async Task<ExtractionTimingsDto?> GetExtractionTimingsAsync(string deviceUdid, CancellationToken cancellationToken = default)
    {
        var response = await _web.SendAsync<GetExtractionTimingsRequest, GetExtractionTimingsResponse>(
            ApiEndpoints.Devices.GetExtractionTimings,
            new GetExtractionTimingsRequest { Udid = deviceUdid },
            cancellationToken).ConfigureAwait(false);
        // Null stands both for a refusal and for a success that carried no timings; callers cannot
        // tell the two apart.
        return response.Success ? response.Timings : null;
    }

    public async Task<GetDiagnosticsHarvestResponse?> GetDiagnosticsHarvestAsync(GetDiagnosticsHarvestRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _web.SendAsync<GetDiagnosticsHarvestRequest, GetDiagnosticsHarvestResponse>(
            ApiEndpoints.Devices.GetDiagnosticsHarvest, request, cancellationToken).ConfigureAwait(false);
        // On success the whole response is returned. On a refusal the caller gets null rather than
        // an exception.
        return response.Success ? response : null;
    }

    /// <summary>
    /// Shared by every command that needs no extra outcome check. It rejects a null request before
    /// anything is sent.
    /// </summary>
    private async Task<DeviceCommandResult> CommandAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken cancellationToken)
        where TRequest : RequestBase
        where TResponse : ResponseBase, new()
    {
        ArgumentNullException.ThrowIfNull(request);
        return ToResult(await _device.SendAsync<TRequest, TResponse>(endpoint, request, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Only the Success flag decides the result; a failure carries ErrorMessage, which may be null.
    /// </summary>
    private static DeviceCommandResult ToResult(ResponseBase response) =>
        response.Success ? DeviceCommandResult.Ok : DeviceCommandResult.Fail(response.ErrorMessage);

    /// <summary>A read the service refused is an error for the caller, not an empty answer.</summary>
    private static T Ensure<T>(T response)
        where T : ResponseBase =>
        response.Success
            ? response
            : throw new HttpRequestException(response.ErrorMessage ?? response.ErrorCode ?? "The service refused the request.");
}
