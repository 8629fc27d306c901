using System.Globalization;

namespace WeltaVio.Core.Models;

/// <summary>
/// Helpers for thread-originator part values.
/// </summary>
public static class ReplyPart
{
    /// <summary>
    /// Extracts the attachment index from a thread-originator part <c>{index}:{code}:{expectsReply}</c>.
    /// </summary>
    public static int? AttachmentIndex(string? threadOriginatorPart)
    {
        // Null and empty input both yield null rather than throwing, so callers can pass the raw
        // column value.
        if (string.IsNullOrEmpty(threadOriginatorPart))
            return null;

        // "2:abc:1" gives index 2; "2:abc:0" or "2:abc" gives null because only a three-field part
        // ending in "1" counts.
        var parts = threadOriginatorPart.Split(':');
        if (parts.Length != 3 || parts[2] != "1")
            return null;

        // A negative or non-numeric index field is rejected, so the result is always zero or more.
        if (!int.TryParse(parts[0], out var index) || index < 0)
            return null;

        return index;
    }

    /// <summary>Returns true if <paramref name="attachmentId"/> matches the <c>_at_{index}_</c> pattern.</summary>
    public static bool IsAttachmentAtIndex(string? attachmentId, int index)
    {
        if (string.IsNullOrEmpty(attachmentId))
            return false;

        // The trailing underscore keeps index 1 from matching "_at_12_"; invariant culture and
        // ordinal compare make the text independent of locale.
        return attachmentId.Contains("_at_" + index.ToString(CultureInfo.InvariantCulture) + "_", StringComparison.Ordinal);
    }
}
