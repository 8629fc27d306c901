/*
 * Serves the service-settings read and write endpoints, each body wrapped in
 * HandlerInvoker.RunAsync under the handler's name. The read path reloads the stored configuration
 * and projects it into a response, adding the resolved storage root, the override flag and the
 * storage path inventory. The write path copies request values onto the injected
 * ServiceConfiguration and sends any storage-root change through StorageRootChangeGate and
 * StorageRootWriter. It then persists the configuration and, only after that, broadcasts a
 * settings-changed event tagged with the caller's connection id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

internal static class SettingsHandlers
{
    public static Task<IResult> GetServiceSettings(
        GetServiceSettingsRequest request,
        ServiceConfiguration config,
        IConfigurationManager configurationManager,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(GetServiceSettings), async () =>
        {
            // Re-read the configuration so changes saved by other components are
            // visible to the UI on every refresh.
            var cached = await configurationManager.GetConfigurationAsync(cancellationToken);
            // When the configuration manager returns null, the injected configuration is used
            // instead, so a response is still built from some settings object.
            var effective = cached ?? config;

            return new GetServiceSettingsResponse
            {
                Success = true,
                EnableLinkPreviews = effective.EnableLinkPreviews,
                ShowNotifications = effective.ShowNotifications,
                StorageRoot = StorageSurfaceScope.ResolveMachineRoot(effective.Storage),
                StorageRootIsOverridden = StorageRootOverride.ConfiguredRoot() is not null,
                DefaultExportFolder = effective.Storage.Reports,
                NetworkBackupEnabled = effective.Experimental.NetworkBackupEnabled,
                ShowDeviceDiagnostics = effective.Experimental.ShowDeviceDiagnostics,
                UsbMux = effective.UsbMux,
                WebSessionThemePreference = effective.WebSession.ThemePreference,
                WebSessionActiveSection = effective.WebSession.ActiveSection,
                WebSessionSelectedDeviceUdid = effective.WebSession.SelectedDeviceUdid,
                WebSessionImageScale = effective.WebSession.ImageScale,
                ShowDateTimeToggle = effective.WebSession.ShowDateTimeToggle,
                ShowTapbacksToggle = effective.WebSession.ShowTapbacksToggle,
                ShowDeletedToggle = effective.WebSession.ShowDeletedToggle,
                ShowUnknownToggle = effective.WebSession.ShowUnknownToggle,
                ShowDeletedMessages = effective.WebSession.ShowDeletedMessages,
                StoragePaths = Diagnostics.StoragePathInventory.Compose(effective.Storage),
            };
        }, cancellationToken);

    public static Task<IResult> UpdateServiceSettings(
        UpdateServiceSettingsRequest request,
        ServiceConfiguration config,
        IConfigurationManager configurationManager,
        ISettingsEventBroadcaster settingsEventBroadcaster,
        IStateMachineRepository stateMachines,
        HttpContext httpContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(UpdateServiceSettings), async () =>
        {
            // These first seven fields are copied exactly as sent, whereas the fields from
            // ShowDateTimeToggle down use ?? so an omitted (null) value keeps the current setting.
            config.EnableLinkPreviews = request.EnableLinkPreviews;
            config.Experimental.NetworkBackupEnabled = request.NetworkBackupEnabled;
            config.Experimental.ShowDeviceDiagnostics = request.ShowDeviceDiagnostics;
            config.WebSession.ThemePreference = request.WebSessionThemePreference;
            config.WebSession.ActiveSection = request.WebSessionActiveSection;
            config.WebSession.SelectedDeviceUdid = request.WebSessionSelectedDeviceUdid;
            config.WebSession.ImageScale = request.WebSessionImageScale;
            config.WebSession.ShowDateTimeToggle = request.ShowDateTimeToggle ?? config.WebSession.ShowDateTimeToggle;
            config.WebSession.ShowTapbacksToggle = request.ShowTapbacksToggle ?? config.WebSession.ShowTapbacksToggle;
            config.WebSession.ShowDeletedToggle = request.ShowDeletedToggle ?? config.WebSession.ShowDeletedToggle;
            config.WebSession.ShowUnknownToggle = request.ShowUnknownToggle ?? config.WebSession.ShowUnknownToggle;
            config.WebSession.ShowDeletedMessages = request.ShowDeletedMessages ?? config.WebSession.ShowDeletedMessages;
            config.ShowNotifications = request.ShowNotifications ?? config.ShowNotifications;
            config.UsbMux = request.UsbMux ?? config.UsbMux;
            // A DefaultExportFolder set here is cleared to null again if the same request changes
            // the storage root, because Reports is reset with the other categories below.
            config.Storage.Reports = request.DefaultExportFolder ?? config.Storage.Reports;

            // Resolve storage BEFORE persisting settings so an invalid new root leaves
            // the running service on its current, working storage (fail-first).
            if (request.StorageRoot is not null)
            {
                // A blank or whitespace-only StorageRoot means no custom root: newRoot becomes
                // null, the gate and writer are skipped, and the reset below puts Default back to
                // null. A null StorageRoot skips this whole block and leaves storage settings
                // alone.
                var newRoot = string.IsNullOrWhiteSpace(request.StorageRoot) ? null : request.StorageRoot.Trim();
                if (newRoot is not null)
                {
                    // Throws on any rejection (environment override, a busy device, an unusable
                    // folder, or a non-empty folder without ConfirmNonEmptyStorageRoot), which
                    // ends the handler before the writer, persistence or broadcast run.
                    StorageRootChangeGate.Verify(newRoot, request.ConfirmNonEmptyStorageRoot, stateMachines);

                    var running = StorageRoot.Resolve();
                    // The pointer is written only when the new root differs from the currently
                    // resolved one, compared case-insensitively; D:\Data and d:\data count as the
                    // same root and skip the write.
                    if (!string.Equals(running, newRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        await StorageRootWriter.WriteAsync(newRoot, cancellationToken);
                    }
                }

                // Keep the persisted config coherent with the new root: when a root is
                // set, every category lives under it even if an explicit Backups or
                // Databases override was left over from direct config editing.
                if (!string.Equals(config.Storage.Default, newRoot, StringComparison.OrdinalIgnoreCase))
                {
                    config.Storage.Default = newRoot;
                    config.Storage.Backups = null;
                    config.Storage.Databases = null;
                    config.Storage.Reports = null;
                    config.Storage.Logs = null;
                    config.Storage.Attachments = null;
                    config.Storage.Thumbnails = null;
                }
            }

            // Reached only after the gate and the writer have succeeded, so a rejected storage
            // change is never persisted.
            await configurationManager.UpdateConfigurationAsync(config, cancellationToken);

            // The event goes out after persistence and carries the root and override flag
            // recomputed from the updated config, plus the caller's connection id or null.
            await settingsEventBroadcaster.BroadcastSettingsChangedAsync(new WeltaVio.Core.IPC.Events.ServiceSettingsChangedEvent
            {
                EnableLinkPreviews = config.EnableLinkPreviews,
                ShowNotifications = config.ShowNotifications,
                NetworkBackupEnabled = config.Experimental.NetworkBackupEnabled,
                ShowDeviceDiagnostics = config.Experimental.ShowDeviceDiagnostics,
                StorageRoot = StorageSurfaceScope.ResolveMachineRoot(config.Storage),
                StorageRootIsOverridden = StorageRootOverride.ConfiguredRoot() is not null,
            }, ReadOriginConnectionId(httpContext), cancellationToken);

            return new UpdateServiceSettingsResponse { Success = true };
        }, cancellationToken);

    private static string? ReadOriginConnectionId(HttpContext httpContext)
    {
        // A missing header gives an empty string here, and any blank value maps to null, so the
        // broadcaster receives no origin id.
        var raw = httpContext.Request.Headers["X-Connection-Id"].ToString();
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }
}
