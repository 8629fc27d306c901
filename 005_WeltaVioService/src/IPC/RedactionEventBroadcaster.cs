using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Hubs;

namespace WeltaVio.Service.IPC;

/// <summary>
/// Implements the redaction event broadcaster by sending each redaction
/// event to the per-device hub group of the device it belongs to.
/// </summary>
public sealed class RedactionEventBroadcaster : IRedactionEventBroadcaster
{
    private readonly IHubContext<EventHub, IEventHubClient> _hubContext;
    private readonly ILogger<RedactionEventBroadcaster> _logger;

    /// <summary>
    /// Broadcasts target the per-device group, so clients following other devices are not told
    /// about these changes.
    /// </summary>
    public RedactionEventBroadcaster(
        IHubContext<EventHub, IEventHubClient> hubContext,
        ILogger<RedactionEventBroadcaster> logger)
    {
        _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task BroadcastViewCreatedAsync(string deviceUdid, RedactionView view, CancellationToken cancellationToken = default)
    {
        // The view is checked before the device id, so a null view throws even when the device id
        // is blank.
        ArgumentNullException.ThrowIfNull(view);

        // Blank or whitespace device ids end the call here with only a warning, so callers never
        // see an exception for a missing device.
        if (!TryGetGroupClient(deviceUdid, "RedactionViewCreated", view.ViewId, out var client))
        {
            return;
        }

        try
        {
            // CancellationToken is intentionally not passed to the SignalR
            // call: SendAsync doesn't observe it, and sending after the
            // originating request has been cancelled is still desired.
            await client.RedactionViewCreated(new RedactionViewCreatedEvent
            {
                DeviceUdid = deviceUdid,
                Timestamp = DateTime.UtcNow,
                View = ToDto(view),
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Send failures are logged and swallowed, so the mutation that triggered this
            // broadcast is never failed by a disconnected or faulty client.
            _logger.LogWarning(ex, "Failed to broadcast RedactionViewCreated for view {ViewId}", view.ViewId);
        }
    }

    /// <summary>
    /// viewId and chatId are passed through unchecked; only the device id gates the broadcast.
    /// </summary>
    public async Task BroadcastViewUpdatedAsync(string deviceUdid, string viewId, string chatId, CancellationToken cancellationToken = default)
    {
        if (!TryGetGroupClient(deviceUdid, "RedactionViewUpdated", viewId, out var client))
        {
            return;
        }

        try
        {
            // CancellationToken intentionally not forwarded — see
            // BroadcastViewCreatedAsync for rationale.
            await client.RedactionViewUpdated(new RedactionViewUpdatedEvent
            {
                DeviceUdid = deviceUdid,
                Timestamp = DateTime.UtcNow,
                ViewId = viewId,
                ChatId = chatId,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast RedactionViewUpdated for view {ViewId}", viewId);
        }
    }

    public async Task BroadcastViewDeletedAsync(string deviceUdid, string viewId, string chatId, CancellationToken cancellationToken = default)
    {
        if (!TryGetGroupClient(deviceUdid, "RedactionViewDeleted", viewId, out var client))
        {
            return;
        }

        try
        {
            // CancellationToken intentionally not forwarded — see
            // BroadcastViewCreatedAsync for rationale.
            await client.RedactionViewDeleted(new RedactionViewDeletedEvent
            {
                DeviceUdid = deviceUdid,
                Timestamp = DateTime.UtcNow,
                ViewId = viewId,
                ChatId = chatId,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast RedactionViewDeleted for view {ViewId}", viewId);
        }
    }

    /// <summary>
    /// totalCount is forwarded as given; no range check is made, so zero or negative values reach
    /// clients unchanged.
    /// </summary>
    public async Task BroadcastAutoRedactListChangedAsync(string deviceUdid, int totalCount, CancellationToken cancellationToken = default)
    {
        // There's no view / chat anchor for AutoRedactListChanged, so the
        // context is null.
        if (!TryGetGroupClient(deviceUdid, "AutoRedactListChanged", null, out var client))
        {
            return;
        }

        try
        {
            // CancellationToken intentionally not forwarded — see
            // BroadcastViewCreatedAsync for rationale.
            await client.AutoRedactListChanged(new AutoRedactListChangedEvent
            {
                DeviceUdid = deviceUdid,
                Timestamp = DateTime.UtcNow,
                TotalCount = totalCount,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast AutoRedactListChanged (totalCount={TotalCount})", totalCount);
        }
    }

    /// <summary>
    /// chatId is not validated; a null chat id is still sent and appears blank in the warning log.
    /// </summary>
    public async Task BroadcastAutoRedactMatchesChangedAsync(string deviceUdid, string chatId, CancellationToken cancellationToken = default)
    {
        if (!TryGetGroupClient(deviceUdid, "AutoRedactMatchesChanged", chatId, out var client))
        {
            return;
        }

        try
        {
            // CancellationToken intentionally not forwarded — see
            // BroadcastViewCreatedAsync for rationale.
            await client.AutoRedactMatchesChanged(new AutoRedactMatchesChangedEvent
            {
                DeviceUdid = deviceUdid,
                Timestamp = DateTime.UtcNow,
                ChatId = chatId,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to broadcast AutoRedactMatchesChanged for chat {ChatId}", chatId);
        }
    }

    /// <summary>
    /// Validates <paramref name="deviceUdid"/> and resolves the per-device
    /// hub client. Returns false (and drops the broadcast with a warning) for
    /// blank or whitespace device UDIDs.
    /// </summary>
    private bool TryGetGroupClient(string deviceUdid, string eventName, string? contextId, out IEventHubClient client)
    {
        if (string.IsNullOrWhiteSpace(deviceUdid))
        {
            // contextId is null for the context-less AutoRedactListChanged
            // event, so "n/a" is logged in its place.
            _logger.LogWarning("Dropping {EventName} broadcast (context={ContextId}): deviceUdid is null/whitespace",
                eventName, contextId ?? "n/a");
            // Callers must not use client when this returns false; it is null despite the
            // non-nullable type.
            client = null!;
            return false;
        }

        // Only connections that joined the group for this exact device id receive the event; "abc"
        // and "ABC" are different groups because the key is plain string concatenation.
        client = _hubContext.Clients.Group(RedactionGroup.Key(deviceUdid));
        return true;
    }

    /// <summary>
    /// Translate a domain <see cref="RedactionView"/> to its IPC contract
    /// <see cref="RedactionViewDto"/>.
    /// </summary>
    private static RedactionViewDto ToDto(RedactionView view)
        => new(
            ViewId: view.ViewId,
            ChatId: view.ChatId,
            Name: view.Name,
            DerivedFromViewId: view.DerivedFromViewId,
            LastExportedAt: view.LastExportedAt,
            LastExportedBatesRange: view.LastExportedBatesRange,
            LastActiveAt: view.LastActiveAt,
            Archived: view.Archived,
            CreatedAt: view.CreatedAt,
            UpdatedAt: view.UpdatedAt);
}
