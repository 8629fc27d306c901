using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Blazor-side client for the Settings + Updates surfaces.
/// </summary>
internal interface ISettingsClient
{
    /// <summary>
    /// A null result means no snapshot could be read, so callers must not treat it as empty
    /// settings.
    /// </summary>
    Task<SettingsSnapshot?> GetSettingsAsync(CancellationToken cancellationToken = default);
    Task<SettingsWriteResult> UpdateSettingsAsync(SettingsSnapshot settings, CancellationToken cancellationToken = default);
    Task<UpdateStatusSnapshot?> GetUpdateStatusAsync(CancellationToken cancellationToken = default);
    Task<UpdateStatusSnapshot?> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The deferral time is taken as UTC; a local DateTime is not converted here.
    /// </summary>
    Task<SettingsWriteResult> DeferUpdateAsync(DateTime deferUntilUtc, CancellationToken cancellationToken = default);
    Task<SettingsWriteResult> RedeemLicenseAsync(string token, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null maxLines leaves the line limit up to the host, unlike IDeviceClient, which defaults
    /// to 500.
    /// </summary>
    Task<DeviceLogSnapshot?> GetDeviceLogAsync(string udid, int? maxLines = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body reports the host as unreachable, so an implementation that does not
    /// override it never looks as if it applied an update.
    /// </summary>
    Task<UpdateApplyResult> ApplyUpdateAsync(string version, CancellationToken cancellationToken = default)
        => Task.FromResult(UpdateApplyResult.Unreachable());

    /// <summary>
    /// The default body finishes at once without contacting the host.
    /// </summary>
    Task AcknowledgeRestartAsync(string applyId, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Sets (or clears with <c>null</c>) the Settings storage-root override on the host.
    /// The default implementation reports <see cref="SettingsWriteResult.Fail" />.
    /// </summary>
    Task<SettingsWriteResult> SetStorageRootAsync(
        string? root,
        bool confirmNonEmpty = false,
        CancellationToken cancellationToken = default)
        => Task.FromResult(SettingsWriteResult.Fail("NOT_SUPPORTED", "Changing the storage location is not supported here."));

    /// <summary>
    /// Returns the host's running build version, or <c>null</c> when it is not available.
    /// </summary>
    Task<string?> GetServiceVersionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// Saves a support bundle through the host; the default implementation returns <c>null</c>.
    /// </summary>
    public Task<SaveSupportBundleResponse?> SaveSupportBundleAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<SaveSupportBundleResponse?>(null);
}
