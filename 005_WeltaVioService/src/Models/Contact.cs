namespace WeltaVio.Service.Models;

/// <summary>
/// Represents contact metadata in the WeltaVio database.
/// </summary>
public class Contact
{
    /// <summary>
    /// Unique contact identifier.
    /// </summary>
    public required string ContactId { get; init; }

    /// <summary>
    /// Contact phone number or email.
    /// </summary>
    public string? Identifier { get; init; }

    /// <summary>
    /// Display name (from AddressBook or formatted identifier).
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Whether this contact was deleted.
    /// </summary>
    public bool IsDeleted { get; init; }

    /// <summary>
    /// When the contact was deleted.
    /// </summary>
    public DateTime? DeletedAt { get; init; }

    /// <summary>
    /// Record creation timestamp.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Record last update timestamp.
    /// </summary>
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Whether this contact is from the user's Address Book (vs. selected group members).
    /// </summary>
    public bool IsAddressBook { get; init; }

    /// <summary>
    /// Raw iOS AddressBookImages ImageData blob bytes, if any. Mirrors Backup.Core.Models.Contact.PhotoData.
    /// </summary>
    public byte[]? PhotoData { get; init; }
}

/// <summary>
/// Minimal contact data for extraction database insertion.
/// Used to bridge iOS message.db handles with contact metadata from AddressBook.
/// </summary>
public class ContactData
{
    /// <summary>
    /// Unlike Contact, the timestamps have no default, so unset values stay DateTime.MinValue.
    /// </summary>
    public required string ContactId { get; init; }
    public string? Identifier { get; init; }
    public string? DisplayName { get; init; }
    public bool IsDeleted { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>Raw iOS AddressBookImages ImageData blob bytes, if any.</summary>
    public byte[]? PhotoData { get; init; }
}
