/*
 * Converts the current row of a SQLite reader into a Conversation, reading each property from the
 * column of the same name. Identity, naming, group and timestamp fields use GetRequired. The
 * last-message fields use Get with nullable or reference types, so they can be left empty.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories.Mappers;

internal static class ConversationMapper
{
    /// <summary>
    /// Maps a SQLite data reader to a Conversation object
    /// </summary>
    public static Conversation MapConversation(SqliteDataReader reader)
    {
        // The reader must already be positioned on a row by Read; this method never advances it.
        return new Conversation
        {
            ChatId = reader.GetRequired<string>("ChatId"),
            DisplayName = reader.GetRequired<string>("DisplayName"),
            IsGroup = reader.GetRequired<bool>("IsGroup"),
            ParticipantCount = reader.GetRequired<int>("ParticipantCount"),

            CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
            UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt"),

            LastMessageContent = reader.Get<string>("LastMessageContent"),
            LastMessageDate = reader.Get<DateTime?>("LastMessageDate"),
            LastMessageIsIMessage = reader.Get<bool?>("LastMessageIsIMessage"),
            LastMessageType = reader.Get<int?>("LastMessageType"),
            LastMessageServiceType = reader.Get<string>("LastMessageServiceType"),
            LastMessageHasAttachment = reader.Get<bool?>("LastMessageHasAttachment"),
        };
    }
}
