using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Centralized service for generating deterministic primary keys for binding entities.
/// 
/// RULE: All keys must be deterministic (same input = same key).
/// WHY: Enables incremental sync without tracking which records are new.
/// 
/// Key patterns:
/// - ContactId: contact_{ABPersonRowId} where possible, or hash(normalized_identifier)
/// - MessageId: {iOS GUID} or hash(message.ROWID + date + content)
/// - AttachmentId: {iOS attachment GUID} or hash(attachment.ROWID + filePath)
/// </summary>
public static class EntityKeyGenerator
{
    /// <summary>
    /// Generates a deterministic ContactId.
    /// 
    /// DESIGN DECISION: Use ABPersonRowId when available, hash identifier as fallback.
    /// WHY: ABPersonRowId is guaranteed unique in AddressBook. Hash fallback handles contacts
    ///      without ABPersonRowId (e.g., new contacts, group chats without participants).
    /// 
    /// RULE: Hash must be normalized (lowercase, trimmed) for consistency.
    /// WHY: "Test@Example.com" and "test@example.com" should be the same contact.
    /// RULE: Phone numbers are normalized to 'digits only' for consistency.
    /// WHY: "(555) 010-0123" and "5550100123" should be the same contact after normalization.
    /// </summary>
    /// <param name="abPersonRowId">AddressBook ROWID (preferred, if available)</param>
    /// <param name="identifier">Phone number or email (fallback, normalized before hashing)</param>
    /// <returns>ContactId in format "contact_{rowId}" or a SHA256 hex hash</returns>
    public static string GenerateContactId(
        long? abPersonRowId = null,
        string identifier = null)
    {
        if (abPersonRowId.HasValue)
        {
            // The row ID wins even when an identifier is also given, so one person can carry
            // either "contact_N" or a 64-hex key depending on the caller.
            return $"contact_{abPersonRowId.Value}";
        }

        if (!string.IsNullOrEmpty(identifier))
        {
            var normalized = NormalizeContactIdentifier(identifier);
            return GenerateDeterministicHash(normalized);
        }

        throw new ArgumentException(
            "Cannot generate ContactId without ABPersonRowId or identifier");
    }

    /// <summary>
    /// Generates a deterministic MessageId.
    /// 
    /// DESIGN DECISION: Use iOS message GUID when available, hash ROWID + timestamp + preview as fallback.
    /// WHY: iOS message GUID is guaranteed unique. Hash fallback handles messages without GUID
    ///      (e.g., SMS imports, old backups).
    /// 
    /// RULE: Hash must include date and content preview to handle ROWID reuse.
    /// WHY: iOS can reuse ROWID numbers when deleting/re-creating. Without date+content,
    ///      hash collision could mark different messages as the same.
    /// </summary>
    /// <param name="iosGuid">iOS message GUID (preferred, if available)</param>
    /// <param name="messageRowId">SQLite message.ROWID (iOS backup only)</param>
    /// <param name="dateNanoseconds">Message date in Apple nanoseconds</param>
    /// <param name="contentPreview">First 50 chars of message content</param>
    /// <returns>MessageId (GUID or SHA256 hash)</returns>
    public static string GenerateMessageId(
        string iosGuid,
        long messageRowId,
        long dateNanoseconds,
        string contentPreview)
    {
        if (!string.IsNullOrEmpty(iosGuid))
        {
            // The GUID is returned verbatim, while the fallback is 64 hex characters.
            return iosGuid;
        }

        // The '|' separators keep field boundaries apart: row 12 with date 3 gives "12|3|", and
        // row 1 with date 23 gives "1|23|". A null preview hashes the same as an empty one.
        var input = $"{messageRowId}|{dateNanoseconds}|{contentPreview ?? string.Empty}";
        return GenerateDeterministicHash(input);
    }

    /// <summary>
    /// Generates a deterministic AttachmentId.
    /// 
    /// DESIGN DECISION: Use iOS attachment GUID when available, hash ROWID + file path as fallback.
    /// WHY: iOS attachment GUID is guaranteed unique. Hash fallback handles attachments without GUID.
    /// </summary>
    /// <param name="attachmentRowId">SQLite attachment.ROWID (iOS backup only)</param>
    /// <param name="iosGuid">iOS attachment GUID (preferred, if available)</param>
    /// <param name="filePath">Full file path (fallback for hash)</param>
    /// <returns>AttachmentId (GUID or SHA256 hash)</returns>
    public static string GenerateAttachmentId(
        long attachmentRowId,
        string iosGuid,
        string filePath)
    {
        if (!string.IsNullOrEmpty(iosGuid))
        {
            return iosGuid;
        }

        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentException(
                "Cannot generate AttachmentId without iosGuid or filePath",
                nameof(filePath));
        }

