namespace WeltaVio.Service.Models;

/// <summary>
/// Results from extracting contacts from AddressBook.sqlitedb.
/// </summary>
public class ContactExtractionResult
{
    /// <summary>
    /// Extracted contacts from the Contact table.
    /// </summary>
    public required IEnumerable<Contact> Contacts { get; init; }

    /// <summary>
    /// Extracted contact identifiers from the ABPersonFullTextSearch_content table.
    /// </summary>
    public required IEnumerable<ContactIdentifier> ContactIdentifiers { get; init; }
}
