using WeltaVio.Core.Models;
using WeltaVio.Service.Models;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Checks foreign keys against in-memory ID sets; LoadValidationSets must run first, otherwise
/// lookups run against sets that were never loaded.
/// </summary>
public interface IForeignKeyValidator
{
    /// <summary>
    /// Loads known contact and conversation ID sets into memory for O(1) FK lookups. Callers must call this before ValidateMessage or ValidateAttachmentBatchAsync.
    /// </summary>
    void LoadValidationSets(IEnumerable<Contact> contacts, IEnumerable<Conversation> conversations);

    /// <summary>
    /// Validates that a message has a valid foreign key relationship with its parent conversation
    /// </summary>
    /// <param name="message"></param>
    bool ValidateMessage(Message message);

    /// <summary>
    /// Batch validates multiple attachments.
    /// </summary>
    /// <param name="attachments">Attachments to validate.</param>
    /// <param name="db">Open WeltaVio DB connection.</param>
    Task<ValidationResult> ValidateAttachmentBatchAsync(IEnumerable<Attachment> attachments, SqliteConnection db);
}
