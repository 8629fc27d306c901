/*
 * Turns a binary property list attributedBody into message text. Decode parses the blob and checks
 * the root dictionary first for an NSKeyedArchiver archive, which DecodeFromKeyedArchiver
 * searches, and then for three direct string shapes in a fixed order, where the first match wins.
 * Every outcome comes back as a DecodeResult tagged Bplist rather than a thrown exception,
 * including parse and cast failures. Whenever the text is null, the result carries a reason
 * string.
 */
using Claunia.PropertyList;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Utilities.AttributedBody;

namespace WeltaVio.Decoders.Heuristic.Internal;

internal static class BplistAttributedBodyDecoder
{
    internal static DecodeResult Decode(byte[] data, ILogger? logger)
    {
        try
        {
            // A root that is not a dictionary throws InvalidCastException here, and the catch
            // below turns it into "bplist: decode failed (InvalidCastException)".
            var root = (NSDictionary)PropertyListParser.Parse(data);

            // NSKeyedArchiver format
            if (root.TryGetValue("$archiver", out var archiverObj)
                && archiverObj is NSString { Content: "NSKeyedArchiver" }
                && root.TryGetValue("$objects", out var objectsObj)
                && objectsObj is NSArray objects)
            {
                // This branch needs $archiver to equal NSKeyedArchiver and $objects to be an
                // array. If either check fails, the direct dictionary shapes below are tried
                // instead.
                return DecodeFromKeyedArchiver(objects, logger);
            }

            // Direct dictionary with NSString — unlikely but possible
            if (root.TryGetValue("NSString", out var directStr)
                && directStr is NSString directStrVal)
            {
                return new DecodeResult(directStrVal.Content, DecodeFormat.Bplist);
            }

            // NSMutableString or other string subclass
            if (root.TryGetValue("NS.string", out var nsString)
                && nsString is NSString nsStringVal)
            {
                return new DecodeResult(nsStringVal.Content, DecodeFormat.Bplist);
            }

            // {__NSAttributedString: {NSString: ...}}
            if (root.TryGetValue("__NSAttributedString", out var attrStr)
                && attrStr is NSDictionary attrDict)
            {
                if (attrDict.TryGetValue("NSString", out var ns)
                    && ns is NSString nsVal)
                {
                    return new DecodeResult(nsVal.Content, DecodeFormat.Bplist);
                }
                if (attrDict.TryGetValue("NS.string", out var nsAttrStr)
                    && nsAttrStr is NSString nsAttrStrVal)
                {
                    return new DecodeResult(nsAttrStrVal.Content, DecodeFormat.Bplist);
                }
            }

            // The root key names go into both the log entry and the reason, so the reason text
            // changes with each blob's keys.
            var keys = string.Join(", ", root.Keys.Select(k => k.ToString()));
            logger?.LogWarning(
                "attributedBody bplist: unknown structure. Keys: {Keys}",
                keys);

            return new DecodeResult(
                null,
                DecodeFormat.Bplist,
                "bplist: unknown structure (keys: " + keys + ")");
        }
        catch (Exception ex)
        {
            logger?.LogError(
                ex,
                "attributedBody bplist: decode failed");

            return new DecodeResult(
                null,
                DecodeFormat.Bplist,
                "bplist: decode failed (" + ex.GetType().Name + ")");
        }
    }

    private static DecodeResult DecodeFromKeyedArchiver(NSArray objects, ILogger? logger)
    {
        // $objects[0] is "$null". Skip it and look for the NSString in remaining entries.
        // The NSString entry is either a UID reference into $objects or an inline string.
        for (var i = 1; i < objects.Count; i++)
        {
            // The scan returns on the first dictionary after index 0 whose NSString value resolves
            // to a string. A dictionary is skipped and the scan continues if its NSString value is
            // neither a UID nor a string, or if its UID points out of range or at a non-string.
            if (objects[i] is NSDictionary dict && dict.TryGetValue("NSString", out var nsRef))
            {
                string? content = null;

                if (nsRef is UID uidRef)
                {
                    // The UInt64 value is narrowed to int, and the range check below rejects any
                    // index outside $objects, including a negative result. For example, UID 5 with
                    // 4 objects gives no content, and the loop moves on.
                    var refIndex = (int)uidRef.ToUInt64();
                    if (refIndex >= 0 && refIndex < objects.Count
                        && objects[refIndex] is NSString nsStr)
                    {
                        content = nsStr.Content;
                    }
                }
                else if (nsRef is NSString directNsStr)
                {
                    content = directNsStr.Content;
                }

                if (content is not null)
                {
                    // An empty resolved string ends the search with a refusal instead of looking
                    // at later entries.
                    return content.Length > 0
                        ? new DecodeResult(content, DecodeFormat.Bplist)
                        : new DecodeResult(
                            null,
                            DecodeFormat.Bplist,
                            "bplist: NSString resolved to empty string");
                }
            }
        }

        logger?.LogWarning(
            "attributedBody NSKeyedArchiver: NSString not found in $objects (count={Count})",
            objects.Count);

        return new DecodeResult(
            null,
            DecodeFormat.Bplist,
            "bplist: NSString not found in $objects");
    }
}
