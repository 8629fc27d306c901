/*
 * The settings client for the service. It maps settings, update, licence, device-log, version and
 * support-bundle responses into the page's own snapshot and result types. Write calls go through
 * ToWriteResult, which substitutes a fixed code and text when the service gives none. Reads mostly
 * turn a refusal into null. CheckForUpdatesAsync, ApplyUpdateAsync and GetDeviceLogAsync instead
 * answer with a result that carries the failure, and SaveSupportBundleAsync passes the response
 * through as it is. SetStorageRootAsync is a read followed by a write: it sends back the settings
 * it has just read with only the root changed.
 */
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// The production <see cref="ISettingsClient"/> over the service's settings, update, licence and
/// diagnostics endpoints. Settings and update calls carry this page's hub connection id (the
/// settings transport), so the page can tell its own changes from another window's; the storage
/// root goes through the page transport, which keeps the service's refusal code.
/// </summary>
internal sealed class HttpSettingsClient : ISettingsClient
{
    private readonly WebRpcTransport _web;
    private readonly SettingsRpcTransport _settings;

    /// <summary>
    /// Both transports are required; either one being null throws ArgumentNullException.
    /// </summary>
    internal HttpSettingsClient(WebRpcTransport web, SettingsRpcTransport settings)
    {
        _web = web ?? throw new ArgumentNullException(nameof(web));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public async Task<SettingsSnapshot?> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // A refusal yields null. A missing storage root becomes an empty string, so the snapshot
        // never holds a null root.
        var r = await _settings.SendAsync<GetServiceSettingsRequest, GetServiceSettingsResponse>(
            ApiEndpoints.Settings.Get, new GetServiceSettingsRequest(), cancellationToken).ConfigureAwait(false);
        return r.Success
            ? new SettingsSnapshot(
                r.EnableLinkPreviews,
                r.StorageRoot ?? string.Empty,
                r.NetworkBackupEnabled,
                r.WebSessionThemePreference,
                r.WebSessionActiveSection,
                r.WebSessionSelectedDeviceUdid,
                r.ShowDeviceDiagnostics,
                r.WebSessionImageScale,
                r.ShowDateTimeToggle,
                r.ShowTapbacksToggle,
                r.ShowDeletedToggle,
                r.ShowUnknownToggle,
                r.StorageRootIsOverridden,
                r.StoragePaths,
                r.ShowDeletedMessages,
                r.ShowNotifications,
                r.UsbMux,
                r.DefaultExportFolder)
            : null;
    }

    /// <summary>Writes every setting but the storage root, which only <see cref="SetStorageRootAsync"/> changes.</summary>
    public async Task<SettingsWriteResult> UpdateSettingsAsync(SettingsSnapshot settings, CancellationToken cancellationToken = default)
    {
        // A null snapshot throws before any request is made. The request is built by ToRequest,
        // which sets no storage root.
        ArgumentNullException.ThrowIfNull(settings);
        var response = await _settings.SendAsync<UpdateServiceSettingsRequest, UpdateServiceSettingsResponse>(
            ApiEndpoints.Settings.Update, ToRequest(settings), cancellationToken).ConfigureAwait(false);
        return ToWriteResult(response);
    }

    public async Task<UpdateStatusSnapshot?> GetUpdateStatusAsync(CancellationToken cancellationToken = default)
    {
        var r = await _settings.SendAsync<GetUpdateStatusRequest, GetUpdateStatusResponse>(
            ApiEndpoints.Updates.GetStatus, new GetUpdateStatusRequest(), cancellationToken).ConfigureAwait(false);
        // This path always records Success as true, because a refusal has already been turned into
        // null.
        return r.Success
            ? new UpdateStatusSnapshot(true, r.Channel, r.UpdateAvailable, r.AvailableVersion, r.ReleaseNotesUrl,
                r.LastCheckUtc, r.DeferUntilUtc, r.InstallUri, r.AvailableDisplayVersion)
            : null;
    }

