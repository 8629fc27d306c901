namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repositories roll their own SQL, so they cannot reuse
/// <c>WeltaVio.Backup.Models.MessageReaction.ResolveParentIosGuid</c>
/// directly. Keeping the same normalization rules here keeps reaction
/// message totals and pill grouping aligned across both paths.
/// </summary>
internal static class ReactionAssociatedGuid
{
    private const string BpMarker = ":bp:";

    /// <summary>
    /// Null and empty come back unchanged. The rules run in order: positional descriptor with a
    /// slash, then ":bp:", then a leading "p:" with a slash, then a leading "bp:".
    /// </summary>
    public static string? ResolveParentIosGuid(string? associatedMessageGuid)
    {
        if (string.IsNullOrEmpty(associatedMessageGuid)) return associatedMessageGuid;

        var value = associatedMessageGuid;

        // Thread-reply descriptors: p:2/{guid}, bp:2/{guid}, or {emoji}:p:2/{guid}
        if (ContainsPositionalPrefix(value))
        {
            // Keeps everything after the first slash, e.g. "x:p:2/ABC" becomes "ABC". Any earlier
            // slash in the prefix would cut there instead.
            var idx = value.IndexOf('/');
            if (idx >= 0) return value.Substring(idx + 1);
        }

        var threadBpMarker = value.IndexOf(BpMarker, StringComparison.Ordinal);
        // "x:bp:ABC" becomes "ABC". A string starting with "bp:" has no leading colon, so it falls
        // through to the later check.
        if (threadBpMarker >= 0) return value.Substring(threadBpMarker + BpMarker.Length);

        // Positional but not caught above (start of string, no trailing slash)
        if (value.StartsWith("p:", StringComparison.Ordinal))
        {
            var idx = value.IndexOf('/');
            // "p:2/ABC" becomes "ABC"; "p:ABC" with no slash is returned whole.
            if (idx >= 0) return value.Substring(idx + 1);
        }

        // Regular backup-plugin format: bp:{guid}
        if (value.StartsWith("bp:", StringComparison.Ordinal)) return value.Substring(3);

        // Plain guids and unmatched shapes come back unchanged.
        return value;
    }

    /// <summary>Matches <c>{prefix}:p:{chatGuid}/{messageGuid}</c>; rejects bare <c>g:{emoji}:p:2</c>.</summary>
    private static bool ContainsPositionalPrefix(string value)
    {
        var pIdx = value.IndexOf(":p:", StringComparison.Ordinal);
        if (pIdx < 0) return false;
        // The slash is looked for only after ":p:", so "g:x:p:2" with no trailing slash returns
        // false.
        return value.IndexOf('/', pIdx + 3) >= 0;
    }
}
