using System.Text.Json;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Utilities.AttributedBody;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Helper for parsing binary plist BLOBs from iOS databases.
/// Handles decoding of richLinkMetadata to extract URL preview data.
/// </summary>
public static class BinaryPlistHelper
{
    /// <summary>
    /// Plist dates are seconds counted from this UTC origin; a value of 0 maps to 2001-01-01 and
    /// 86400 maps to 2001-01-02.
    /// </summary>
    private static readonly DateTime MacEpoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Parses link preview data from a binary plist BLOB (LPLinkMetadata format).
    /// Implements UID resolution to extract title, description, site name, and image URL.
    /// </summary>
    /// <param name="payloadData">Binary plist BLOB from message_associations.payload_data column.</param>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <returns>Link preview data if parsed successfully, null if BLOB is empty or parsing fails.</returns>
    public static LinkPreviewData? ParseLinkPreviewData(byte[]? payloadData, ILogger logger)
    {
        if (payloadData == null || payloadData.Length == 0) return null;

        try
        {
            using var memoryStream = new MemoryStream(payloadData);
            var rootDict = PropertyListParser.Parse(memoryStream);

            if (rootDict is not NSDictionary root) return null;

            // 1. '$objects' holds the archived objects that UIDs point into
            if (!root.TryGetValue("$objects", out var objsObj) || objsObj is not NSArray objects) return null;
            // Index 0 of an archived object table is not the main dictionary, so at least two
            // entries are needed before objects[1] can be read.
            if (objects.Count < 2) return null;

            // 2. objects[1] is the main dictionary containing the UIDs
            if (objects[1] is not NSDictionary mainDict) return null;

            // 3. Dereference richLinkMetadata
            if (!mainDict.TryGetValue("richLinkMetadata", out var richUidObj)) return null;

            // A plain value that is not a UID passes through unchanged, so both inline and
            // referenced metadata resolve the same way.
            var richLink = ResolveUid(objects, richUidObj) as NSDictionary;
            if (richLink == null) return null;

            // 4. Dereference Title, Summary, SiteName
            var title = ResolveUidAsString(objects, richLink, "title");
            var summary = ResolveUidAsString(objects, richLink, "summary");
            var siteName = ResolveUidAsString(objects, richLink, "siteName");

            // 5. Extract Image URL (inside imageMetadata -> URL -> NS.relative)
            string? imageUrl = null;
            if (richLink.TryGetValue("imageMetadata", out var imgMetaUidObj))
            {
                var imgMeta = ResolveUid(objects, imgMetaUidObj) as NSDictionary;
                if (imgMeta != null && imgMeta.TryGetValue("URL", out var urlUidObj))
                {
                    // The image address is two references deep: the URL entry points to a
                    // dictionary whose NS.relative entry points to the string.
                    imageUrl = ResolveNsUrl(objects, urlUidObj);
                }
            }

            return new LinkPreviewData(
                Title: title,
                Description: summary,
                SiteName: siteName,
                ImageUrl: imageUrl
            );
        }
        catch (Exception ex)
        {
            // Any malformed or unexpected payload ends up here and yields null, so one bad row
            // never stops the caller; it is logged only at debug level.
            logger?.LogDebug(ex, "ParseLinkPreviewData: failed to parse payload_data (length: {Length})", payloadData.Length);
            return null;
        }
    }

    private static NSObject? ResolveUid(NSArray objects, NSObject? obj)
    {
        if (obj is not UID uid) return obj;
        // The UID is cast to int before the range check, so a value too large for int can wrap to
        // a negative number, which the check below turns into null.
        var index = (int)uid.ToUInt64();
        if (index < 0 || index >= objects.Count) return null;
        return objects[index];
    }

    private static string? ResolveUidAsString(NSArray objects, NSDictionary dict, string key)
    {
        if (!dict.TryGetValue(key, out var obj)) return null;
        var resolved = ResolveUid(objects, obj);
        // A key that resolves to anything other than a string, or to an index outside the table,
        // gives null rather than throwing.
        if (resolved is not NSString str) return null;
        return str.Content;
    }

    private static string? ResolveNsUrl(NSArray objects, NSObject? urlUidObj)
    {
        var resUrlUid = ResolveUid(objects, urlUidObj);
        if (resUrlUid is not NSDictionary urlDict) return null;

        if (!urlDict.TryGetValue("NS.relative", out var relUidObj)) return null;
        var relStr = ResolveUid(objects, relUidObj);

        return relStr is NSString s ? s.Content : null;
    }

