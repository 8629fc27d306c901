namespace WeltaVio.Service.Models;

/// <summary>
/// Represents a contact's identifier (phone number, email, etc.) extracted from the FTS table
/// 
/// The ABPersonFullTextSearch_content table contains:
/// - c0First: first name
/// - c1Last: last name
/// - c2Phone: phone number
/// - c3Email: email address
/// - c4Organization: organization name
/// 
/// Each row represents one identifier for a contact (phone, email, etc.)
/// </summary>
public class ContactIdentifier
{
    /// <summary>Reference to contact.ROWID (from FTS docid column)</summary>
    public required string ContactId { get; init; }

    /// <summary>The actual identifier value (e.g., "+1234567890" or "user@example.com")</summary>
    public required string Identifier { get; init; }

    /// <summary>Type of identifier (e.g., "Phone", "Email", "iCloud")</summary>
    public required string IdentifierType { get; init; }

    /// <summary>Whether this is the primary identifier for the contact</summary>
    public bool IsPrimary { get; init; }
}
