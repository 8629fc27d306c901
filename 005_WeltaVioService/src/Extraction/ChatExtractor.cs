using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Extracts chat metadata from iMessage database.
/// Reads ios_chat table and associated participants to create ChatMetadata records.
/// </summary>
public class ChatExtractor : ComponentBase, IChatExtractor
{
    private readonly ExtractionReport _report;
    private const int DefaultBatchSize = 1000;
    private const int MaxAnomalySamples = 5;

    public ChatExtractor(
        ILogger<ChatExtractor> logger,
        ExtractionReport report)
        : base(logger, "Chats")
    {
        // The report is shared state that this extractor writes into, so a null report fails here
        // at construction rather than partway through extraction.
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    /// <summary>
    /// Extract chats from ios_chat table (and associated participant tables).
    /// </summary>
    /// <param name="iosDb">Open SQLite database connection to iMessage database</param>
    /// <param name="handleContacts">Mapping of handle ROWID to Contact to resolve participant ContactIds</param>
    /// <param name="since">Optional timestamp for incremental extraction (null = full extraction)</param>
    /// <param name="cancellationToken">Cancellation token for async operation</param>
    /// <returns>Collection of chat metadata</returns>
    /// <exception cref="ArgumentNullException">If iosDb or handleContacts is null</exception>
    /// <exception cref="SqliteException">If database queries fail</exception>
    [LogException]
    public async Task<IEnumerable<ChatMetadata>> ExtractChatsAsync(
        SqliteConnection iosDb,
        Dictionary<long, Contact> handleContacts,
        DateTime? since = null,
        CancellationToken cancellationToken = default)
    {
        if (iosDb == null)
            throw new ArgumentNullException(nameof(iosDb));

        if (handleContacts == null)
            throw new ArgumentNullException(nameof(handleContacts));

        try
        {
            LogInfo("Starting chat extraction from ios_chat tables");

            // Phase 1: Build chat-to-participant map from ios_chat_handle_join
            Dictionary<long, List<long>> participantMap = await ExtractParticipantMappingsAsync(iosDb, cancellationToken);
            // Chats missing from this map are later given an empty participant list, not an error.
            LogDebug("Extracted participants for {Count} chats", participantMap.Count);

            // Phase 2: Extract chat metadata from ios_chat
            List<ChatMetadata> chats = await ExtractChatMetadataAsync(iosDb, participantMap, handleContacts, since, cancellationToken);

            // Record statistics
            RecordStatistics(chats.Count);
            LogInfo("Chat extraction completed. Extracted {Count} chats", chats.Count);

            return chats;
        }
        catch (SqliteException ex)
        {
            LogException(ex, "Database error during chat extraction");
            // A bare throw keeps the original stack trace after logging. The caller still sees the
            // SqliteException.
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, "Unexpected error during chat extraction");
            throw;
        }
    }

    /// <summary>
    /// Extract participant mappings from ios_chat_handle_join table.
    /// Maps chat ROWID to list of handle ROWIDs.
    /// </summary>
    /// <returns>Dictionary mapping chat ROWID to list of participant handle ROWIDs</returns>
    private async Task<Dictionary<long, List<long>>> ExtractParticipantMappingsAsync(
        SqliteConnection iosDb,
        CancellationToken cancellationToken = default)
    {
        // Initialize empty participant map
        Dictionary<long, List<long>> participantMap = new();

        // Query participants grouped by chat
        const string query = @"
            SELECT
                chj.chat_id AS ChatId,
                h.ROWID as HandleRowId
            FROM ios_chat_handle_join chj
            JOIN ios_handle h ON chj.handle_id = h.ROWID
            ORDER BY chj.chat_id";

        using SqliteCommand command = new SqliteCommand(query, iosDb);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);

        int processedCount = 0;

        while (await reader.ReadAsync(cancellationToken))
        {
            // A row that fails to read or map is logged and skipped, and the loop continues.
            // Cancellation raised by ReadAsync happens outside this try, so it still propagates.
            try
            {
                var (chatRowId, handleRowId) = ParticipantMappingBuilder.ReadRow(reader);
                // A row without a handle ROWID is ignored and is not counted in processedCount.
                if (!handleRowId.HasValue)
                    continue;
                long nonNullHandleRowId = handleRowId.Value;

                // Add to mapping
                if (!participantMap.ContainsKey(chatRowId))
                    participantMap[chatRowId] = new List<long>();

                participantMap[chatRowId].Add(nonNullHandleRowId);
                processedCount++;

                // Progress is logged once every DefaultBatchSize (1000) rows. It is not logged per
                // row.
                if (processedCount % DefaultBatchSize == 0)
                {
                    LogDebug("Processed {Count} participant mappings", processedCount);
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "Failed to extract participant mapping from row, skipping");
            }
        }

