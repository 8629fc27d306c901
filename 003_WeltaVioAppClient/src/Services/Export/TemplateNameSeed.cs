namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// Seeds a free name for a new or copied template.
/// </summary>
internal static class TemplateNameSeed
{
    /// <summary>
    /// Numbering starts at 2, so the first copy of "Report" is "Report 2".
    /// </summary>
    private const int FirstSuffix = 2;
    /// <summary>
    /// The whole name, suffix included, is kept within this many characters.
    /// </summary>
    private const int MaxNameLength = 64;

    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// The seed name for a copy or new template: the source name (minus any trailing numeric " N" suffix) with the
    /// smallest free " N" suffix counting upward from 2. Comparison is case-insensitive, so copying "Band Practice 2"
    /// yields "Band Practice 3" when "Band Practice 2" already exists.
    /// </summary>
    internal static string NextAvailable(string sourceName, IReadOnlyList<string> existingNames)
    {
        // Built case-insensitively so "report 2" blocks "Report 2".
        var taken = new HashSet<string>(existingNames, NameComparer);
        // An empty/whitespace source falls back to "Template".
        var rawBase = StripGeneratedSuffix(sourceName).Trim();
        var baseName = rawBase.Length == 0 ? "Template" : rawBase;

        // With N existing names, at most N of these N+1 candidates can be taken, so one is always
        // free and the loop returns.
        for (var suffix = FirstSuffix; suffix <= existingNames.Count + FirstSuffix; suffix++)
        {
            var candidate = $"{Fit(baseName, suffix)} {suffix}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        // Every counting-upward candidate is occupied: defensive terminator.
        var terminal = existingNames.Count + FirstSuffix;
        return $"{Fit(baseName, terminal)} {terminal}";
    }

    private static string Fit(string baseName, int suffix)
    {
        // Example: suffix 12 takes 3 characters (" 12"), leaving 61 for the base.
        var budget = MaxNameLength - $" {suffix}".Length;
        // Trailing spaces left by the cut are dropped so no double space sits before the suffix.
        return baseName.Length > budget ? baseName[..budget].TrimEnd() : baseName;
    }

    /// <summary>
    /// Strips a trailing " N" suffix when N consists of ASCII digits only.
    /// </summary>
    private static string StripGeneratedSuffix(string name)
    {
        var trimmed = name.TrimEnd();
        var lastSpace = trimmed.LastIndexOf(' ');
        // A name whose only space is at index 0, or with no space at all, is kept whole; this
        // keeps a bare number such as "2023" as the base.
        if (lastSpace <= 0 || lastSpace == trimmed.Length - 1)
        {
            return trimmed;
        }

        for (var i = lastSpace + 1; i < trimmed.Length; i++)
        {
            if (!char.IsAsciiDigit(trimmed[i]))
            {
                return trimmed;
            }
        }

        // Example: "Band Practice 2" becomes "Band Practice"; "Band Practice 2b" is left as it is.
        return trimmed[..lastSpace];
    }
}