    public async Task<UpdateStatusSnapshot?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var r = await _settings.SendAsync<CheckForUpdatesRequest, CheckForUpdatesResponse>(
            ApiEndpoints.Updates.CheckNow, new CheckForUpdatesRequest(), cancellationToken).ConfigureAwait(false);
        // A failed check still answers, with Success false and no check time.
        return new UpdateStatusSnapshot(r.Success, r.Channel, r.UpdateAvailable, r.AvailableVersion, r.ReleaseNotesUrl,
            r.Success ? r.CheckedAtUtc : null, null, r.InstallUri, r.AvailableDisplayVersion);
    }

    public async Task<SettingsWriteResult> DeferUpdateAsync(DateTime deferUntilUtc, CancellationToken cancellationToken = default)
    {
        // The deferral time is sent as given, and the answer is reduced to success or a coded
        // failure.
        var response = await _settings.SendAsync<DeferUpdateRequest, DeferUpdateResponse>(
            ApiEndpoints.Updates.Defer, new DeferUpdateRequest { DeferUntilUtc = deferUntilUtc }, cancellationToken).ConfigureAwait(false);
        return ToWriteResult(response);
    }

    public async Task<SettingsWriteResult> RedeemLicenseAsync(string token, CancellationToken cancellationToken = default)
    {
        // The licence token goes to the service unchanged, and a refusal keeps the service's code
        // and text when it gives them.
        var response = await _settings.SendAsync<RedeemLicenseRequest, RedeemLicenseResponse>(
            ApiEndpoints.License.Redeem, new RedeemLicenseRequest { Token = token }, cancellationToken).ConfigureAwait(false);
        return ToWriteResult(response);
    }

    public async Task<DeviceLogSnapshot?> GetDeviceLogAsync(string udid, int? maxLines = null, CancellationToken cancellationToken = default)
    {
        var r = await _web.SendAsync<GetDeviceLogRequest, GetDeviceLogResponse>(
            ApiEndpoints.Diagnostics.GetDeviceLog, new GetDeviceLogRequest { Udid = udid, MaxLines = maxLines }, cancellationToken).ConfigureAwait(false);
        // Each entry is copied into a DeviceLogLine with its time, level and text. A refusal gives
        // a snapshot with Success false, Truncated false and no lines, never null.
        return r.Success
            ? new DeviceLogSnapshot(true, r.Truncated, r.Entries.Select(e => new DeviceLogLine(e.TimestampUtc, e.Level, e.Message)).ToList())
            : new DeviceLogSnapshot(false, false, []);
    }

    public async Task<UpdateApplyResult> ApplyUpdateAsync(string version, CancellationToken cancellationToken = default)
    {
        var r = await _settings.SendAsync<ApplyUpdateRequest, ApplyUpdateResponse>(
            ApiEndpoints.Updates.Apply, new ApplyUpdateRequest { Version = version }, cancellationToken).ConfigureAwait(false);
        // A transport failure reads as unreachable; a refusal keeps the service's cause and text.
        return r.Success || r.RefusalCause is not null || r.RefusalMessage is not null
            ? new UpdateApplyResult(r.Success, r.Outcome, r.RefusalCause, r.RefusalMessage, r.RetryAfterUtc)
            : UpdateApplyResult.Unreachable();
    }

    /// <summary>
    /// The service changes the root through its settings update, which also rewrites the other
    /// settings: they are read first and sent back unchanged.
    /// </summary>
    public async Task<SettingsWriteResult> SetStorageRootAsync(string? root, bool confirmNonEmpty = false, CancellationToken cancellationToken = default)
    {
        var current = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        // If the current settings cannot be read, nothing is written and the caller gets the
        // SETTINGS_UNAVAILABLE code.
        if (current is null)
        {
            return SettingsWriteResult.Fail("SETTINGS_UNAVAILABLE", "Couldn't read the current settings from the WeltaVio service.");
        }

        // ToRequest copies every other setting from the snapshot just read, so only the root and
        // the confirmation flag differ from what the service holds.
        var request = ToRequest(current);
        // An empty string (not null) asks the service to return to its built-in location.
        request.StorageRoot = root ?? string.Empty;
        // Unless the caller passes true, the flag goes out as false.
        request.ConfirmNonEmptyStorageRoot = confirmNonEmpty;
        // This write uses the page transport rather than the settings transport that
        // UpdateSettingsAsync uses.
        var response = await _web.SendAsync<UpdateServiceSettingsRequest, UpdateServiceSettingsResponse>(
            ApiEndpoints.Settings.Update, request, cancellationToken).ConfigureAwait(false);
        return ToWriteResult(response);
    }

    public async Task<string?> GetServiceVersionAsync(CancellationToken cancellationToken = default)
    {
        var r = await _web.SendAsync<GetStatusRequest, GetStatusResponse>(
            ApiEndpoints.Infrastructure.Status, new GetStatusRequest(), cancellationToken).ConfigureAwait(false);
        // Null means the service refused; otherwise the service's reported version is returned.
        return r.Success ? r.ServiceVersion : null;
    }

    /// <summary>
    /// No Success check is made here; the caller reads the response's own success and error fields.
    /// </summary>
    public async Task<SaveSupportBundleResponse?> SaveSupportBundleAsync(CancellationToken cancellationToken = default) =>
        await _web.SendAsync<SaveSupportBundleRequest, SaveSupportBundleResponse>(
            ApiEndpoints.Diagnostics.SaveSupportBundle, new SaveSupportBundleRequest(), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// StorageRoot and ConfirmNonEmptyStorageRoot are left unset on the new request. That is how
    /// UpdateSettingsAsync leaves the root alone and why SetStorageRootAsync sets both fields
    /// afterwards.
    /// </summary>
    private static UpdateServiceSettingsRequest ToRequest(SettingsSnapshot s) => new()
    {
        EnableLinkPreviews = s.EnableLinkPreviews,
        NetworkBackupEnabled = s.NetworkBackupEnabled,
        ShowDeviceDiagnostics = s.ShowDeviceDiagnostics,
        UsbMux = s.UsbMux,
        WebSessionThemePreference = s.WebSessionThemePreference,
        WebSessionActiveSection = s.WebSessionActiveSection,
        WebSessionSelectedDeviceUdid = s.WebSessionSelectedDeviceUdid,
        WebSessionImageScale = s.WebSessionImageScale,
        ShowNotifications = s.ShowNotifications,
        ShowDateTimeToggle = s.ShowDateTimeToggle,
        ShowTapbacksToggle = s.ShowTapbacksToggle,
        ShowDeletedToggle = s.ShowDeletedToggle,
        ShowUnknownToggle = s.ShowUnknownToggle,
        ShowDeletedMessages = s.ShowDeletedMessages,
        DefaultExportFolder = s.DefaultExportFolder,
    };

    /// <summary>
    /// For example, a refusal with neither code nor message gives Fail("UNKNOWN", "The WeltaVio
    /// service refused the change.").
    /// </summary>
    private static SettingsWriteResult ToWriteResult(WeltaVio.Core.IPC.Messages.ResponseBase response) =>
        response.Success
            ? SettingsWriteResult.Ok()
            : SettingsWriteResult.Fail(response.ErrorCode ?? "UNKNOWN", response.ErrorMessage ?? "The WeltaVio service refused the change.");
}