        // The row ID is part of the input, so the same path under two different row IDs yields two
        // keys.
        return GenerateDeterministicHash($"{attachmentRowId}|{filePath}");
    }

    /// <summary>
    /// Normalizes a phone number or email for consistent hash-based key derivation.
    /// Public so that callers can normalize identifiers (e.g. for chat_handle_join rows)
    /// using the same logic as contact ID derivation.
    /// </summary>
    public static string NormalizeContactIdentifier(string identifier)
    {
        // Blank input returns empty rather than throwing.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return string.Empty;
        }

        var trimmed = identifier.Trim();

        // iOS URI schemes — strip before detection
        // Examples: "tel:+1234567890" → "+1234567890"
        //           "mailto:user@example.com" → "user@example.com"
        if (trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            // 4 and 7 below are the lengths of "tel:" and "mailto:". The prefix check ignores
            // case, so "TEL:" is stripped too.
            trimmed = trimmed.Substring(4);
        }
        else if (trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring(7);
        }

        // Check if it's an email (contains @)
        if (trimmed.Contains('@'))
        {
            // Email: enforce RFC 5321 max length of 254 characters
            var email = trimmed.ToLowerInvariant().Trim();
            // Length is measured after lowercasing and trimming: 254 characters are accepted, 255
            // throw.
            if (email.Length > MaxEmailLength)
            {
                throw new ArgumentException(
                    $"Email exceeds maximum length of {MaxEmailLength} characters");
            }

            return email;
        }

        // Check for iMessage group chat identifiers (chat###...)
        // Preserve lowercase since phone stripping would convert to just digits
        if (trimmed.StartsWith("chat", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(trimmed, @"^chat\d", RegexOptions.IgnoreCase))
        {
            // The regex requires a digit right after "chat". "chat123" is kept lowercased, while
            // "chatroom" falls through to the later rules.
            return trimmed.ToLowerInvariant();
        }

        // Prefixed phone identifiers (e.g. "123456789012:+1234567890")
        // Primary rule: anything containing digits is treated as a phone identifier
        // Strip non-digit characters except + (which may precede country code)
        // Examples:
        // - "(555) 010-0123" → "5550100123"
        // - "+1 (555) 010-0123" → "+15550100123"
        // - "123456789012:+1234567890" → "1234567890121234567890"
        bool hasDigits = Regex.IsMatch(trimmed, @"\d");
        if (hasDigits)
        {
            var digitsAndPlus = Regex.Replace(trimmed, @"[^\d+]", string.Empty);
            // Remove any extra '+' that might have come from weird formatting; keep at most leading '+'
            // Remove all '+' then re-add a single leading '+' if we had one originally
            if (digitsAndPlus.Contains('+'))
            {
                // Only a '+' in the first position survives: "+1+555" becomes "+1555", and "1+555"
                // becomes "1555".
                var hadLeading = digitsAndPlus.StartsWith('+');
                digitsAndPlus = digitsAndPlus.Replace("+", string.Empty);
                if (hadLeading)
                {
                    digitsAndPlus = "+" + digitsAndPlus;
                }
            }

            return digitsAndPlus;
        }

        // Fallback: trim and lowercase if somehow no digits are present
        var fallback = trimmed.ToLowerInvariant().Trim();
        // Reached only by text with no '@' and no digit; it gets the same length cap as emails.
        if (fallback.Length > MaxEmailLength)
        {
            throw new ArgumentException(
                $"Email exceeds maximum length of {MaxEmailLength} characters");
        }

        return fallback;
    }

    private static string GenerateDeterministicHash(string input)
    {
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA256 gives 32 bytes, which is 64 lowercase hex characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// RFC 5321 maximum email length. Enforced at the generator level to
    /// prevent unbounded key material from reaching hash computation.
    /// </summary>
    private const int MaxEmailLength = 254;
}
