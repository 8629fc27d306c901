using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Makes sure a Contacts row exists for every given contact id, so rows that reference contacts
/// (Chat_Contact, Messages.SenderContactId) meet their foreign keys. A missing id gets a
/// placeholder row: the given display name, and its known identifier (else prefix + id). Existing
/// rows are never touched.
/// </summary>
public sealed class PlaceholderContactService(ILogger<PlaceholderContactService> logger)
    : ComponentBase(logger, "Placeholders"), IPlaceholderContactService
{
    public async Task<PlaceholderCreationResult> CreateMissingPlaceholdersAsync(
        SqliteConnection db,
        List<string> contactIds,
        string placeholderDisplayName,
        string identifierPrefix,
        Dictionary<string, string> contactIdToIdentifier,
        CancellationToken cancellationToken)
    {
        var wanted = contactIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (wanted.Count == 0)
        {
            return new PlaceholderCreationResult(0, 0);
        }

        var now = DateTime.UtcNow.ToString("O");
        int created = 0;
        await using var transaction = (SqliteTransaction)await db.BeginTransactionAsync(cancellationToken);
        await using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT OR IGNORE INTO Contacts (ContactId, Identifier, DisplayName, IsDeleted, CreatedAt, UpdatedAt, IsAddressBook)
                VALUES (@ContactId, @Identifier, @DisplayName, 0, @Now, @Now, 0)
                """;
            var idParameter = command.Parameters.Add("@ContactId", SqliteType.Text);
            var identifierParameter = command.Parameters.Add("@Identifier", SqliteType.Text);
            command.Parameters.AddWithValue("@DisplayName", placeholderDisplayName);
            command.Parameters.AddWithValue("@Now", now);
            foreach (var contactId in wanted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                idParameter.Value = contactId;
                identifierParameter.Value = contactIdToIdentifier.TryGetValue(contactId, out var identifier) && !string.IsNullOrEmpty(identifier)
                    ? identifier
                    : identifierPrefix + contactId;
                created += await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        await transaction.CommitAsync(cancellationToken);
        if (created > 0)
        {
            LogInfo("Created {Created} placeholder contacts ({Skipped} already existed)", created, wanted.Count - created);
        }

        return new PlaceholderCreationResult(created, wanted.Count - created);
    }
}
