using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Extensions;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Extracts contact information from WeltaVioDb database with photos, parsing ios_ABPerson and ios_ABMultiValue tables
/// </summary>
public class ContactExtractor : ComponentBase, IContactExtractor
{
    private const int DefaultBatchSize = 1000;
    private const string PhoneNumberPrefix = "tel:";
    private const string EmailPrefix = "mailto:";
    /// <summary>
    /// These values must stay in step with the literal "IN (3, 4)" in the query below.
    /// </summary>
    private const int PropertyPhone = 3;  // From iOS ABPerson.h
    private const int PropertyEmail = 4;  // From iOS ABPerson.h

    private static readonly Regex MultipleWhitespace = new Regex("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Initializes a new instance of the <see cref="ContactExtractor"/> class
    /// </summary>
    /// <param name="logger">Logger instance for logging operations</param>
    public ContactExtractor(ILogger<ContactExtractor> logger)
        : base(logger, "Contacts")
    {
    }

    /// <inheritdoc/>
    [LogException]
    public async Task<ContactExtractionResult> ExtractContactsAsync(SqliteConnection WeltaVioDb, SqliteTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        if (WeltaVioDb == null)
        {
            throw new ArgumentNullException(nameof(WeltaVioDb));
        }

        try
        {
            LogInfo("Starting contact extraction from ios_ABPerson tables (grouped by person)");

            // Extract one contact per person with multiple identifiers
            var contacts = new List<Contact>();
            var contactIdentifiers = new List<ContactIdentifier>();

            // Query to get all contacts with phone numbers, emails, and photos
            using var command = new SqliteCommand(@"
                SELECT
                    p.ROWID,
                    COALESCE(p.First || COALESCE(' ' || p.Last, ''), p.Last) as DisplayName,
                    mv.value as Identifier,
                    mv.property as IdentifierType,
                    img.data as PhotoData
                FROM ios_ABPerson p
                JOIN ios_ABMultiValue mv ON p.ROWID = mv.record_id
                LEFT JOIN ios_ABImage img ON p.ROWID = img.record_id
                WHERE mv.property IN (3, 4)  -- 3=Phone, 4=Email
                ORDER BY p.ROWID, mv.property", WeltaVioDb, transaction);
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            
            // Accumulate identifiers per person
            long? currentPersonRowId = null;
            string? currentDisplayName = null;
            byte[]? currentPhotoData = null;
            var currentIdentifiers = new List<(string Identifier, string Type)>();
            int processedPersonCount = 0;

            while (await reader.ReadAsync(cancellationToken))
            {
                try
                {
                    // Read values from reader
                    var rowId = reader.Get<long>("ROWID");
                    var displayName = reader.Get<string>("DisplayName");
                    var rawIdentifier = reader.Get<string>("Identifier");
                    var identifierType = reader.Get<int>("IdentifierType");

                    // Skip empty identifiers
                    if (string.IsNullOrWhiteSpace(rawIdentifier))
                    {
                        continue;
                    }

                    // Check if we've moved to a new person
                    if (currentPersonRowId.HasValue && currentPersonRowId != rowId)
                    {
                        // Save the previous person's data
                        SavePersonData(
                            currentPersonRowId.Value,
                            currentDisplayName,
                            currentPhotoData,
                            currentIdentifiers,
                            contacts,
                            contactIdentifiers);

                        processedPersonCount++;
                        if (processedPersonCount % DefaultBatchSize == 0)
                        {
                            LogDebug("Processed {Count} persons", processedPersonCount);
                        }

                        // Reset for new person
                        currentIdentifiers.Clear();
                        currentPhotoData = null;
                    }

                    // Set current person info
                    currentPersonRowId = rowId;
                    currentDisplayName = displayName;
                    
                    // Update photo data if we found one for this person
                    if (currentPhotoData == null)
                    {
                        currentPhotoData = reader.Get<byte[]?>("PhotoData");
                    }

                    // Normalize identifier based on type
                    var normalizedIdentifier = NormalizeIdentifier(rawIdentifier);
                    // Any type other than phone is labelled "email", which relies on the query
                    // filtering to 3 and 4.
                    var typeString = identifierType == PropertyPhone ? "phone" : "email";
                    
                    // Add to current person's identifiers (no global deduplication)
                    currentIdentifiers.Add((normalizedIdentifier, typeString));
                }
                catch (Exception ex)
                {
                    // A bad row is dropped without touching the accumulated person, so that
                    // person's other identifiers are still saved.
                    LogException(ex, "Failed to extract contact data from row, skipping");
                    // Continue with next row
                }
            }

            // Don't forget to save the last person
            if (currentPersonRowId.HasValue)
            {
                SavePersonData(
                    currentPersonRowId.Value,
                    currentDisplayName,
                    currentPhotoData,
                    currentIdentifiers,
                    contacts,
                    contactIdentifiers);
                
                processedPersonCount++;
            }

            LogInfo("Contact extraction completed. Extracted {PersonCount} persons with {IdentifierCount} total identifiers",
                contacts.Count, contactIdentifiers.Count);

            return new ContactExtractionResult
            {
                Contacts = contacts,
                ContactIdentifiers = contactIdentifiers
            };
        }
        catch (SqliteException ex)
        {
            LogException(ex, "Database error during contact extraction");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, "Unexpected error during contact extraction");
            throw;
        }
    }

    /// <summary>
    /// Saves one person with multiple identifiers
    /// </summary>
    private void SavePersonData(
        long personRowId,
        string? displayName,
        byte[]? photoData,
        List<(string Identifier, string Type)> identifiers,
        List<Contact> contacts,
        List<ContactIdentifier> contactIdentifiers)
    {
        // The person's deterministic contact ID, the same on every extraction of this address book
        var contactId = WeltaVio.Core.Utilities.EntityKeyGenerator.GenerateContactId(abPersonRowId: personRowId);
        
        // Create one contact per person
        var contact = new Contact
        {
            ContactId = contactId,
            Identifier = null, // DEPRECATED column - will be NULL for new contacts
            DisplayName = displayName != null ? MultipleWhitespace.Replace(displayName.Trim(), " ") : null,
            IsDeleted = false,
            DeletedAt = null,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            IsAddressBook = true,
            PhotoData = photoData
        };

        contacts.Add(contact);

        // Create one ContactIdentifier record per identifier
        if (identifiers.Any())
        {
            var isFirstIdentifier = true;
            foreach (var (identifier, type) in identifiers)
            {
                contactIdentifiers.Add(new ContactIdentifier
                {
                    ContactId = contactId,
                    Identifier = identifier,
                    IdentifierType = type,
                    IsPrimary = isFirstIdentifier // First identifier is always primary
                });
                
                isFirstIdentifier = false;
            }
        }
    }

    /// <summary>
    /// Normalizes an identifier (phone number or email) to a standard format
    /// </summary>
    /// <param name="identifier">The raw identifier from the database</param>
    /// <returns>Normalized identifier</returns>
    private string NormalizeIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return identifier;
        }

