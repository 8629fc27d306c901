using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Api;

/// <summary>
/// Canonical API endpoint contracts shared by both the .NET <c>net48</c>
/// legacy WPF shell and the .NET 10 web shell. Frontend TypeScript
/// (<c>Frontend/src/api/apiEndpointContract.ts</c>) mirrors the constants
/// defined here - update the two together to keep the contract in sync.
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// Every route constant below repeats this "/api" text literally; only the preview-page
    /// builders compose from it, so changing it alone moves just those two.
    /// </summary>
    public const string BasePath = "/api";

    public static class Web
    {
        public const string Session = "/api/session";
        /// <summary>
        /// Same string as Session. IsWebTokenCoreLoop matches it on segment boundaries, so
        /// "/api/session" and "/api/session/anything" are admitted, but "/api/sessionx" is not.
        /// </summary>
        public const string PathPrefix = "/api/session";
    }

    /// <summary>
    /// Diagnostic log ingestion. Authenticated routes; browser LOG tab population
    /// and ad-hoc web troubleshooting. Payloads are size-bounded and text-filtered by the handler.
    /// </summary>
    public static class WebDiagnostics
    {
        public const string ClientLog = "/api/web-diagnostics/client-log";
    }

    /// <summary>
    /// Infrastructure endpoints for service health and availability.
    /// <para/>
    /// <see cref="Ping"/> — IPC golden-path liveness. Also invoked through
    /// <see cref="ApiEndpointDispatcher"/> from the dispatcher diagnostic route.
    /// <para/>
    /// <see cref="AppleAvailability"/> — live Apple Messages / DataMiner harvest readiness
    /// (<see cref="AppleAvailabilityResponse"/>), distinct from <see cref="Status"/> which
    /// publishes only the static IPC contract manifest YAML.
    /// </summary>
    public static class Infrastructure
    {
        public const string Ping = "/api/ping";
        public const string Status = "/api/status";
        public const string AppleAvailability = "/api/health/apple";
    }

    public static class Messages
    {
        public const string GetChats = "/api/chats";
        public const string GetChatById = "/api/chats/by-id";
        public const string GetMessages = "/api/messages";
        public const string SearchMessages = "/api/messages/search";
        /// <summary>
        /// Message search narrowed to rows matching a single canonical
        /// <c>Contacts.ContactId</c> across call OR from OR to. Returns
        /// the same <see cref="SearchMessagesResponse"/> shape as
        /// <see cref="SearchMessages"/>; chat-eligibility filter still applies.
        /// </summary>
        public const string SearchContacts = "/api/contacts/search";
        public const string GetAttachments = "/api/messages/attachments";
        public const string GetAttachmentsForChat = "/api/messages/attachments/chat";
        public const string GetAttachmentThumbnail = "/api/messages/attachments/thumbnail";
        public const string CountOlderMessages = "/api/messages/count-older";
        public const string SearchOlderMessagesPreview = "/api/messages/search-older-preview";
    }

    public static class Media
    {
        /// <summary>
        /// The trailing '/' lets callers use a raw StartsWith without admitting a sibling such as
        /// "/api/mediax". Removing it would break that guarantee in IsWebTokenCoreLoop and
        /// RequiresDeviceContext.
        /// </summary>
        public const string PathPrefix = "/api/media/";
        public const string AttachmentTemplate = "/api/media/attachment/{attachmentId}";
        public const string ThumbnailTemplate = "/api/media/thumbnail/{attachmentId}";
        public const string ContactPhotoTemplate = "/api/media/contact-photo/{chatId}";
        public const string SenderPhotoTemplate = "/api/media/sender-photo/{contactId}";

        /// <summary>
        /// Inserts the id unescaped. Callers must pass an id that is already a single URL path
        /// segment.
        /// </summary>
        public static string Attachment(string attachmentId) => $"{PathPrefix}attachment/{attachmentId}";

        public static string Thumbnail(string attachmentId) => $"{PathPrefix}thumbnail/{attachmentId}";

        /// <summary>
        /// Escapes the chat id so a '/' or '?' inside it stays within one path segment. For
        /// example, "a/b" becomes "contact-photo/a%2Fb".
        /// </summary>
        public static string ContactPhoto(string chatId) => $"{PathPrefix}contact-photo/{Uri.EscapeDataString(chatId)}";

        /// <summary>
        /// Media URL for a 1:1 chat's peer by canonical
        /// <c>Contacts.ContactId</c> — the by-id sibling of
        /// <see cref="ContactPhoto"/>.
        /// Authenticated route; served by <c>MediaRoutes</c>.
        /// </summary>
        public static string SenderPhoto(string contactId) => $"{PathPrefix}sender-photo/{Uri.EscapeDataString(contactId)}";
    }

    public static class License
    {
        public const string Redeem = "/api/license/redeem";
    }

    public static class Export
    {
        public const string PathPrefix = "/api/export/";
        public const string Templates = "/api/export/templates";
        public const string CreateTemplate = "/api/export/templates/create";
        public const string UpdateTemplate = "/api/export/templates/update";
        public const string DeleteTemplate = "/api/export/templates/delete";
        public const string SetDefaultTemplate = "/api/export/templates/set-default";
        public const string Start = "/api/export/start";
        public const string StartBatch = "/api/export/start-batch";
        public const string Preview = "/api/export/preview";
        public const string Result = "/api/export/result";
        public const string Cancel = "/api/export/cancel";
        public const string Artifact = "/api/export/artifact";
        public const string ArtifactTemplate = "/api/export/artifact/{exportId}";
        /// <summary>
        /// The ":int" constraint only matches numeric page indexes. PreviewPageFor emits the plain
        /// integer that fills this slot.
        /// </summary>
        public const string PreviewPageTemplate = "/api/export/preview-page/{previewId}/{pageIndex:int}";

        /// <summary>
        /// Per-page link rectangles for the export preview. Single-page (PDF) format only;
        /// returns rects in returnedPage pixel coordinates per the route's priority cascade.
        /// </summary>
        public const string PreviewPageLinksTemplate = "/api/export/preview-links/{previewId}/{pageIndex:int}";

        /// <summary>
        /// Composes from PathPrefix, so the result matches ArtifactTemplate only while PathPrefix
        /// keeps its trailing '/'.
        /// </summary>
        public static string ArtifactFor(string exportId) => $"{PathPrefix}artifact/{exportId}";

        /// <summary>
        /// Composes from BasePath, not PathPrefix. For example, ("p1", 3) gives
        /// "/api/export/preview-page/p1/3". The preview id is inserted unescaped.
        /// </summary>
        public static string PreviewPageFor(string previewId, int pageIndex) =>
            $"{ApiEndpoints.BasePath}/export/preview-page/{previewId}/{pageIndex}";

        public static string PreviewPageLinksFor(string previewId, int pageIndex) =>
            $"{ApiEndpoints.BasePath}/export/preview-links/{previewId}/{pageIndex}";
    }

    /// <summary>
    /// Demo Mode data-wipe + UI reset. The reset requests the DELETE path
    /// (<see cref="WeltaVio.Core.Services.IDatabaseHealthService.ResetDatabase"/>) by default, not file-replace —
    /// silent destruction of the extraction DB requires OpenDemoMode reentry to consent to simulate.
    /// </summary>
    public static class Demo
    {
        public const string ResetDatabase = "/api/demo/reset-db";

        /// <summary>Demo-only entitlement override read/write (#1343); compiled out of non-DEMO builds.</summary>
        public const string EntitlementOverrides = "/api/demo/entitlement-overrides";
    }

    /// <summary>
    /// Read-only entitlement truth the desktop UI consumes (#5). The cloud
    /// path has no entitlement authority (see
    /// src/Core/Licensing/UntrustedDesktopLicenseAuthority.cs:37-49); this
    /// surface returns the currently signed license projected as a flat
    /// capability map. Once the entitlement service ships (#3 / #309 §6.2),
    /// this same endpoint becomes the projection of the signed entitlement
    /// bundle - the DTO shape and call-site contract is unchanged.
    /// </summary>
    public static class Entitlements
    {
        public const string Current = "/api/entitlements/current";
    }

    public static class Thumbnails
    {
        public const string GetBatch = "/api/thumbnails/get-batch";

        public const string Prewarm = "/api/thumbnails/prewarm";

        public const string GetDiagnostics = "/api/thumbnails/diagnostics";

        public const string WipeCache = "/api/thumbnails/wipe";

        public const string GetLinkPreview = "/api/thumbnails/link-preview";

        /// <summary>
        /// Per-chat avatar thumbnail for the message-thread header.
        /// Group chats only — the 1:1 peer avatar uses the better-coverage
        /// loopback path at <see cref="Media.ContactPhotoTemplate"/>.
        /// </summary>
        public const string GetContactPhoto = "/api/thumbnails/contact-photo";
    }

    public static class Hubs
    {
        /// <summary>
        /// SignalR hub endpoint paired with the <c>DesktopEventsHub</c> route
        /// declared in <c>DesktopEventsHubRouting.RouteName</c>. The
        /// vendored <c>@microsoft/signalr</c> browser client owns the WebSocket
        /// upgrade, negotiation, and JSON protocol; the server side enforces a
        /// 3-tuple bearer authorization (cookie + PairingToken + SecurityStamp,
        /// see <c>DesktopEventsHubLifecycle.ResolveAuthenticatedBrowserSessionId</c>),
        /// supports gesture-bearer query-lane admission for top-level
        /// <c>EventSource</c> clients (see the gesture-bearer note on
        /// <see cref="PathPrefix"/>), and pushes events through the typed
        /// <see cref="IDesktopEventsHubClient"/>. The browser shell mounts this
        /// endpoint from <c>WebDesktopClient.connectEventStream</c>.
        /// </summary>
        public const string PathPrefix = "/hubs";
        public const string Events = "/hubs/events";
    }

    public static class Redaction
    {
        public const string PathPrefix = "/api/redaction/";
        public const string EnsureDefaultView = "/api/redaction/views/ensure-default";
        public const string ListViews = "/api/redaction/views/list";
        public const string CreateViewFrom = "/api/redaction/views/create-from";
        public const string CreateBlankView = "/api/redaction/views/create-blank";
        public const string RenameView = "/api/redaction/views/rename";
        public const string PromoteDefaultView = "/api/redaction/views/promote-default";
        public const string ArchiveView = "/api/redaction/views/archive";
        public const string DeleteArchivedView = "/api/redaction/views/delete";
        public const string MarkViewAsActive = "/api/redaction/views/mark-active";
        public const string GetMostRecentlyUsedView = "/api/redaction/views/mru";
        public const string AddRule = "/api/redaction/rules/add";
        public const string ListRules = "/api/redaction/rules/list";
        public const string SetRuleEnabled = "/api/redaction/rules/set-enabled";
        public const string DeleteRule = "/api/redaction/rules/delete";
        public const string AddRuleException = "/api/redaction/rules/exceptions/add";
        public const string RemoveRuleException = "/api/redaction/rules/exceptions/remove";
        public const string ListRuleExceptions = "/api/redaction/rules/exceptions/list";
        public const string AddManualSpan = "/api/redaction/marks/add-span";
        public const string AddWholeMessage = "/api/redaction/marks/add-whole-message";
        public const string RemoveMark = "/api/redaction/marks/remove";
        public const string ResolveEffectiveRedactions = "/api/redaction/resolve";
        public const string SnapshotAtExport = "/api/redaction/snapshot";

        // Auto-redacts — always-on redaction across all chats
        public const string ListAutoRedacts = "/api/redaction/auto-redacts/list";
        public const string AddAutoRedact = "/api/redaction/auto-redacts/add";
        public const string UpdateAutoRedact = "/api/redaction/auto-redacts/update";
        public const string RemoveAutoRedact = "/api/redaction/auto-redacts/remove";
        /// <summary>
        /// Demo-Mode-only: restores the built-in default list (Miranda Rights, Social
        /// Security, Driver License) after the operator deletes everything, without requiring a
        /// full DemoDatabase re-copy. Gated server-side exactly like the UI affordance in
        /// AutoRedactionsPopover.svelte (<c>hideDemoResetLink</c>); calling it from a non-demo
        /// build returns an explicit error. See WeltaVio/Routes/RedactionRoutes.cs.
        /// </summary>
        public const string ResetDemoAutoRedacts = "/api/redaction/auto-redacts/demo/reset-all";
        public const string FindAutoRedactMatches = "/api/redaction/auto-redacts/find-matches";
        public const string GetUnsettledAutoRedactMatches = "/api/redaction/auto-redacts/get-unsettled-matches";
        public const string DismissAutoRedactForChat = "/api/redaction/auto-redacts/dismiss";
        public const string ApplyAutoRedactToChat = "/api/redaction/auto-redacts/apply";

        // Inspector section services — power-user surfaces beyond the always-on
        // Auto-Redacts slice, surfaced in the AdvancedRedactionInspector disclosure.
        public const string CountRuleHits = "/api/redaction/rules/count-hits";
        public const string CountRuleHitsForChat = "/api/redaction/rules/count-for-chat";
        public const string ListRuleHitMessages = "/api/redaction/rules/hit-messages";
    }

    public static class Settings
    {
        public const string Get = "/api/settings/get";

        public const string Update = "/api/settings/update";
    }

    public static class Updates
    {
        public const string GetStatus = "/api/updates/status";
        public const string CheckNow = "/api/updates/check";
        public const string Defer = "/api/updates/defer";
        public const string Apply = "/api/updates/apply";
        public const string AcknowledgeRestart = "/api/updates/restart-ack";
    }

    public static class Devices
    {
        public const string GetDevices = "/api/devices";

        public const string GetBackupHistory = "/api/devices/backup-history";

        public const string GetExtractionTimings = "/api/devices/extraction-timings";

        public const string GetDiagnosticsHarvest = "/api/devices/diagnostics-harvest";

        public const string StartBackup = "/api/backup/start";

        public const string CancelBackup = "/api/backup/cancel";

        public const string ExtractMessages = "/api/extract";

        public const string GetExtractionReport = "/api/extraction-report";

        public const string GetIntegrityReport = "/api/integrity-report";

        public const string GetChatIntegrityDetails = "/api/integrity-report/chat-details";

        public const string GetChatIdForMessage = "/api/integrity-report/chat-for-message";

        public const string GetFirstUnresolvedMessageId = "/api/integrity-report/first-unresolved";

        public const string GetForensicIntegrityReport = "/api/integrity-report/forensic";

        public const string RepairConnection = "/api/repair-connection";

        public const string EnableWifiSync = "/api/enable-wifi-sync";

        public const string TrustDevice = "/api/trust-device";

        public const string UntrustDevice = "/api/untrust-device";

        public const string ForgetDevice = "/api/forget-device";
    }

    public static class Diagnostics
    {
        public const string GetDeviceLog = "/api/diagnostics/device-log";

        /// <summary>
        /// Authenticated SPA error ingestion: forwards webview shell
        /// exceptions into the rolling desktop diagnostics log without
        /// requiring console parity from WebView2.
        /// </summary>
        public const string PostClientError = "/api/diagnostics/client-error";

        /// <summary>
        /// Author a support/diagnostic bundle (.zip) from the Settings → DIAGNOSTICS surface —
        /// the same collection the crash dump uses, assembled on demand.
        /// </summary>
        public const string SaveSupportBundle = "/api/diagnostics/support-bundle";
    }

    /// <summary>
    /// Built once at type initialisation. Membership is an exact ordinal, case-sensitive match, so
    /// callers must pass the bare path with no query string and no trailing '/'.
    /// </summary>
    public static readonly IReadOnlySet<string> WebTokenCoreLoopEndpoints = BuildWebTokenCoreLoopEndpoints();

    /// <summary>
    /// Only exact paths belong here. Prefix families (media, session, hubs) are handled in
    /// IsWebTokenCoreLoop itself and must not be listed.
    /// </summary>
    static HashSet<string> BuildWebTokenCoreLoopEndpoints() => new(StringComparer.Ordinal)
    {
        // Chat tree loop: every fetch the chat list + message viewer issues on open/navigate.
        ApiEndpoints.Messages.GetChats,
        ApiEndpoints.Messages.GetChatById,
        ApiEndpoints.Messages.GetMessages,
        ApiEndpoints.Messages.SearchMessages,
        ApiEndpoints.Messages.SearchContacts,
        ApiEndpoints.Messages.GetAttachments,
        ApiEndpoints.Messages.GetAttachmentsForChat,
        ApiEndpoints.Messages.GetAttachmentThumbnail,
        ApiEndpoints.Messages.CountOlderMessages,
        ApiEndpoints.Messages.SearchOlderMessagesPreview,
        ApiEndpoints.Entitlements.Current,
        // Thumbnail/avatar prefetch the viewer awaits per page (ThumbnailService preview fetches).
        ApiEndpoints.Thumbnails.GetBatch,
        ApiEndpoints.Thumbnails.Prewarm,
        ApiEndpoints.Thumbnails.GetLinkPreview,
        ApiEndpoints.Thumbnails.GetContactPhoto,
        ApiEndpoints.Devices.GetDevices,
        ApiEndpoints.Devices.GetBackupHistory,
        ApiEndpoints.Devices.GetExtractionTimings,
        ApiEndpoints.Devices.GetDiagnosticsHarvest,
        ApiEndpoints.Devices.GetExtractionReport,
        ApiEndpoints.Devices.GetIntegrityReport,
        ApiEndpoints.Settings.Get,
        ApiEndpoints.Updates.GetStatus,
        ApiEndpoints.Diagnostics.GetDeviceLog,
        ApiEndpoints.Diagnostics.SaveSupportBundle,
        ApiEndpoints.Diagnostics.PostClientError,
        ApiEndpoints.Infrastructure.Ping,
        ApiEndpoints.Infrastructure.Status,
        ApiEndpoints.Infrastructure.AppleAvailability,
        ApiEndpoints.WebDiagnostics.ClientLog,
    };

    /// <summary>
    /// Overlaps WebTokenCoreLoopEndpoints, but the two sets answer different questions. Adding a
    /// route here does not admit it to any lane; removing one only drops its device-context
    /// requirement.
    /// </summary>
    static HashSet<string> BuildDeviceContextEndpoints() => new(StringComparer.Ordinal)
    {
        ApiEndpoints.Messages.GetChats,
        ApiEndpoints.Messages.GetChatById,
        ApiEndpoints.Messages.GetMessages,
        ApiEndpoints.Messages.SearchMessages,
        ApiEndpoints.Messages.SearchContacts,
        ApiEndpoints.Messages.GetAttachments,
        ApiEndpoints.Messages.GetAttachmentsForChat,
        ApiEndpoints.Messages.GetAttachmentThumbnail,
        ApiEndpoints.Messages.CountOlderMessages,
        ApiEndpoints.Messages.SearchOlderMessagesPreview,
        ApiEndpoints.Thumbnails.GetBatch,
        ApiEndpoints.Thumbnails.Prewarm,
        ApiEndpoints.Thumbnails.GetLinkPreview,
        ApiEndpoints.Thumbnails.GetContactPhoto,
        ApiEndpoints.Devices.GetIntegrityReport,
        ApiEndpoints.Devices.GetChatIntegrityDetails,
        ApiEndpoints.Devices.GetChatIdForMessage,
        ApiEndpoints.Devices.GetFirstUnresolvedMessageId,
        ApiEndpoints.Devices.GetForensicIntegrityReport,
        ApiEndpoints.Devices.GetExtractionReport,
        ApiEndpoints.Export.Start,
        ApiEndpoints.Export.StartBatch,
        ApiEndpoints.Export.Preview,
    };

    /// <summary>
    /// Static fields initialise in textual order. This field sits after its builder but depends
    /// only on const strings, so the order is harmless.
    /// </summary>
    public static readonly IReadOnlySet<string> DeviceContextEndpoints = BuildDeviceContextEndpoints();

    /// <summary>
    /// OWNER-SCOPE CONTRACT: <c>/api/redaction/*</c> endpoints that run on every lane
    /// regardless of which device owns the call — the Auto-Redacts surface is owner-agnostic
    /// ("ALWAYS-ON"; <c>AutoRedactionRoutes</c>). These carve out
    /// <see cref="RequiresDeviceContext"/>'s redaction-prefix rule.
    /// </summary>
    public static readonly IReadOnlySet<string> GlobalAutoRedactEndpoints = new HashSet<string>(StringComparer.Ordinal)
    {
        ApiEndpoints.Redaction.ListAutoRedacts,
        ApiEndpoints.Redaction.ResetDemoAutoRedacts,
    };

    /// <summary>
    /// Device commands are admitted on the web lane by exact path only. None of them is covered by
    /// a prefix family.
    /// </summary>
    private static readonly IReadOnlySet<string> WebDeviceCommandEndpoints = new HashSet<string>(StringComparer.Ordinal)
    {
        ApiEndpoints.Devices.StartBackup,
        ApiEndpoints.Devices.CancelBackup,
        ApiEndpoints.Devices.ExtractMessages,
        ApiEndpoints.Devices.TrustDevice,
        ApiEndpoints.Devices.UntrustDevice,
        ApiEndpoints.Devices.ForgetDevice,
        ApiEndpoints.Devices.EnableWifiSync,
        ApiEndpoints.Devices.RepairConnection,
    };

    /// <summary>
    /// These settings and update writes are web-scoped without being core-loop routes.
    /// </summary>
    private static readonly IReadOnlySet<string> WebSettingsWriteEndpoints = new HashSet<string>(StringComparer.Ordinal)
    {
        ApiEndpoints.Settings.Update,
        ApiEndpoints.Updates.CheckNow,
        ApiEndpoints.Updates.Defer,
        ApiEndpoints.Updates.Apply,
        ApiEndpoints.License.Redeem,
    };

    /// <summary>
    /// The order matters only for speed: the prefix checks run before the set lookup, and any one
    /// hit returns true. A null or empty path is never admitted.
    /// </summary>
    public static bool IsWebTokenCoreLoop(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint))
        {
            return false;
        }

        // Any media route is admitted by raw prefix, because templated ids make exact set matches
        // impossible.
        if (endpoint.StartsWith(Media.PathPrefix, StringComparison.Ordinal))
        {
            return true;
        }

        if (IsSegmentScopedMatch(endpoint, Web.PathPrefix) ||
            IsSegmentScopedMatch(endpoint, Hubs.PathPrefix))
        {
            return true;
        }

        return WebTokenCoreLoopEndpoints.Contains(endpoint);
    }

    /// <summary>
    /// Every core-loop route is also web-scoped, so this method is a superset of
    /// IsWebTokenCoreLoop.
    /// </summary>
    public static bool IsWebScoped(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint))
        {
            return false;
        }

        if (IsWebTokenCoreLoop(endpoint))
        {
            return true;
        }

        // Exact-prefix families only. Broadening these (e.g. "/api/redact" or "/api/device") also admits
        // retired adapter surfaces (dispatcher deletes still leave routes without lane admission).
        if (endpoint.StartsWith(Redaction.PathPrefix, StringComparison.Ordinal) ||
            endpoint.StartsWith(Export.PathPrefix, StringComparison.Ordinal))
        {
            return true;
        }

        // Outside the redaction and export prefix families, admission requires an exact listed
        // path.
        return WebDeviceCommandEndpoints.Contains(endpoint) || WebSettingsWriteEndpoints.Contains(endpoint);
    }

    /// <summary>
    /// Matches <paramref name="endpoint"/> against <paramref name="prefix"/>
    /// on path-segment boundaries only: equal to it, or continuing with
    /// '/'. Raw prefix matching would let a future sibling route that
    /// shares a textual prefix inherit the family's admission — the
    /// SignalR segment shape in particular would pull in
    /// <c>/hubsomething</c>.
    /// </summary>
    static bool IsSegmentScopedMatch(string endpoint, string prefix)
    {
        // The prefix check is ordinal, so casing differences never match. For example,
        // "/HUBS/events" is rejected.
        if (!endpoint.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        // With prefix "/hubs": "/hubs" gives true, "/hubs/events" gives true, and "/hubsx" gives
        // false. The index read is in range because the length was checked first.
        return endpoint.Length == prefix.Length || endpoint[prefix.Length] == '/';
    }

    /// <summary>
    /// True when the route needs device context (session-bound peri-extraction reads,
    /// redaction mutations that must sit alongside the active data store, device-log /
    /// media copy exports). Redaction stays owner-scoped for every browser session (the
    /// device owner invariant is enforced independently of which UI miniapp tab is open),
    /// EXCEPT for routes in <see cref="GlobalAutoRedactEndpoints"/> — Auto-Redacts
    /// is ALWAYS-ON across all chats, never tied to one extraction, and must work on a
    /// fresh/never-extracted database.
    /// </summary>
    public static bool RequiresDeviceContext(string endpoint)
    {
        // Null or empty never requires device context, so such input falls through to the
        // device-independent handling.
        if (string.IsNullOrEmpty(endpoint))
        {
            return false;
        }

        // Forensic media copies (attachment/thumbnail/contact-photo): resolve the VOLUME via the
        // per-owner device context and the attachment BY ID from that volume's already-open chat.db
        // — never the global mutex (peri-extraction cut-off class). Gating them to the owner's
        // own stage is why other-device integrity chat/message CLICKS 400 (their links carry
        // sourceUdid into otherwise device-INDEPENDENT routes).
        if (endpoint.StartsWith(Media.PathPrefix, StringComparison.Ordinal))
        {
            // Media is checked before the redaction rule; the two prefixes cannot both match.
            return true;
        }

        if (endpoint.StartsWith(Redaction.PathPrefix, StringComparison.Ordinal))
        {
            // Every redaction route needs device context unless it is listed in
            // GlobalAutoRedactEndpoints. A new auto-redact route therefore defaults to
            // device-scoped until it is added to that set.
            return !GlobalAutoRedactEndpoints.Contains(endpoint);
        }

        // Exact ordinal match only, with the same query-string caveat as the core-loop set.
        return DeviceContextEndpoints.Contains(endpoint);
    }
}
