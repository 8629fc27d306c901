using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Checks rows against the keys they reference before they are written: a message needs a known
/// chat and, when it has a sender, a known contact; an attachment needs a stored message.
/// </summary>
public sealed class ForeignKeyValidator(ILogger<ForeignKeyValidator> logger) : ComponentBase(logger, "FK Validator"), IForeignKeyValidator
{
    private HashSet<string> _contactIds = new(StringComparer.Ordinal);
    private HashSet<string> _chatIds = new(StringComparer.Ordinal);

    public void LoadValidationSets(IEnumerable<Contact> contacts, IEnumerable<Conversation> conversations)
    {
        _contactIds = contacts.Select(c => c.ContactId).ToHashSet(StringComparer.Ordinal);
        _chatIds = conversations.Select(c => c.ChatId).ToHashSet(StringComparer.Ordinal);
        LogDebug("Loaded {Contacts} contact ids and {Chats} chat ids for validation", _contactIds.Count, _chatIds.Count);
    }

    public bool ValidateMessage(Message message)
        => _chatIds.Contains(message.ChatId)
           && (string.IsNullOrEmpty(message.SenderContactId) || _contactIds.Contains(message.SenderContactId));

    public async Task<ValidationResult> ValidateAttachmentBatchAsync(IEnumerable<Attachment> attachments, SqliteConnection db)
    {
        var batch = attachments.ToList();
        var messageIds = batch.Select(a => a.MessageId).Distinct(StringComparer.Ordinal).ToList();
        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var chunk in messageIds.Chunk(500))
        {
            await using var command = db.CreateCommand();
            command.CommandText = $"SELECT MessageId FROM Messages WHERE MessageId IN ({string.Join(",", chunk.Select((_, i) => "@m" + i))})";
            for (int i = 0; i < chunk.Length; i++)
            {
                command.Parameters.AddWithValue("@m" + i, chunk[i]);
            }

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                known.Add(reader.GetString(0));
            }
        }

        var invalid = batch.Where(a => !known.Contains(a.MessageId)).Select(a => a.AttachmentId).ToList();
        return invalid.Count == 0
            ? ValidationResult.Success()
            : ValidationResult.Failure(invalid, $"{invalid.Count} attachment(s) reference messages that are not stored");
    }
}