        // Remove URL schemes (tel:, mailto:)
        var normalized = identifier.Trim();
        // Only one scheme is stripped, and matching ignores case, e.g. "TEL:555" becomes "555".
        if (normalized.StartsWith(PhoneNumberPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(PhoneNumberPrefix.Length);
        }
        else if (normalized.StartsWith(EmailPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(EmailPrefix.Length);
        }

        // If it looks like a phone number, normalize it
        if (IsPhoneNumber(normalized))
        {
            return NormalizePhoneNumber(normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Determines if an identifier is likely a phone number
    /// </summary>
    /// <param name="identifier">The identifier to check</param>
    /// <returns>True if it looks like a phone number</returns>
    private bool IsPhoneNumber(string identifier)
    {
        // Check if it contains mostly digits and common phone number characters
        var digitCount = identifier.Count(char.IsDigit);
        // Fewer than 10 digits is left as written, so short or local numbers keep their
        // formatting.
        return digitCount >= 10 && !identifier.Contains('@');
    }

    /// <summary>
    /// Normalizes a phone number (removes formatting, handles country code)
    /// </summary>
    /// <param name="phoneNumber">The phone number to normalize</param>
    /// <returns>Normalized phone number</returns>
    private string NormalizePhoneNumber(string phoneNumber)
    {
        // Remove all non-digit characters except leading +
        var digits = new string(phoneNumber.Where(c => char.IsDigit(c) || c == '+').ToArray());

        // If it doesn't start with +, assume US number and add +1
        if (!digits.StartsWith("+"))
        {
            // If it's 10 digits, it's a US number without country code
            if (digits.Length == 10)
            {
                digits = "+1" + digits;
            }
            else if (digits.Length == 11 && digits.StartsWith("1"))
            {
                digits = "+" + digits;
            }
        }

        return digits;
    }
}
