namespace WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

/// <summary>
/// Repository for contact data operations
/// </summary>
public interface IContactRepository
{
    /// <summary>
    /// Bulk insert multiple contacts using Dapper's Execute with IEnumerable.
    /// Uses INSERT OR IGNORE to handle duplicates gracefully.
    /// </summary>
    Task<int> BulkInsertAsync(IEnumerable<Contact> contacts);

    /// <summary>
    /// Bulk insert multiple contact-identifier associations.
    /// Uses INSERT OR IGNORE to handle duplicates gracefully.
    /// </summary>
    Task<int> BulkInsertContactIdentifiersAsync(IEnumerable<ContactIdentifier> contactIdentifiers);

    /// <summary>
    /// Bulk insert multiple placeholder contacts.
    /// Uses INSERT OR IGNORE so existing rows are never overwritten.
    /// </summary>
    Task<int> BulkInsertPlaceholdersAsync(IEnumerable<Contact> contacts);

    /// <summary>
    /// Get contact by identifier (phone number, email, or Display Name)
    /// </summary>
    /// <param name="identifier"></param>
    Task<Contact?> GetByIdentifierAsync(string identifier);

    /// <summary>
    /// Retrieves a contact by its ContactID.
    /// </summary>
    Task<Contact?> GetByIdAsync(string contactId);

    /// <summary>
    /// Checks which of the given ContactIds exist in WeltaVio.
    /// </summary>
    Task<HashSet<string>> GetExistingContactIdsAsync(List<string> contactIds);

    /// <summary>
    /// Ensures contacts exist for all iOS handles.
    /// </summary>
    /// <returns>Dictionary mapping handle_id to Contact</returns>
    Task<Dictionary<long, Contact>> EnsureHandleContactsExistAsync();

    /// <summary>
    /// Resolves ContactId for a given iOS handle_id.
    /// </summary>
    Task<string?> ResolveContactIdAsync(long handleId);

    /// <summary>
    /// The account owner's contact id, or null when it could not be resolved.
    /// </summary>
    string? MeContactId { get; }
}
