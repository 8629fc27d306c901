/*
 * Registers the service's HTTP API as minimal-API POST routes, split across three WebApplication
 * extension methods that each return the same app, so startup code can chain them. Every route
 * requires authorization and forwards to a static handler method. The code here therefore decides
 * only routing, parameter binding, filters and endpoint metadata, and the handlers produce the
 * responses. Routes that touch per-device data add DeviceContextEndpointFilter, and three message
 * routes also add ClientTypeContextEndpointFilter after it. WithName, Produces and ProducesProblem
 * only describe each endpoint for name lookup and OpenAPI; they do not shape or check what a
 * handler actually returns.
 */
using WeltaVio.Service.Auth;
using WeltaVio.Service.IPC.Handlers;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Constants;
using WeltaVio.Core.Entitlements;
using WeltaVio.Service.Caching;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Endpoints;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Licensing;
using WeltaVio.Service.Services;
using WeltaVio.Service.Thumbnails;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;

namespace WeltaVio.Service.Extensions;

/// <summary>
/// Maps the /api/* HTTP routes (all POST) to their static handlers.
/// </summary>
public static class RestApiEndpointMapping
{
    /// <summary>
    /// Registers the message query, device, integrity, settings, license, update and diagnostics
    /// routes. In each MapPost lambda the framework binds the request record from the JSON body and
    /// passes HttpContext directly. CancellationToken is bound to the request-aborted token, and
    /// every other interface or class parameter is resolved from the DI container. A parameter type
    /// the container does not know is inferred as a second body parameter, which makes endpoint
    /// construction fail, so adding a dependency to a lambda needs a matching service registration.
    /// Because the request parameter is non-nullable, an empty or unreadable body is answered with
    /// 400 and the handler is not called.
    /// </summary>
    public static WebApplication MapMessagingEndpoints(this WebApplication app)
    {
        // POST /api/chats - retrieve a paginated list of chats
        app.MapPost("/api/chats", (WeltaVio.Core.IPC.Messages.Requests.GetChatsRequest request, IMessageQueryRepository repo, IDeviceContextAccessor deviceAccessor, IEntitlementService entitlements, ILogger<Program> logger, HttpContext http, CancellationToken ct) =>
            WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetChats(request, repo, deviceAccessor, entitlements, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetChats")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetChatsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/chats/by-id - retrieve a specific chat
        app.MapPost("/api/chats/by-id", (
            WeltaVio.Core.IPC.Messages.Requests.GetChatByIdRequest request, 
            IMessageQueryRepository repo, 
            ILogger<Program> logger, 
            HttpContext http, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetChatById(request, repo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetChatById")
            .Produces<WeltaVio.Core.Models.Dtos.ChatDto>()
            .ProducesProblem(StatusCodes.Status404NotFound)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages - retrieve messages in a chat with pagination
        app.MapPost("/api/messages", (
            WeltaVio.Core.IPC.Messages.Requests.GetMessagesRequest request, 
            IMessageQueryRepository repo, 
            IClientTypeContextAccessor clientTypeAccessor,
            IDeviceContextAccessor deviceAccessor,
            IMessagePageCache pageCache,
            IEntitlementService entitlements,
            ILogger<Program> logger, 
            HttpContext http, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetMessages(request, repo, clientTypeAccessor, deviceAccessor, pageCache, entitlements, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .WithName("GetMessages")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetMessagesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/search - search messages by text content
        app.MapPost("/api/messages/search", (WeltaVio.Core.IPC.Messages.Requests.SearchMessagesRequest request, IMessageQueryRepository repo, ILogger<Program> logger, HttpContext http, CancellationToken ct) => 
            WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.SearchMessages(request, repo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("SearchMessages")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.SearchMessagesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/attachments - retrieve attachments for messages
        app.MapPost("/api/messages/attachments", (
            WeltaVio.Core.IPC.Messages.Requests.GetAttachmentsRequest request, 
            IAttachmentFileResolver fileResolver,
            IDeviceContextAccessor deviceAccessor,
            IEntitlementService entitlements,
            ILogger<Program> logger, 
            HttpContext http, 
            CancellationToken ct) => 
            WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetAttachments(request, fileResolver, deviceAccessor, entitlements, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .WithName("GetAttachments")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetAttachmentsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/attachments/chat - retrieve attachments for all messages in a chat
        app.MapPost("/api/messages/attachments/chat", (
            WeltaVio.Core.IPC.Messages.Requests.GetAttachmentsForChatRequest request, 
            IAttachmentFileResolver fileResolver,
            IDeviceContextAccessor deviceAccessor,
            IEntitlementService entitlements,
            ILogger<Program> logger, 
            CancellationToken ct) => 
            WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetAttachmentsForChat(request, fileResolver, deviceAccessor, entitlements, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .WithName("GetAttachmentsForChat")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetAttachmentsForChatResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/attachments/thumbnail - retrieve cached thumbnail
        app.MapPost("/api/messages/attachments/thumbnail", (
            WeltaVio.Core.IPC.Messages.Requests.GetAttachmentThumbnailRequest request, 
            IAttachmentRepository attachmentRepo, 
            IMessageRepository messageRepo,
            IThumbnailService thumbnailService,
            IDeviceContextAccessor deviceAccessor,
            IEntitlementService entitlements,
            ILogger<Program> logger, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.GetAttachmentThumbnail(request, attachmentRepo, messageRepo, thumbnailService, deviceAccessor, entitlements, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetAttachmentThumbnail")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetAttachmentThumbnailResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/contacts/search - search contacts by handle or display name
        app.MapPost("/api/contacts/search", (WeltaVio.Core.IPC.Messages.Requests.SearchContactsRequest request, IMessageQueryRepository repo, ILogger<Program> logger, HttpContext http, CancellationToken ct) => 
            WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.SearchContacts(request, repo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("SearchContacts")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.SearchContactsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/count-older - count older messages
        app.MapPost("/api/messages/count-older", (
            WeltaVio.Core.IPC.Messages.Requests.CountOlderMessagesRequest request,
            IMessageRepository repo, 
            IEntitlementService entitlements,
            ILogger<Program> logger, 
            HttpContext http, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.CountOlderMessages(request, repo, entitlements, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("CountOlderMessages")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.CountOlderMessagesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/messages/search-older-preview - preview older messages
        app.MapPost("/api/messages/search-older-preview", (
            WeltaVio.Core.IPC.Messages.Requests.SearchOlderMessagesPreviewRequest request,
            IMessageRepository repo,
            IEntitlementService entitlements,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.MessageQueryHandlers.SearchOlderMessagesPreview(request, repo, entitlements, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("SearchOlderMessagesPreview")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.SearchOlderMessagesPreviewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Infrastructure and device endpoints ──────────────────────────────

        // POST /api/ping - Ping the service
        app.MapPost("/api/ping", (WeltaVio.Core.IPC.Messages.Requests.PingRequest request, HttpContext http, ILogger<Program> logger, CancellationToken ct) => WeltaVio.Service.IPC.Handlers.InfrastructureHandlers.GetPing(request, http, logger, ct))
            .RequireAuthorization()
            .WithName("Ping")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.PingResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/status - Retrieve device/app status
        app.MapPost("/api/status", (WeltaVio.Core.IPC.Messages.Requests.GetStatusRequest request, WeltaVio.Core.Interfaces.IDeviceDetector detector, HttpContext http, ILogger<Program> logger, CancellationToken ct) => WeltaVio.Service.IPC.Handlers.InfrastructureHandlers.GetStatus(request, detector, http, logger, ct))
            .RequireAuthorization()
            .WithName("GetStatus")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetStatusResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/devices - Enumerate devices
        app.MapPost("/api/devices", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDevicesRequest request, 
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager stateManager,
            WeltaVio.Core.Interfaces.Orchestration.IBackupHistoryManager backupHistory,
            WeltaVio.Core.Interfaces.IDeviceRegistry deviceRegistry,
            WeltaVio.Core.Interfaces.IBackupPresenceProbe usbmuxdProbe,
            WeltaVio.Core.Interfaces.Devices.IDeviceRecordStore deviceRecordStore,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceQueryHandlers.GetDevices(request, detector, stateManager, backupHistory, deviceRegistry, usbmuxdProbe, deviceRecordStore, http, logger, ct))
            .RequireAuthorization()
            .WithName("GetDevices")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDevicesResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/devices/backup-history - Per-device backup timing history
        app.MapPost("/api/devices/backup-history", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetBackupHistoryRequest request,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            WeltaVio.Core.Interfaces.IDeviceRegistry registry,
            WeltaVio.Core.Interfaces.Orchestration.IBackupHistoryManager backupHistory,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceQueryHandlers.GetBackupHistory(request, detector, registry, backupHistory, http, logger, ct))
            .RequireAuthorization()
            .WithName("GetBackupHistory")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetBackupHistoryResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/devices/extraction-timings - Per-device extraction timings
        app.MapPost("/api/devices/extraction-timings", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetExtractionTimingsRequest request,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            WeltaVio.Core.Interfaces.IDeviceRegistry registry,
            WeltaVio.Service.Interfaces.IBackupStateTimingsRepository timingsRepo,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceQueryHandlers.GetExtractionTimings(request, detector, registry, timingsRepo, http, logger, ct))
            .RequireAuthorization()
            .WithName("GetExtractionTimings")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetExtractionTimingsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/devices/diagnostics-harvest - Extraction timings and backup history in one call
        app.MapPost("/api/devices/diagnostics-harvest", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDiagnosticsHarvestRequest request,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            WeltaVio.Core.Interfaces.IDeviceRegistry registry,
            WeltaVio.Service.Interfaces.IBackupStateTimingsRepository timingsRepo,
            WeltaVio.Service.Interfaces.IBackupHistoryRepository historyRepo,
            WeltaVio.Service.Infrastructure.DiagnosticsHarvestComposer composer,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceQueryHandlers.GetDiagnosticsHarvest(request, detector, registry, timingsRepo, historyRepo, composer, http, logger, ct))
            .RequireAuthorization()
            .WithName("GetDiagnosticsHarvest")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDiagnosticsHarvestResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/backup/start - Start a new backup
        app.MapPost("/api/backup/start", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.StartBackupRequest request, 
            WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager stateManager,
            WeltaVio.Service.Interfaces.Orchestration.IDeviceIdleRecoveryCoordinator idleRecovery,
            WeltaVio.Core.Interfaces.IDeviceRegistry deviceRegistry,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            HttpContext http, 
            ILogger<Program> logger, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.StartBackup(request, stateManager, idleRecovery, deviceRegistry, detector, http, logger, ct))
            .RequireAuthorization()
            .WithName("StartBackup");

        // POST /api/backup/cancel - Cancel an ongoing backup
        app.MapPost("/api/backup/cancel", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.CancelBackupRequest request, 
            WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager stateManager,
            WeltaVio.Core.Interfaces.IDeviceRegistry deviceRegistry,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            HttpContext http, 
            ILogger<Program> logger, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.CancelBackup(request, stateManager, deviceRegistry, detector, http, logger, ct))
            .RequireAuthorization()
            .WithName("CancelBackup");

        // POST /api/enable-wifi-sync - Enables WiFi sync mode for the device
        app.MapPost("/api/enable-wifi-sync", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.EnableWifiSyncRequest request, 
            WeltaVio.Service.Devices.IWirelessSyncService wirelessSyncService, 
            WeltaVio.Core.Interfaces.IDeviceRegistry registry, 
            WeltaVio.Core.Interfaces.IDeviceDetector detector, 
            HttpContext http, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.EnableWifiSync(request, wirelessSyncService, registry, detector, http, logger, ct))
            .RequireAuthorization()
            .WithName("EnableWifiSync");

        // POST /api/trust-device - Trust a device
        app.MapPost("/api/trust-device", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.TrustDeviceRequest request,
            WeltaVio.Core.Interfaces.Devices.IDeviceTrustOperations trustOperations,
            WeltaVio.Core.Interfaces.Devices.IDeviceStateView deviceState,
            WeltaVio.Core.Interfaces.IStatusBroadcaster statusBroadcaster,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.TrustDevice(request, trustOperations, deviceState, statusBroadcaster, logger, ct))
            .RequireAuthorization()
            .WithName("TrustDevice");

        // POST /api/untrust-device - Untrust a device
        app.MapPost("/api/untrust-device", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.UntrustDeviceRequest request,
            WeltaVio.Core.Interfaces.Devices.IDeviceTrustOperations trustOperations,
            WeltaVio.Core.Interfaces.Devices.IDeviceStateView deviceState,
            WeltaVio.Core.Interfaces.IStatusBroadcaster statusBroadcaster,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.UntrustDevice(request, trustOperations, deviceState, statusBroadcaster, logger, ct))
            .RequireAuthorization()
            .WithName("UntrustDevice");

        // POST /api/forget-device - Forget a device
        app.MapPost("/api/forget-device", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.ForgetDeviceRequest request,
            WeltaVio.Core.Interfaces.Devices.IDeviceTrustOperations trustOperations,
            WeltaVio.Core.Interfaces.Devices.IDeviceStateView deviceState,
            WeltaVio.Core.Interfaces.IStatusBroadcaster statusBroadcaster,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.ForgetDevice(request, trustOperations, deviceState, statusBroadcaster, logger, ct))
            .RequireAuthorization()
            .WithName("ForgetDevice");

        // POST /api/extract - manual extraction trigger
        app.MapPost("/api/extract", (
            WeltaVio.Core.IPC.Messages.Requests.ExtractMessagesRequest request,
            WeltaVio.Core.Interfaces.Orchestration.IDeviceStateManager stateManager,
            WeltaVio.Core.Interfaces.IDeviceRegistry deviceRegistry,
            WeltaVio.Core.Interfaces.IDeviceDetector detector,
            WeltaVio.Core.Interfaces.IBackupPresenceProbe usbmuxdProbe,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.ExtractMessages(request, stateManager, deviceRegistry, detector, usbmuxdProbe, http, logger, ct))
            .RequireAuthorization()
            .WithName("ExtractMessages");

        // POST /api/extraction-report - retrieve extraction integrity data for a device
        app.MapPost("/api/extraction-report", (
            WeltaVio.Core.IPC.Messages.Requests.GetExtractionReportRequest request,
            WeltaVio.Core.Interfaces.IDevicePathResolver pathResolver,
            WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceQueryHandlers.GetExtractionReport(request, pathResolver, deviceAccessor, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetExtractionReport");

        // POST /api/integrity-report - summary integrity report (chat-level aggregation)
        app.MapPost("/api/integrity-report", (
            WeltaVio.Core.IPC.Messages.Requests.GetIntegrityReportRequest request,
            WeltaVio.Service.Interfaces.IIntegrityRepository integrityRepo,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.IntegrityQueryHandlers.GetIntegrityReport(request, integrityRepo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetIntegrityReport")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetIntegrityReportResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/integrity-report/chat-details - detail integrity data for a specific chat
        app.MapPost("/api/integrity-report/chat-details", (
            WeltaVio.Core.IPC.Messages.Requests.GetChatIntegrityDetailsRequest request,
            WeltaVio.Service.Interfaces.IIntegrityRepository integrityRepo,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.IntegrityQueryHandlers.GetChatIntegrityDetails(request, integrityRepo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetChatIntegrityDetails")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetChatIntegrityDetailsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/integrity-report/chat-for-message - reverse lookup: chat id for a message row id
        app.MapPost("/api/integrity-report/chat-for-message", (
            WeltaVio.Core.IPC.Messages.Requests.GetChatIdForMessageRequest request,
            WeltaVio.Service.Interfaces.IIntegrityRepository integrityRepo,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.IntegrityQueryHandlers.GetChatIdForMessage(request, integrityRepo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetChatIdForMessage")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetChatIdForMessageResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/integrity-report/first-unresolved - first unresolved message for integrity-detail entry
        app.MapPost("/api/integrity-report/first-unresolved", (
            WeltaVio.Core.IPC.Messages.Requests.GetFirstUnresolvedMessageIdRequest request,
            WeltaVio.Service.Interfaces.IIntegrityRepository integrityRepo,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.IntegrityQueryHandlers.GetFirstUnresolvedMessageId(request, integrityRepo, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetFirstUnresolvedMessageId")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetFirstUnresolvedMessageIdResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/integrity-report/forensic - forensic integrity report
        app.MapPost("/api/integrity-report/forensic", (
            WeltaVio.Core.IPC.Messages.Requests.GetForensicIntegrityReportRequest request,
            WeltaVio.Service.Interfaces.IIntegrityRepository integrityRepo,
            WeltaVio.Core.Forensics.IForensicReportFormatter formatter,
            WeltaVio.Core.Utilities.AttributedBody.IAttributedBodyDecoder bodyDecoder,
            WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger,
            HttpContext http,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.IntegrityQueryHandlers.GetForensicIntegrityReport(request, integrityRepo, formatter, bodyDecoder, deviceAccessor, logger, http, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetForensicIntegrityReport")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetForensicIntegrityReportResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/repair-connection - Repair the device connection
        app.MapPost("/api/repair-connection", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.RepairConnectionRequest request,
            WeltaVio.Devices.HostInterop.Interfaces.IUsbmuxdHealthMonitor usbmuxdHealthMonitor,
            WeltaVio.Devices.HostInterop.RepairCommandExecutor usbmuxdRepairCommandExecutor,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceCommandHandlers.RepairConnection(request, usbmuxdHealthMonitor, usbmuxdRepairCommandExecutor, logger, ct))
            .RequireAuthorization()
            .WithName("RepairConnection")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Requests.RepairConnectionResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/settings/get - Retrieve service configuration
        app.MapPost("/api/settings/get", (WeltaVio.Core.IPC.Messages.Requests.GetServiceSettingsRequest request, WeltaVio.Core.Models.ServiceConfiguration config, WeltaVio.Core.Interfaces.IConfigurationManager configManager, ILogger<Program> logger, CancellationToken ct) => WeltaVio.Service.IPC.Handlers.SettingsHandlers.GetServiceSettings(request, config, configManager, logger, ct))
            .RequireAuthorization()
            .WithName("GetServiceSettings")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetServiceSettingsResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/settings/update - Update service configuration
        app.MapPost("/api/settings/update", (
            WeltaVio.Core.IPC.Messages.Requests.UpdateServiceSettingsRequest request,
            WeltaVio.Core.Models.ServiceConfiguration config,
            WeltaVio.Core.Interfaces.IConfigurationManager configManager,
            WeltaVio.Core.Interfaces.ISettingsEventBroadcaster settingsBroadcaster,
            WeltaVio.Service.Interfaces.Orchestration.IStateMachineRepository stateRepo,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.SettingsHandlers.UpdateServiceSettings(request, config, configManager, settingsBroadcaster, stateRepo, http, logger, ct))
            .RequireAuthorization()
            .WithName("UpdateServiceSettings")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.UpdateServiceSettingsResponse>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.UpdateServiceSettingsResponse>(StatusCodes.Status409Conflict)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── License endpoints ────────────────────────────────────────────────

        // POST /api/license/redeem - Redeem a license code
        app.MapPost("/api/license/redeem", (
            WeltaVio.Core.IPC.Messages.Requests.RedeemLicenseRequest request, 
            WeltaVio.Service.Licensing.LicenseRefreshTimer refreshTimer, 
            WeltaVio.Core.Interfaces.INotificationService notificationService, 
            ILogger<Program> logger, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.LicenseHandlers.RedeemLicense(request, refreshTimer, notificationService, logger, ct))
            .RequireAuthorization()
            .WithName("RedeemLicense")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.RedeemLicenseResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Update endpoints ──────────────────────────────────────────────────

        // POST /api/updates/status - Retrieve current update status
        app.MapPost("/api/updates/status", (
            WeltaVio.Core.IPC.Messages.Requests.GetUpdateStatusRequest request, 
            WeltaVio.Core.Models.UpdateConfiguration config, 
            WeltaVio.Service.Interfaces.IChannelDetector channelDetector, 
            WeltaVio.Service.Components.IInstalledVersionProvider versionProvider, 
            WeltaVio.Service.Components.UpdateNotifier updateNotifier, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.GetUpdateStatusHandler.Handle(request, config, channelDetector, versionProvider, updateNotifier, logger, ct))
            .RequireAuthorization()
            .WithName("GetUpdateStatus")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetUpdateStatusResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/updates/check - Manually trigger update check
        app.MapPost("/api/updates/check", (
            WeltaVio.Core.IPC.Messages.Requests.CheckForUpdatesRequest request, 
            WeltaVio.Service.Components.UpdateNotifier updateNotifier, 
            WeltaVio.Service.Interfaces.IChannelDetector channelDetector, 
            WeltaVio.Core.Models.UpdateConfiguration config, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.CheckForUpdatesHandler.Handle(request, updateNotifier, channelDetector, config, logger, ct))
            .RequireAuthorization()
            .WithName("CheckForUpdates")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.CheckForUpdatesResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/updates/defer - Defer pending update
        app.MapPost("/api/updates/defer", (
            WeltaVio.Core.IPC.Messages.Requests.DeferUpdateRequest request, 
            WeltaVio.Core.Models.ServiceConfiguration config, 
            WeltaVio.Core.Interfaces.IConfigurationManager configManager, 
            WeltaVio.Service.Abstractions.ITimeProvider timeProvider, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeferUpdateHandler.Handle(request, config, configManager, timeProvider, logger, ct))
            .RequireAuthorization()
            .WithName("DeferUpdate")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.DeferUpdateResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/updates/apply - Apply pending update
        app.MapPost("/api/updates/apply", (
            WeltaVio.Core.IPC.Messages.Requests.ApplyUpdateRequest request, 
            WeltaVio.Core.Models.ServiceConfiguration config, 
            WeltaVio.Service.Components.UpdateApplyCoordinator coordinator, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.ApplyUpdateHandler.Handle(request, config, coordinator, logger, ct))
            .RequireAuthorization()
            .WithName("ApplyUpdate")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.ApplyUpdateResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/updates/restart-ack - Acknowledge restart registration handshake
        app.MapPost("/api/updates/restart-ack", (
            WeltaVio.Core.IPC.Messages.Requests.AcknowledgeRestartRequest request, 
            WeltaVio.Service.Components.RestartRegistrationHandshake handshake, 
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.AcknowledgeRestartHandler.Handle(request, handshake, logger, ct))
            .RequireAuthorization()
            .WithName("AcknowledgeRestart")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.AcknowledgeRestartResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/diagnostics/device-log - Read log entries for a single device
        app.MapPost("/api/diagnostics/device-log", (
            WeltaVio.Devices.Contracts.IPC.Messages.Requests.GetDeviceLogRequest request,
            WeltaVio.Service.Diagnostics.DeviceLogReader reader, 
            ILogger<Program> logger, 
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.DeviceLogQueryHandler.Handle(request, reader, logger, ct))
            .RequireAuthorization()
            .WithName("GetDeviceLog")
            .Produces<WeltaVio.Devices.Contracts.IPC.Messages.Responses.GetDeviceLogResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/diagnostics/support-bundle - Save a diagnostic support bundle
        app.MapPost("/api/diagnostics/support-bundle", (
            WeltaVio.Core.IPC.Messages.Requests.SaveSupportBundleRequest request,
            WeltaVio.Core.Models.ServiceConfiguration config,
            WeltaVio.Core.Interfaces.IConfigurationManager configManager,
            WeltaVio.Core.Interfaces.IDeviceRegistry deviceRegistry,
            WeltaVio.Core.Interfaces.IDevicePathResolver pathResolver,
            HttpContext http,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.SupportBundleHandler.Handle(request, config, configManager, deviceRegistry, pathResolver, http, logger, ct))
            .RequireAuthorization()
            .WithName("SaveSupportBundle")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.SaveSupportBundleResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/diagnostics/client-error - Record a client-side error report
        app.MapPost("/api/diagnostics/client-error", (
            WeltaVio.Core.IPC.Messages.Requests.ReportClientErrorRequest request,
            WeltaVio.Service.Diagnostics.IClientErrorLogWriter writer,
            ILogger<Program> logger,
            CancellationToken ct) => WeltaVio.Service.IPC.Handlers.ClientErrorReportHandler.Handle(request, writer, logger, ct))
            .RequireAuthorization()
            .WithName("ReportClientError")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.ReportClientErrorResponse>()
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // Returns the same WebApplication instance so this call can be chained with
        // MapThumbnailEndpoints and MapRedactionEndpoints. The routes are only registered here and
        // serve requests once the app runs. The authorization middleware enforces each
        // RequireAuthorization before the endpoint delegate is entered. Every path and endpoint
        // name in this method is a literal, so calling it twice would add each route a second
        // time, and ASP.NET Core then fails matching requests on those paths as ambiguous. Names
        // given to WithName must stay unique across all three methods as well, since name-based
        // endpoint lookup rejects duplicates.
        return app;
    }

    /// <summary>
    /// Registers the thumbnail routes. Batch, prewarm, link-preview and contact-photo bind a
    /// request record and run under DeviceContextEndpointFilter. Diagnostics and wipe take no
    /// request parameter and no device filter, so no body is read for them and this mapping does
    /// not tie them to a device. Contact-photo is the one route here whose handler sits outside
    /// ThumbnailHandlers, in ContactPhotoEndpoint.GetContactPhotoPath. IThumbnailService,
    /// IAttachmentRepository, IChatContactRepository, IThumbnailDiagnostics and
    /// IDeviceContextAccessor must all be registered services; otherwise the framework would try to
    /// bind them from the body.
    /// </summary>
    public static WebApplication MapThumbnailEndpoints(this WebApplication app)
    {
        // POST /api/thumbnails/get-batch - Retrieve a batch of thumbnails
        app.MapPost("/api/thumbnails/get-batch", (
            WeltaVio.Core.IPC.Messages.Requests.GetThumbnailBatchRequest request, 
            IAttachmentRepository attachmentRepo,
            IThumbnailService thumbnailService,
            IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger, 
            CancellationToken ct) => ThumbnailHandlers.GetBatch(request, attachmentRepo, thumbnailService, deviceAccessor, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetThumbnailBatch")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetThumbnailBatchResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/thumbnails/prewarm - Start thumbnail generation
        app.MapPost("/api/thumbnails/prewarm", (
            WeltaVio.Core.IPC.Messages.Requests.PrewarmThumbnailsRequest request, 
            IThumbnailService thumbnailService,
            IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger, 
            CancellationToken ct) => ThumbnailHandlers.Prewarm(request, thumbnailService, deviceAccessor, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("PrewarmThumbnails")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.PrewarmThumbnailsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/thumbnails/diagnostics - Thumbnail service diagnostics
        app.MapPost("/api/thumbnails/diagnostics", (
            IThumbnailDiagnostics diagnostics,
            ILogger<Program> logger, 
            CancellationToken ct) => ThumbnailHandlers.GetDiagnostics(diagnostics, logger, ct))
            .RequireAuthorization()
            .WithName("GetThumbnailDiagnostics")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetThumbnailDiagnosticsResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/thumbnails/wipe - Wipe the thumbnail cache
        app.MapPost("/api/thumbnails/wipe", (
            IThumbnailService thumbnailService,
            ILogger<Program> logger,
            CancellationToken ct) => ThumbnailHandlers.WipeCache(thumbnailService, logger, ct))
            .RequireAuthorization()
            .WithName("WipeThumbnailCache")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.WipeThumbnailCacheResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/thumbnails/link-preview - Retrieve link preview thumbnails
        app.MapPost("/api/thumbnails/link-preview", (
            WeltaVio.Core.IPC.Messages.Requests.GetLinkPreviewThumbnailRequest request, 
            IThumbnailService thumbnailService,
            IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger, 
            CancellationToken ct) => ThumbnailHandlers.GetLinkPreview(request, thumbnailService, deviceAccessor, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetLinkPreviewThumbnail")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetLinkPreviewThumbnailResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // POST /api/thumbnails/contact-photo - Retrieve contact photo thumbnails
        app.MapPost("/api/thumbnails/contact-photo", (
            WeltaVio.Core.IPC.Messages.Requests.GetContactPhotoThumbnailRequest request,
            IChatContactRepository chatContactRepo,
            IThumbnailService thumbnailService,
            IDeviceContextAccessor deviceAccessor,
            ILogger<Program> logger,
            CancellationToken ct) => ContactPhotoEndpoint.GetContactPhotoPath(request, chatContactRepo, thumbnailService, deviceAccessor, logger, ct))
            .RequireAuthorization()
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .WithName("GetContactPhotoThumbnail")
            .Produces<WeltaVio.Core.IPC.Messages.Requests.GetContactPhotoThumbnailResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status401Unauthorized)
            .ProducesProblem(StatusCodes.Status500InternalServerError);

        // Returns the app for chaining. The diagnostics and wipe routes above accept a POST with
        // any body or none, because no parameter binds from it, so their results depend only on
        // the injected IThumbnailDiagnostics or IThumbnailService. As in the messaging method,
        // every path and name here is a fixed literal, so a second call would duplicate each one
        // and break matching for those paths. None of these /api/thumbnails paths overlaps a path
        // registered by the other two methods, so the order in which startup calls the three
        // methods does not change which handler a request reaches.
        return app;
    }

    // ── Redaction Studio endpoints ────────────────────────────────────────────

    public static WebApplication MapRedactionEndpoints(this WebApplication app)
    {

        // ── Views ─────────────────────────────────────────────────────────────

        app.MapPost("/api/redaction/views/ensure-default",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.EnsureDefaultViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.EnsureDefaultView(r, s, l, c))
            .WithName("RedactionEnsureDefaultView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionViewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Redaction routes share one shape. The request record comes from the body,
        // IRedactionService or IAutoRedactService and the logger come from DI, and the token comes
        // from the request. Each lambda passes them positionally to the RedactionHandlers method
        // whose name is the endpoint name without its Redaction prefix. WithName is called before
        // RequireAuthorization and AddEndpointFilter. Among these builder calls only filters are
        // order-sensitive, running in the order added, so with a single filter per route the order
        // is immaterial. This route pairs ListViewsRequest with ListViews and declares
        // ListViewsResponse.
        app.MapPost("/api/redaction/views/list",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ListViewsRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ListViews(r, s, l, c))
            .WithName("RedactionListViews").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.ListViewsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps CreateViewFromRequest to RedactionHandlers.CreateViewFrom. It declares the same
        // success type, RedactionViewResponse, as ensure-default and create-blank, so those three
        // routes document one response shape, and changing that record touches all of them. Only
        // 400, 401 and 500 problems are declared, unlike rename, promote-default and delete, which
        // also list 409. These declarations stay accurate only as long as they are kept in step
        // with the handler by hand; the framework never compares them with what CreateViewFrom
        // returns.
        app.MapPost("/api/redaction/views/create-from",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.CreateViewFromRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.CreateViewFrom(r, s, l, c))
            .WithName("RedactionCreateViewFrom").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionViewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps CreateBlankViewRequest to RedactionHandlers.CreateBlankView. Whatever the handler
        // returns becomes the response. An IResult is executed as is, a string is written as plain
        // text, and any other value is serialized as JSON with status 200. A handler that needs to
        // answer 400 or 500 must therefore return a result object rather than a plain record. The
        // ProducesProblem entries only tell OpenAPI which failure statuses to expect.
        app.MapPost("/api/redaction/views/create-blank",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.CreateBlankViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.CreateBlankView(r, s, l, c))
            .WithName("RedactionCreateBlankView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionViewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps RenameViewRequest to RedactionHandlers.RenameView. Rename, promote-default and
        // delete are the only view routes that also declare a 409 Conflict problem, so
        // OpenAPI-generated clients model a conflict outcome for these three alone. Its success
        // type is EmptyRedactionResponse, shared with the other routes that change state without
        // returning a record. The declared success body therefore carries nothing about the
        // renamed view.
        app.MapPost("/api/redaction/views/rename",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.RenameViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.RenameView(r, s, l, c))
            .WithName("RedactionRenameView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status409Conflict).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps PromoteDefaultViewRequest to RedactionHandlers.PromoteDefaultView, declaring
        // EmptyRedactionResponse plus 400, 401, 409 and 500 problems. DeviceContextEndpointFilter
        // wraps the handler, so the filter is entered first and PromoteDefaultView runs only when
        // the filter calls on to the next step. An endpoint filter can return its own result
        // instead, and then the handler is skipped. This holds for every route carrying this
        // filter, so a change to the filter reaches all of them at once.
        app.MapPost("/api/redaction/views/promote-default",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.PromoteDefaultViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.PromoteDefaultView(r, s, l, c))
            .WithName("RedactionPromoteDefaultView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status409Conflict).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps ArchiveViewRequest to RedactionHandlers.ArchiveView with EmptyRedactionResponse on
        // success. It declares 400, 401 and 500 problems but no 409, unlike the delete route that
        // follows. Archive and delete are separate endpoints with separate request records.
        // Nothing in this mapping links them or orders calls between them, so whatever relation
        // the service keeps between archiving and deleting is enforced inside the handler or
        // service, not by routing.
        app.MapPost("/api/redaction/views/archive",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ArchiveViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ArchiveView(r, s, l, c))
            .WithName("RedactionArchiveView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps the /views/delete path to RedactionHandlers.DeleteArchivedView with
        // DeleteArchivedViewRequest. The path omits the "Archived" part that the handler, request
        // type and endpoint name carry. It declares 409 alongside 400, 401 and 500, as rename and
        // promote-default do. Requests are matched by path and method, not by the WithName value,
        // so changing this path would break existing callers even if the endpoint name stayed the
        // same.
        app.MapPost("/api/redaction/views/delete",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.DeleteArchivedViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.DeleteArchivedView(r, s, l, c))
            .WithName("RedactionDeleteArchivedView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status409Conflict).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps MarkViewAsActiveRequest to RedactionHandlers.MarkViewAsActive, with
        // EmptyRedactionResponse on success. This route and the next both resolve
        // IRedactionService per request from the container. Whether two requests share one service
        // object depends on the lifetime that service is registered with, which is not set here.
        // Any state carried from this call to a later one therefore lives in the service, not in
        // the routing.
        app.MapPost("/api/redaction/views/mark-active",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.MarkViewAsActiveRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.MarkViewAsActive(r, s, l, c))
            .WithName("RedactionMarkViewAsActive").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Routes /views/mru to RedactionHandlers.GetMostRecentlyUsedView with
        // GetMostRecentlyUsedViewRequest and declares GetMostRecentlyUsedViewResponse. Like every
        // lookup in this file it is a POST with a required JSON body, so a client must send the
        // request record even when it has little to say. A call without a body fails parameter
        // binding with 400, and the handler is not called.
        app.MapPost("/api/redaction/views/mru",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.GetMostRecentlyUsedViewRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.GetMostRecentlyUsedView(r, s, l, c))
            .WithName("RedactionGetMostRecentlyUsedView").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.GetMostRecentlyUsedViewResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Rules ─────────────────────────────────────────────────────────────

        app.MapPost("/api/redaction/rules/add",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.AddRuleRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.AddRule(r, s, l, c))
            .WithName("RedactionAddRule").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionRuleResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps ListRulesRequest to RedactionHandlers.ListRules and declares ListRulesResponse. The
        // rule routes are registered in two places. Add, list, set-enabled, delete and the
        // exception routes sit here, while count-hits, count-for-chat and hit-messages come after
        // the auto-redact block. All of them share the /api/redaction/rules prefix and
        // IRedactionService, so looking only at this block misses the counting routes.
        app.MapPost("/api/redaction/rules/list",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRulesRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ListRules(r, s, l, c))
            .WithName("RedactionListRules").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRulesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps SetRuleEnabledRequest to RedactionHandlers.SetRuleEnabled. It declares
        // EmptyRedactionResponse, so the documented success body carries no rule state, and a
        // caller learns the rule's resulting state only from another call such as rules/list. It
        // declares 400, 401 and 500 problems, the same set as the other rule routes.
        app.MapPost("/api/redaction/rules/set-enabled",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.SetRuleEnabledRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.SetRuleEnabled(r, s, l, c))
            .WithName("RedactionSetRuleEnabled").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps DeleteRuleRequest to RedactionHandlers.DeleteRule with EmptyRedactionResponse. The
        // Redaction prefix on every endpoint name in this group keeps names such as
        // RedactionDeleteRule apart from names in the other groups, for example ForgetDevice or
        // WipeThumbnailCache. This matters because name-based endpoint lookup requires each
        // WithName value to be unique across the whole app.
        app.MapPost("/api/redaction/rules/delete",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.DeleteRuleRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.DeleteRule(r, s, l, c))
            .WithName("RedactionDeleteRule").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps AddRuleExceptionRequest to RedactionHandlers.AddRuleException and declares
        // RedactionRuleExceptionResponse, the only redaction route with that success type. The
        // exception remove and list routes declare EmptyRedactionResponse and
        // ListRuleExceptionsResponse. The exception routes nest one level deeper under
        // /rules/exceptions but bind the same IRedactionService as the rule routes, so rules and
        // their exceptions go through one service interface.
        app.MapPost("/api/redaction/rules/exceptions/add",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.AddRuleExceptionRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.AddRuleException(r, s, l, c))
            .WithName("RedactionAddRuleException").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionRuleExceptionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps RemoveRuleExceptionRequest to RedactionHandlers.RemoveRuleException with
        // EmptyRedactionResponse. Every path in this file is a literal with no route parameters,
        // and no lambda reads the query string. Every identifier a handler needs, such as which
        // exception to remove, must therefore travel inside the JSON request record.
        app.MapPost("/api/redaction/rules/exceptions/remove",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.RemoveRuleExceptionRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.RemoveRuleException(r, s, l, c))
            .WithName("RedactionRemoveRuleException").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps ListRuleExceptionsRequest to RedactionHandlers.ListRuleExceptions and declares
        // ListRuleExceptionsResponse. The CancellationToken passed through is the request-aborted
        // token, so it is signalled when the client disconnects or the request is aborted. A
        // handler that honours it can stop the service call early, and no response reaches the
        // departed client in that case.
        app.MapPost("/api/redaction/rules/exceptions/list",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRuleExceptionsRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ListRuleExceptions(r, s, l, c))
            .WithName("RedactionListRuleExceptions").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRuleExceptionsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Marks ─────────────────────────────────────────────────────────────

        app.MapPost("/api/redaction/marks/add-span",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.AddManualSpanRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.AddManualSpan(r, s, l, c))
            .WithName("RedactionAddManualSpan").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionMarkResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps AddWholeMessageRequest to RedactionHandlers.AddWholeMessage. It declares
        // RedactionMarkResponse, the same success type as add-span, so both ways of adding a mark
        // document one response shape, while the remove route below declares
        // EmptyRedactionResponse. The span and whole-message routes use IRedactionService, so they
        // go through a different service interface than the auto-redact routes further down.
        app.MapPost("/api/redaction/marks/add-whole-message",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.AddWholeMessageRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.AddWholeMessage(r, s, l, c))
            .WithName("RedactionAddWholeMessage").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.RedactionMarkResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps RemoveMarkRequest to RedactionHandlers.RemoveMark with EmptyRedactionResponse.
        // Throughout this group the logger parameter is written with its full
        // Microsoft.Extensions.Logging namespace. It is the same ILogger<Program> type the other
        // two methods inject, so handlers in all three groups log under the same Program category.
        app.MapPost("/api/redaction/marks/remove",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.RemoveMarkRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.RemoveMark(r, s, l, c))
            .WithName("RedactionRemoveMark").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Resolution + snapshot ─────────────────────────────────────────────

        app.MapPost("/api/redaction/resolve",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ResolveEffectiveRedactionsRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ResolveEffectiveRedactions(r, s, l, c))
            .WithName("RedactionResolveEffectiveRedactions").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EffectiveRedactionsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps /snapshot to RedactionHandlers.SnapshotAtExport with SnapshotAtExportRequest and
        // declares EmptyRedactionResponse. The resolve route above declares
        // EffectiveRedactionsResponse instead. The two are independent endpoints, and nothing in
        // this mapping makes a snapshot call wait for or depend on a prior resolve call. Any state
        // shared between them lives in the IRedactionService implementation.
        app.MapPost("/api/redaction/snapshot",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.SnapshotAtExportRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.SnapshotAtExport(r, s, l, c))
            .WithName("RedactionSnapshotAtExport").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // ── Auto-Redacts ─────────────────────────────────────────────────────

        app.MapPost("/api/redaction/auto-redacts/list",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ListAutoRedactsRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ListAutoRedacts(r, s, l, c))
            .WithName("RedactionListAutoRedacts").RequireAuthorization()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.ListAutoRedactsResponse>()
            .ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // The auto-redact routes use IAutoRedactService, not IRedactionService. Add, update, remove,
        // find-matches, get-unsettled-matches, dismiss and apply go through DeviceContextEndpointFilter.
        // List is registered without it, so that handler runs without that filter's device setup.
        app.MapPost("/api/redaction/auto-redacts/add",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.AddAutoRedactRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.AddAutoRedact(r, s, l, c))
            .WithName("RedactionAddAutoRedact").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.AutoRedactStringResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Under DeviceContextEndpointFilter: the AutoRedactListChanged broadcast goes to the device's group.
        app.MapPost("/api/redaction/auto-redacts/update",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.UpdateAutoRedactRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.UpdateAutoRedact(r, s, l, c))
            .WithName("RedactionUpdateAutoRedact").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Under DeviceContextEndpointFilter, like update.
        app.MapPost("/api/redaction/auto-redacts/remove",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.RemoveAutoRedactRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.RemoveAutoRedact(r, s, l, c))
            .WithName("RedactionRemoveAutoRedact").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps FindAutoRedactMatchesInChatRequest to RedactionHandlers.FindAutoRedactMatches and
        // declares AutoRedactMatchesResponse. The request type carries "InChat", while the path
        // and endpoint name do not, so searching by route name alone will not find the request
        // record. Its success type differs from UnsettledAutoRedactMatchesResponse on the next
        // route, so the two match routes return different shapes.
        app.MapPost("/api/redaction/auto-redacts/find-matches",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.FindAutoRedactMatchesInChatRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.FindAutoRedactMatches(r, s, l, c))
            .WithName("RedactionFindAutoRedactMatches").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.AutoRedactMatchesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // The only auto-redact route that takes more than the service and logger. It also resolves
        // IMessageQueryRepository and IDeviceContextAccessor, and passes them positionally between
        // the service and the logger. The order of lambda parameters does not affect binding,
        // since each is bound by its type, but the positional call must match
        // GetUnsettledAutoRedactMatches' signature exactly. Adding or reordering a dependency
        // means changing the lambda and the handler together.
        app.MapPost("/api/redaction/auto-redacts/get-unsettled-matches",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.GetUnsettledAutoRedactMatchesRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, WeltaVio.Service.Interfaces.IMessageQueryRepository m, WeltaVio.Service.Interfaces.IDeviceContextAccessor d, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.GetUnsettledAutoRedactMatches(r, s, m, d, l, c))
            .WithName("RedactionGetUnsettledAutoRedactMatches").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.UnsettledAutoRedactMatchesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps DismissAutoRedactForChatRequest to RedactionHandlers.DismissAutoRedactForChat with
        // EmptyRedactionResponse. Neither this route nor apply declares a 409. A repeated dismiss
        // for the same chat therefore has no documented conflict outcome, and how a duplicate call
        // is treated is decided entirely by the handler and service.
        app.MapPost("/api/redaction/auto-redacts/dismiss",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.DismissAutoRedactForChatRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.DismissAutoRedactForChat(r, s, l, c))
            .WithName("RedactionDismissAutoRedactForChat").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps ApplyAutoRedactToChatRequest to RedactionHandlers.ApplyAutoRedactToChat with
        // EmptyRedactionResponse. It is the last route bound to IAutoRedactService. The three
        // routes after it switch back to IRedactionService and the /rules prefix, even though they
        // are registered after the auto-redact block.
        app.MapPost("/api/redaction/auto-redacts/apply",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ApplyAutoRedactToChatRequest r, WeltaVio.Core.Interfaces.Redaction.IAutoRedactService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ApplyAutoRedactToChat(r, s, l, c))
            .WithName("RedactionApplyAutoRedactToChat").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.EmptyRedactionResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps CountRuleHitsRequest to RedactionHandlers.CountRuleHits and declares
        // CountRuleHitsResponse. Although registered here, it belongs to the /api/redaction/rules
        // paths and uses IRedactionService like the rule routes above. Unlike count-for-chat, it
        // takes no IDeviceContextAccessor, so the handler gets only the request, the service, the
        // logger and the token.
        app.MapPost("/api/redaction/rules/count-hits",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.CountRuleHitsRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.CountRuleHits(r, s, l, c))
            .WithName("RedactionCountRuleHits").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.CountRuleHitsResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps CountRuleHitsForChatRequest to RedactionHandlers.CountRuleHitsForChat and declares
        // CountRuleHitsForChatResponse. Besides the service it resolves IDeviceContextAccessor and
        // passes it between the service and the logger. The positional call must keep that order
        // to match the handler's signature. It is the one parameter in this group given a full
        // word as its name.
        app.MapPost("/api/redaction/rules/count-for-chat",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.CountRuleHitsForChatRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceAccessor, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.CountRuleHitsForChat(r, s, deviceAccessor, l, c))
            .WithName("RedactionCountRuleHitsForChat").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.CountRuleHitsForChatResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Maps ListRuleHitMessagesRequest to RedactionHandlers.ListRuleHitMessages and declares
        // ListRuleHitMessagesResponse. It is the last route registered in this group. Like
        // count-hits it binds only the request, IRedactionService, the logger and the token, and
        // it runs under DeviceContextEndpointFilter with the usual 400, 401 and 500 problem
        // declarations.
        app.MapPost("/api/redaction/rules/hit-messages",
            (WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRuleHitMessagesRequest r, WeltaVio.Core.Interfaces.Redaction.IRedactionService s, Microsoft.Extensions.Logging.ILogger<Program> l, CancellationToken c) => WeltaVio.Service.IPC.Handlers.RedactionHandlers.ListRuleHitMessages(r, s, l, c))
            .WithName("RedactionListRuleHitMessages").RequireAuthorization().AddEndpointFilter<DeviceContextEndpointFilter>()
            .Produces<WeltaVio.Core.IPC.Messages.Requests.Redaction.ListRuleHitMessagesResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status401Unauthorized).ProducesProblem(StatusCodes.Status500InternalServerError);

        // Returns the same app so the redaction routes can be chained after the other groups.
        // Every path and endpoint name here is a literal, so calling this method twice would
        // register each route again and make requests to those paths fail as ambiguous matches.
        return app;
    }
}
