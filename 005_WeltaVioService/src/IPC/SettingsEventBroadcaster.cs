/*
 * Sends a settings-changed event to every client connected to the event hub, or to every client
 * except the originating connection when one is given. The event's timestamp is set on the
 * caller's own object before sending. Any exception thrown while sending is caught and logged as a
 * warning, so the task does not fault because of it. The constructor rejects a null hub context or
 * logger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Service.Hubs;

namespace WeltaVio.Service.IPC;

/// <summary>
/// Broadcasts <see cref="ServiceSettingsChangedEvent"/> frames to connected
/// SignalR clients via <see cref="EventHub"/>, optionally excluding the
/// connection that originated the change.
/// </summary>
public sealed class SettingsEventBroadcaster : ISettingsEventBroadcaster
{
    private readonly IHubContext<EventHub, IEventHubClient> _hubContext;
    private readonly ILogger<SettingsEventBroadcaster> _logger;

    public SettingsEventBroadcaster(
        IHubContext<EventHub, IEventHubClient> hubContext,
        ILogger<SettingsEventBroadcaster> logger)
    {
        ArgumentNullException.ThrowIfNull(hubContext);
        ArgumentNullException.ThrowIfNull(logger);

        _hubContext = hubContext;
        _logger = logger;
    }

    public async Task BroadcastSettingsChangedAsync(
        ServiceSettingsChangedEvent settingsEvent,
        string? originConnectionId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settingsEvent);

        // Stamp the event with the broadcast time.
        settingsEvent.Timestamp = DateTime.UtcNow;

        // By this point the event is already stamped, so the caller's object keeps the new
        // timestamp even if the send below fails.
        try
        {
            // A null, empty or whitespace origin id means nobody is excluded. For example, "" goes
            // to all clients, while "abc" goes to all except connection "abc".
            var clients = string.IsNullOrWhiteSpace(originConnectionId)
                ? _hubContext.Clients.All
                : _hubContext.Clients.AllExcept(new[] { originConnectionId });

            await clients.ServiceSettingsChanged(settingsEvent).ConfigureAwait(false);

            // Logs only whether a storage root and an origin were present, not their values.
            _logger.LogDebug(
                "Broadcast ServiceSettingsChanged (linkPreviews={EnableLinkPreviews}, networkBackup={NetworkBackupEnabled}, hasStorageRoot={HasStorageRoot}, excludedOrigin={HasOrigin})",
                settingsEvent.EnableLinkPreviews,
                settingsEvent.NetworkBackupEnabled,
                !string.IsNullOrWhiteSpace(settingsEvent.StorageRoot),
                !string.IsNullOrWhiteSpace(originConnectionId));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to broadcast ServiceSettingsChanged (excludedOrigin={HasOrigin})",
                !string.IsNullOrWhiteSpace(originConnectionId));
        }
    }
}
