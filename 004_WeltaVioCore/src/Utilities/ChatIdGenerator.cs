using System.Security.Cryptography;
using System.Text;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Generates deterministic ChatIds for 1:1 and group conversations.
/// 
/// Pattern:
/// - 1:1: contact_{contactId}
/// - Group: group_{hash of participant IDs}
/// - Orphaned: orphaned_{guid}
/// 
/// Note: Unlike MessageId (SHA256), group ChatIds use SHA1 for cross-platform compatibility
/// with web clients expecting this specific pattern.
/// </summary>
public static class ChatIdGenerator
{
    /// <summary>
    /// Group chat guid shapes:
    ///   - iMessage;+;chat{N} — resolved group thread (+ ChatService).
    ///   - iMessage;-;chat{N} — pre-group-state identity-format chat that later resolves
    ///     to ;+;.
    ///   - other              — unknown service markers; full guid fallback.
    /// </summary>
    private static readonly string[] GroupGuidServiceMarkers = [";+;", ";-;"];

    /// <summary>
    /// Atomic bucket keys for find-or-create in ChatToContactDTO. Group markers are hashed from
    /// the extracted member identifier (same identifier the ;+; thread file pointer uses),
    /// not the raw guid — mirroring the identifier-vs-guid discipline in chat_handle_join.
    /// Pure: no DB access.
    /// </summary>
    public static string GenerateForGroup(
        string chatGuid)
    {
        // Rejected up front because the guid is the only hash input and a blank one would bucket
        // unrelated groups together.
        if (string.IsNullOrWhiteSpace(chatGuid))
        {
            throw new ArgumentException(
                "Chat guid cannot be null or whitespace",
                nameof(chatGuid));
        }

        // Trimming first makes padded and unpadded copies of the same guid hash alike.
        var groupIdentifier = ExtractGroupGuidIdentifier(chatGuid.Trim());

        // SHA1 gives 20 bytes, so the key is "group_" followed by 40 lowercase hex characters.
        var hashBytes = SHA1.HashData(
            Encoding.UTF8.GetBytes(groupIdentifier));

        return "group_" +
               Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    private static string ExtractGroupGuidIdentifier(
        string chatGuid)
    {
        foreach (var marker in GroupGuidServiceMarkers)
        {
            // Markers are tried in array order, so ";+;" wins when both occur. Both
            // "iMessage;+;chat123" and "iMessage;-;chat123" yield "chat123" and hash to the same
            // key.
            var index = chatGuid.IndexOf(
                marker,
                StringComparison.Ordinal);

            // index > 0 requires service text before the marker. A guid that starts with the
            // marker, or has only blank text after it, falls through to the next marker or to the
            // whole guid.
            if (index > 0)
            {
                var identifier = chatGuid.Substring(index + marker.Length);

                if (!string.IsNullOrWhiteSpace(identifier))
                {
                    return identifier;
                }
            }
        }

        return chatGuid;
    }

    /// <summary>
    /// Generate ChatId using macOS/web parity chain:
    /// chat.guid → chat.chat_identifier → chat.ROWID → handle identifier → message guid → message ROWID.
    /// 
    /// Pattern:
    /// - {chatGuid}
    /// - sha256({chatIdentifier})
    /// - chat_{chatRowId}
    /// - p_{hash(handleIdentifier)}
    /// - orphaned_{messageGuid}
    /// - orphaned_msg_{messageRowId}
    /// 
    /// RULE: Match macOS/web bucketing so events route to the correct chat.
    /// WHY: iOS has multiple GUID formats; web clients must use matching chain for consistency.
    /// </summary>
    public static string Generate(
        string chatGuid,
        string chatIdentifier,
        long? chatRowId,
        string handleIdentifier = null,
        string messageGuid = null,
        long? messageRowId = null)
    {
        // Primary: use chat_guid directly (matches macOS/web clients)
        if (!string.IsNullOrEmpty(chatGuid))
        {
            // Each earlier identifier wins outright, and later ones are ignored whenever it is
            // present. The guid is returned verbatim, without hashing or a prefix.
            return chatGuid;
        }

        // Fallback: use chat_identifier hash
        if (!string.IsNullOrEmpty(chatIdentifier))
        {
            // Gives 64 lowercase hex characters with no prefix.
            return CalculateContentHash(chatIdentifier);
        }

        // Secondary fallback: legacy chat attach/client id shape until
        // chat identifiers are aligned end-to-end.
        if (chatRowId.HasValue)
        {
            return $"chat_{chatRowId.Value}";
        }

        // Mixed orphaned now yields stable content-derived keys; last resort uses ROWID only.
        if (!string.IsNullOrEmpty(handleIdentifier))
        {
            // A whitespace-only handle passes IsNullOrEmpty and then throws ArgumentException in
            // NormalizeIdentifier instead of falling through to the message guid.
            return GenerateFromParticipant(handleIdentifier);
        }
        if (!string.IsNullOrEmpty(messageGuid))
        {
            return "orphaned_" + messageGuid;
        }
        if (messageRowId.HasValue)
        {
            return $"orphaned_msg_{messageRowId.Value}";
        }

        // Reached only when all six inputs are null or empty.
        throw new InvalidOperationException(
            "Cannot generate ChatId: All identifiers including message ROWID are null");
    }

    /// <summary>
    /// Generates ChatId for group chat by hashing participant contact IDs
    /// Same participants always produce same ChatId (deterministic)
    /// Order doesn't matter - IDs are automatically sorted
    /// </summary>
    /// <param name="contactIds">List of ContactIds for all participants (1-20 people)</param>
    /// <returns>ChatId in format "group_{sha1hash}"</returns>
    public static string GenerateFromParticipants(List<string> contactIds)
    {
        // Sort the IDs so order doesn't matter
        // Example: ["contact_a", "contact_b"] → ["contact_a", "contact_b"]
        // Example: ["contact_b", "contact_a"] → ["contact_a", "contact_b"]
        // Both produce the same ChatId!
        var sortedIds = contactIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();

        // Counted after blanks and duplicates are removed, so ["a", "a", " "] leaves one ID. A
        // null list throws from Where before this check.
        if (sortedIds.Count == 0)
        {
            throw new ArgumentException(
                "At least one contact ID required",
                nameof(contactIds));
        }

        // A 1-member "group" is really a 1:1; parity with the JS converter
        // (chat/convert/ChatToContactDTO.js), which hashes a union-find single-member cluster as
        // contact_{id}, not group_{sha1([id])}
        if (sortedIds.Count == 1)
        {
            return "contact_" + sortedIds[0];
        }

        // Join into single string for hashing
        // Example: ["contact_a", "contact_b"] → "contact_a|contact_b"
        var joined = string.Join("|", sortedIds);

        // Hash with SHA1 (industry standard, matches web client)
        using var sha1 = SHA1.Create();
        // The ordinal sort, the '|' separator and UTF-8 together fix the hash input. Changing any
        // of them changes every existing group key.
        var hashBytes = sha1.ComputeHash(
            Encoding.UTF8.GetBytes(joined));
        var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        
        return $"group_{hash}";
    }

    private static string NormalizeIdentifier(
        string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ArgumentException(
                "Identifier cannot be null or empty",
                nameof(identifier));
        }

        // Phone: extract digits only
        // Example: "+1 (555) 123-4567" → "15551234567" → "5551234567" (last 10)
        if (identifier.Any(char.IsDigit))
        {
            // Numbers shorter than ten digits are kept whole: "12345" stays "12345".
            var digits = new string(identifier.Where(char.IsDigit).ToArray());
            // Take last 10 digits (US phone number without country code)
            return digits.Length >= 10
                ? digits.Substring(digits.Length - 10)
                : digits;
        }

        // Email: lowercase and trim
        // Example: "user@example.com" → "user@example.com"
        // Example: "User@EXAMPLE.com" → "user@example.com"
        return identifier.Trim().ToLowerInvariant();
    }

    private static string GenerateFromParticipant(string handleIdentifier)
    {
        var normalized = NormalizeIdentifier(handleIdentifier);

        // Use shorter hash (16 chars) for participant-based ChatIds
        // Less collision risk for fallback scenario (single participant groups)
        using var sha256 = SHA256.Create();
        var hash = BitConverter.ToString(
                sha256.ComputeHash(
                    Encoding.UTF8.GetBytes(normalized)))
            .Replace("-", "")
            .ToLowerInvariant();

        // 16 hex characters are the first 8 bytes of the SHA256 digest, giving "p_" plus 16
        // characters.
        return "p_" + hash.Substring(0, 16);
    }

    private static string CalculateContentHash(string content)
    {
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(
            content));
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