        return participantMap;
    }

    /// <summary>
    /// Extract chat metadata from ios_chat table.
    /// </summary>
    /// <returns>List of chat metadata records</returns>
    private async Task<List<ChatMetadata>> ExtractChatMetadataAsync(
        SqliteConnection iosDb,
        Dictionary<long, List<long>> participantMap,
        Dictionary<long, Contact> handleContacts,
        DateTime? since,
        CancellationToken cancellationToken = default)
    {
        // Build query with optional since timestamp filter
        string queryBuilder = @"
            SELECT
                c.ROWID AS RowId,
                c.guid AS Guid,
                c.chat_identifier AS ChatIdentifier,
                c.display_name AS DisplayName,
                c.group_id AS GroupId,
                c.style AS Style
            FROM ios_chat c";

        if (since.HasValue)
        {
            // Convert DateTime to Mac absolute time (seconds since 2001-01-01)
            long macAbsoluteTime = ConvertToMacAbsoluteTime(since.Value);
            // The filter uses the last-read timestamp, compared in Mac absolute seconds. The
            // parameter value is bound to the command further down.
            queryBuilder += " WHERE c.last_read_message_timestamp > @macAbsoluteTime";
        }

        queryBuilder += " ORDER BY c.ROWID";

        // Naming states are loaded in full before the chat reader opens, so each row needs only a
        // dictionary lookup.
        IReadOnlyDictionary<long, GroupRenameTitleResolver.GroupNamingState> namingStates =
            await GroupRenameTitleResolver.LoadLatestNamingStatesAsync(iosDb, cancellationToken);
        List<ChatMetadata> chats = new();

        using SqliteCommand command = new SqliteCommand(queryBuilder, iosDb);
        if (since.HasValue)
        {
            long macAbsoluteTime = ConvertToMacAbsoluteTime(since.Value);
            command.Parameters.AddWithValue("@macAbsoluteTime", macAbsoluteTime);
        }

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        int processedCount = 0;
        int chatsWithoutParticipants = 0;

        while (await reader.ReadAsync(cancellationToken))
        {
            // A failing row is logged and dropped, so it is missing from the result and from
            // "Chats Extracted". Cancellation thrown by ReadAsync is outside this try and still
            // ends the extraction.
            try
            {
                ChatRowContext ctx = ChatMetadataRowMapper.ReadRow(reader);
                long chatRowId = ctx.RowId;
                string? guid = ctx.Guid;
                string? chatIdentifier = ctx.ChatIdentifier;
                string? displayName = ctx.DisplayName;
                string? groupId = ctx.GroupId;
                int style = ctx.Style;

                // Resolve participant ContactIds
                List<long> participantRowIds = participantMap.ContainsKey(chatRowId) ? participantMap[chatRowId] : new List<long>();
                List<string> participantContactIds = new List<string>();
                // Several handles, such as a phone number and an email, can resolve to one
                // contact. Ordinal de-duplication keeps each ContactId once, in first-seen order.
                // For example, handles 4 and 9 that both map to "c1" give ["c1"], which counts as
                // one participant and so is not a group.
                HashSet<string> seenContactIds = new HashSet<string>(StringComparer.Ordinal);
                int unresolvedHandleCount = 0;
                foreach (long handleId in participantRowIds)
                {
                    if (handleContacts.TryGetValue(handleId, out Contact? contact))
                    {
                        if (!seenContactIds.Contains(contact.ContactId))
                        {
                            participantContactIds.Add(contact.ContactId);
                            seenContactIds.Add(contact.ContactId);
                        }
                    }
                    else
                    {
                        unresolvedHandleCount++;
                        LogWarning("Failed to resolve handle ROWID {HandleId} to ContactId for chat {ChatRowId}", handleId, chatRowId);
                    }
                }

                // Handle chats without participants
                if (participantContactIds.Count == 0)
                {
                    // This counts every chat with no participants, while the report keeps at most
                    // MaxAnomalySamples examples.
                    chatsWithoutParticipants++;
                    LogDebug("Chat ROWID {RowId} has no resolved participants", chatRowId);
                    // A chat with no GUID is reported by its ROWID, so the sample is never null.
                    TrackChatWithoutParticipants(guid ?? $"chat_{chatRowId}");
                }

                // Determine if group chat based on participant count
                bool isGroup = IsGroupChat(participantContactIds.Count + unresolvedHandleCount, style, groupId, chatIdentifier);

                // Generate stable ChatId using ChatIdGenerator
                string chatId;
                // A GUID-based id stays the same when group membership changes. A group with a
                // blank GUID falls through to the participant hash below.
                if (isGroup && !string.IsNullOrWhiteSpace(guid))
                {
                    // Group chat: use GUID
                    chatId = Core.Utilities.ChatIdGenerator.GenerateForGroup(guid);
                }
                else if (participantContactIds.Count > 0)
                {
                    // Use participant-based hash
                    chatId = Core.Utilities.ChatIdGenerator.GenerateFromParticipants(participantContactIds);
                }
                else
                {
                    // Fallback: use chat identifier
                    chatId = Core.Utilities.ChatIdGenerator.Generate(guid, chatIdentifier, chatRowId: chatRowId);
                }

                // Resolve participant display names
                List<string> participantNames = new List<string>();
                // This walks the raw handle list, not the de-duplicated ContactIds. Handles that
                // did not resolve are skipped here without a log, because the loop above already
                // warned about them.
                foreach (long participantId in participantRowIds)
                {
                    if (handleContacts.TryGetValue(participantId, out Contact? participant))
                    {
                        if (!string.IsNullOrEmpty(participant.DisplayName))
                        {
                            participantNames.Add(participant.DisplayName);
                        }
                        else if (!string.IsNullOrEmpty(participant.Identifier))
                        {
                            participantNames.Add(participant.Identifier);
                        }
                    }
                }

                // A chat with no naming record leaves namingState at its default, so the rename
                // title and removal flag come from that default.
                namingStates.TryGetValue(chatRowId, out GroupRenameTitleResolver.GroupNamingState namingState);
                string? renameTitle = namingState.Title;
                // A removed group name counts only when the chat has no display_name of its own.
                // An explicit display_name always outranks a removal recorded in the rename
                // history.
                bool nameRemoved = isGroup && namingState.NameRemoved && string.IsNullOrWhiteSpace(displayName);
                string? displayNameWithFallback = DetermineDisplayName(
                    displayName,
                    chatIdentifier,
                    isGroup,
                    participantNames,
                    renameTitle);

                // A removal forces this to false even when an older rename title is still present.
                // Otherwise the chat is custom-named if it has its own display_name or, for groups
                // only, a rename title.
                bool hasCustomName = !nameRemoved && (
                    !string.IsNullOrWhiteSpace(displayName) ||
                    (isGroup && !string.IsNullOrWhiteSpace(renameTitle)));

                // Track statistics
                if (isGroup)
                    IncrementStatistic("Group Chats");
                else
                    IncrementStatistic("Individual Chats");

                ChatMetadata chat = new ChatMetadata
                {
                    ChatId = chatId,
                    ChatRowId = chatRowId,
                    ChatIdentifier = chatIdentifier,
                    ParticipantIds = participantContactIds,
                    IsGroup = isGroup,
                    DisplayName = displayNameWithFallback,
                    HasCustomName = hasCustomName,
                    NameRemoved = nameRemoved,
                };

                chats.Add(chat);
                processedCount++;

                if (processedCount % DefaultBatchSize == 0)
                {
                    LogDebug("Processed {Count} chats", processedCount);
                }
            }
            catch (Exception ex)
            {
                LogException(ex, "Failed to extract chat metadata from row, skipping");
            }
        }

        if (chatsWithoutParticipants > 0)
        {
            LogInfo("Found {Count} chats without participants (anomaly)", chatsWithoutParticipants);
        }

        return chats;
    }

    /// <summary>
    /// Determine if a chat is a group chat based on participant count.
    /// </summary>
    private bool IsGroupChat(int participantCount, int style, string? groupId, string? chatIdentifier)
    {
        // Multiple participants = definitely a group chat
        if (participantCount > 1)
            return true;

        // Only more than one participant makes a group. Zero or one participant is always
        // treated as one-to-one, whatever style, groupId or chatIdentifier hold.
        return false;
    }

    /// <summary>
    /// Determine the display name for a chat.
    /// Priority: display_name > rename title (group) > participant name (1:1) > chat_identifier (1:1) > participant names (group) > generic title
    /// </summary>
    private string? DetermineDisplayName(
        string? displayName,
        string? chatIdentifier,
        bool isGroup,
        List<string> participants,
        string? renameTitle)
    {
        // First priority: explicit display name
        if (!string.IsNullOrWhiteSpace(displayName))
            return displayName.Trim();

        // Second priority: Apple rename record for group chats
        if (isGroup && !string.IsNullOrWhiteSpace(renameTitle))
            return renameTitle.Trim();

        // Third priority: for 1:1, use participant first/last name or handle identifier.
        if (!isGroup && participants.Count == 1)
        {
            // In a one-to-one chat, the participant's display name or identifier wins over
            // chat_identifier.
            return participants[0].Trim();
        }

        // First fallback for individual chats: use chat_identifier as the
        // original contact field when one is present.
        if (!isGroup && !string.IsNullOrWhiteSpace(chatIdentifier))
            return chatIdentifier.Trim();

        // For group chats: use participant names if available
        if (isGroup && participants.Count > 0)
        {
            // The group title joins names in handle order, for example "Ann, Bob".
            return string.Join(", ", participants.Select(p => p.Trim()));
        }

        // For group chats: fallback to user-facing generic title, never UUID.
        if (isGroup)
        {
            // A group with no names at all still gets a readable title rather than its GUID.
            return "Group Chat";
        }

        // Unknown metadata still needs a stable user-facing title instead of NULL.
        return "Unknown Conversation";
    }

    /// <summary>
    /// Convert DateTime to Mac absolute time (seconds since 2001-01-01).
    /// </summary>
    private long ConvertToMacAbsoluteTime(DateTime dateTime)
    {
        // Mac epoch: 2001-01-01 00:00:00 UTC
        DateTime macEpoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime utcDateTime = dateTime.ToUniversalTime();
        // The cast truncates toward zero, so 2001-01-01 00:00:01.9 UTC gives 1. A DateTime of
        // Unspecified kind is treated as local time by ToUniversalTime.
        return (long)(utcDateTime - macEpoch).TotalSeconds;
    }

    /// <summary>
    /// Track chat identified as having no participants.
    /// </summary>
    private void TrackChatWithoutParticipants(string chatIdentifier)
    {
        if (!_report.AnomalySamples.ContainsKey("Chats Without Participants"))
            _report.AnomalySamples["Chats Without Participants"] = new List<string>();

        // Samples are capped at MaxAnomalySamples (5). Further chats are still counted in
        // chatsWithoutParticipants but are not listed.
        if (_report.AnomalySamples["Chats Without Participants"].Count < MaxAnomalySamples)
        {
            _report.AnomalySamples["Chats Without Participants"].Add(chatIdentifier);
        }
    }

    /// <summary>
    /// Increment a statistic in the extraction report.
    /// </summary>
    private void IncrementStatistic(string key)
    {
        if (!_report.Statistics.ContainsKey(key))
            _report.Statistics[key] = 0;
        // A key missing from the report starts at 0, so the first call stores 1.
        _report.Statistics[key]++;
    }

    /// <summary>
    /// Record overall extraction statistics.
    /// </summary>
    private void RecordStatistics(int totalChats)
    {
        // This overwrites the value and does not add to it. It counts only rows that mapped
        // successfully.
        _report.Statistics["Chats Extracted"] = totalChats;
    }
}

internal sealed record ChatRowContext(
    long RowId,
    string? Guid,
    string? ChatIdentifier,
    string? DisplayName,
    string? GroupId,
    int Style);

internal sealed class ChatMetadataRowMapper
{
    public static ChatRowContext ReadRow(SqliteDataReader reader) => new(
        reader.GetRequired<long>("RowId"),
        reader.Get<string?>("Guid"),
        reader.Get<string?>("ChatIdentifier"),
        reader.Get<string?>("DisplayName"),
        reader.Get<string?>("GroupId"),
        reader.Get<int?>("Style") ?? 0);
}

internal sealed class ParticipantMappingBuilder
{
    /// <summary>
    /// HandleRowId is nullable so the caller can skip a row whose handle is missing.
    /// </summary>
    public static (long ChatId, long? HandleRowId) ReadRow(SqliteDataReader reader) => (
        reader.GetRequired<long>("ChatId"),
        reader.Get<long?>("HandleRowId"));
}