    /// <summary>
    /// Extracts Apple Account information from backup directory.
    /// Parses the cached plist that stores cloud backup account metadata.
    /// </summary>
    /// <param name="backupPath">Path to backup directory containing Manifest.db.</param>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <returns>Apple Account Full Name if found, null if cache doesn't exist or parsing fails.</returns>
    [LogException]
    public static string? ParseAppleAccountFullName(string backupPath, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            logger?.LogWarning("Backup path is null or empty");
            return null;
        }

        try
        {
            // Backup files are stored under a fixed file ID, in a subdirectory named after the
            // ID's first two characters.
            const string fileId = "28dcb66173a05e0b6430186f9b09351f3a797fb5";
            var subdirectory = fileId.Substring(0, 2);
            var filePath = Path.Combine(backupPath, subdirectory, fileId);

            if (!File.Exists(filePath))
            {
                logger?.LogDebug("Apple Account information cache not found at expected path: {Path}", filePath);
                return null;
            }

            // If the root is not a dictionary the cast throws, and the catch below turns that into
            // null with a warning.
            var rootDict = (NSDictionary)PropertyListParser.Parse(filePath);

            if (rootDict.TryGetValue("AAAccountFullName", out var fullNameObject)
                && fullNameObject is NSString fullNameString)
            {
                // Surrounding whitespace is trimmed, and a name that is only whitespace counts as
                // missing.
                var result = fullNameString.Content?.Trim();
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }

            logger?.LogDebug("Apple Account cache exists but 'AAAccountFullName' key not found or empty");
            return null;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to parse Apple Account information from backup path: {Path}", backupPath);
            return null;
        }
    }

    /// <summary>
    /// Parses the message_summary_info binary plist BLOB.
    /// Extracts the edit chain and whether the message was sent by Siri.
    /// </summary>
    /// <param name="messageSummaryInfo">Binary plist BLOB from the message_summary_info column.</param>
    /// <param name="decoder">Decoder for the attributed body of edited message parts.</param>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <returns>Parsed summary info, null if BLOB is empty or parsing fails.</returns>
    [LogException]
    public static MessageSummaryInfo? ParseMessageSummaryInfo(byte[]? messageSummaryInfo, IAttributedBodyDecoder decoder, ILogger logger)
    {
        if (messageSummaryInfo == null || messageSummaryInfo.Length == 0) return null;

        try
        {
            using var memoryStream = new MemoryStream(messageSummaryInfo);
            // A non-dictionary root throws on the cast and is reported as a parse failure,
            // returning null.
            var root = (NSDictionary)PropertyListParser.Parse(memoryStream);

            var info = new MessageSummaryInfo();

            if (root.TryGetValue("ec", out var editChainObj) && editChainObj is NSDictionary editChainByPart)
            {
                info.EditChain = ParseEditChain(editChainByPart, decoder);
            }

            if (root.TryGetValue("as", out var senderObj) && senderObj is NSString sender)
            {
                // Only an exact, case-sensitive match sets the flag; any other sender string
                // leaves it false.
                info.IsSentBySiri = sender.Content == "com.apple.Siri";
            }

            return info;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to parse binary plist from message_summary_info BLOB (length: {Length})", messageSummaryInfo.Length);
            return null;
        }
    }

    private static List<EditHistoryEntry>? ParseEditChain(NSDictionary editChainByPart, IAttributedBodyDecoder decoder)
    {
        var entries = new List<EditHistoryEntry>();

        // Part keys are strings, so they are sorted numerically to keep "10" after "2"; keys that
        // are not numbers sort last.
        var orderedParts = editChainByPart.OrderBy(part => int.TryParse(part.Key, out var index) ? index : int.MaxValue);
        foreach (var part in orderedParts)
        {
            if (part.Value is not NSArray edits) continue;

            foreach (var edit in edits)
            {
                if (edit is not NSDictionary editDict) continue;
                // Edits missing text bytes or a numeric date are skipped without failing the whole
                // chain.
                if (!editDict.TryGetValue("t", out var textObj) || textObj is not NSData textData) continue;
                if (!editDict.TryGetValue("d", out var dateObj) || dateObj is not NSNumber dateNumber) continue;

                var decoded = decoder.Decode(textData.Bytes);
                entries.Add(new EditHistoryEntry
                {
                    Text = decoded.Text ?? string.Empty,
                    Date = MacEpoch.AddSeconds(dateNumber.ToDouble())
                });
            }
        }

        // An empty chain becomes null, so callers see the same result whether there was no edit
        // chain or only unusable entries.
        return entries.Count > 0 ? entries : null;
    }

    public record LinkPreviewData(string? Title, string? Description, string? SiteName, string? ImageUrl);
}
