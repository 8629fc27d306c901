using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Core.Models;

/// <summary>
/// Single source of truth for the extraction progress band's user-facing labels —
/// shared by the turn-end page and the mid-session backup page, so the overlapping
/// Reading*/Denormalizing* phases cannot drift into two divergent label sets.
/// All pure functions: no UI, no SignalR, no state mutation.
/// </summary>
public static class ExtractionLabels
{
    /// <summary>Sub-phase labels written by <c>DenormalizationService</c>'s stage
    /// delegate — the exact strings shown in the finish-screen sequence list. Single
    /// source of truth: the producer writes these constants, <see cref="All"/> (and
    /// every consumer) references them.</summary>
    public static class DenormalizationSubPhases
    {
        /// <summary>
        /// These strings are shown to users verbatim and also serve as the producer's identifiers;
        /// renaming one changes both.
        /// </summary>
        public const string IndividualNames = "Naming your conversations";
        public const string GroupNames = "Naming your group chats";
        public const string ContactLinks = "Matching your contacts";
        public const string AttachmentCounts = "Counting photos and files";
        public const string AttachmentPreviews = "Preparing photo previews";
        public const string Reactions = "Collecting reactions";
        public const string ServiceTypes = "Sorting iMessage and SMS";
        public const string ReplyPreviews = "Linking replies to messages";
        public const string Polls = "Collecting poll results";
        public const string ChatList = "Building your conversation list";
        public const string ConversationSummaries = "Summarizing conversations";
        public const string SearchIndex = "Building the search index";

        /// <summary>Every sub-phase label, in sequence order.</summary>
        public static IReadOnlyList<string> All { get; } =
        [
            IndividualNames, GroupNames, ContactLinks, AttachmentCounts,
            AttachmentPreviews, Reactions, ServiceTypes, ReplyPreviews, Polls,
            ChatList, ConversationSummaries, SearchIndex,
        ];
    }

    /// <summary>
    /// A short human label for the state the device is currently in. During the
    /// WITHIN-cycle extraction phase this is the per-phase label, so the user sees what
    /// the pipeline is actually doing instead of a static "Reading your messages".
    /// </summary>
    public static string ReadingLabelFor(DeviceState state) => state switch
    {
        DeviceState.ReadingContactsComplete => "Reading contacts",
        DeviceState.ReadingChatsComplete => "Reading chats",
        DeviceState.ReadingMessagesComplete => "Reading messages",
        DeviceState.ReadingAttachmentsComplete => "Reading attachments",
        DeviceState.ReadingLinkPreviewsComplete => "Reading link previews",
        DeviceState.ReadingDeletionsComplete => "Checking for deletions",
        DeviceState.Denormalizing => "Organizing messages",
        DeviceState.DatabaseOptimizingComplete => "Optimizing database",
        DeviceState.ValidatingComplete => "Validating",
        DeviceState.IndexUpdatingComplete => "Updating search index",
        _ => "Reading your messages",
    };

    /// <summary>
    /// The short operation label for a state — "what happens now", used by both the
    /// calm panel's trouble line and the operations sheet's history.
    /// </summary>
    public static string OperationLabelFor(DeviceState state) => state switch
    {
        DeviceState.ReadingMessagesComplete => "Extracting messages",
        DeviceState.ReadingContactsComplete => "Extracting contacts",
        DeviceState.ReadingChatsComplete => "Extracting chats",
        DeviceState.ReadingAttachmentsComplete => "Extracting attachments",
        DeviceState.ReadingLinkPreviewsComplete => "Caching link previews",
        DeviceState.ReadingDeletionsComplete => "Detecting deletions",
        DeviceState.IndexUpdatingComplete => "Updating search index",
        DeviceState.ValidatingComplete => "Validating data",
        DeviceState.Denormalizing => "Denormalizing data",
        DeviceState.DatabaseOptimizingComplete => "Optimizing database",
        DeviceState.CopyingVerificationComplete => "Optimizing storage",
        _ => "Processing",
    };

    /// <summary>
    /// Canonical extraction-sequence prefix: contacts → chats → messages → attachments →
    /// link previews → deletions → index → validate → denormalize → optimize, plus the
    /// state right after it. The mid-session backup page uses this to decide "show a
    /// progress column only for states from contacts onward", leaving Copying/Verify rows
    /// alone during the backup leg.
    /// </summary>
    public static bool IsExtractionState(DeviceState state) =>
        state >= DeviceState.ReadingContactsComplete
        && state <= DeviceState.DatabaseOptimizingComplete + 1;

    /// <summary>
    /// Ambient "Held for: 12s / 3m / 2h" value — formatted client-side so it counts up
    /// smoothly between this device's polls (never a server-side timer, never from the
    /// snapshot). Returns empty when there is no start time yet (Idle / Ready).
    /// </summary>
    public static string FormatHeldFor(DateTime? sinceUtc, DateTime nowUtc)
    {
        if (sinceUtc is null)
        {
            return string.Empty;
        }
        // Subtracting produces a negative span if the client clock is behind the start time.
        TimeSpan span = nowUtc - sinceUtc.Value;
        // A negative span is clamped to zero, so it displays as "0s" instead of a negative value.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // The display truncates rather than rounds: 59.9 seconds shows as "59s" and 90 seconds as
        // "1m".
        if (span.TotalSeconds < 60)
        {
            return $"{(int)span.TotalSeconds}s";
        }
        // Each bucket uses only the largest whole unit, so 3 hours 59 minutes shows as "3h".
        if (span.TotalMinutes < 60)
        {
            return $"{(int)span.TotalMinutes}m";
        }
        if (span.TotalHours < 24)
        {
            return $"{(int)span.TotalHours}h";
        }
        // Spans of 24 hours or more are shown in whole days, for example 50 hours as "2d".
        return $"{(int)span.TotalDays}d";
    }

    /// <summary>
    /// The life-check's reachability word for a non-xfail probe outcome — kept beside the
    /// other client copy so xfail states never render a misleading reachable/unreachable
    /// badge.
    /// </summary>
    public static string ReadinessLabelFor(BackupReadiness readiness) => readiness switch
    {
        BackupReadiness.TransportReady => "Network-ready",
        BackupReadiness.UsbReady => "USB-ready",
        BackupReadiness.PairedNeedsTrust => "Trust needed",
        _ => "Waiting for USB",
    };
}
