using System.Globalization;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// Formats the human-readable batch locator displayed in the PDF (e.g. <c>[0137]</c>).
///
/// <para>Zero-padded to <c>max(3, digits(total))</c> so the locator's visual width stays
/// stable across a run.</para>
/// </summary>
public static class ExportLocatorFormatter
{
    /// <summary>
    /// Returns the rendered locator string for a 1-based <paramref name="sequence"/> and the
    /// batch's <paramref name="totalAttachments"/> count.
    /// </summary>
    /// <example>
    /// <c>Format(5, 200) == "[005]"</c>
    /// <c>Format(137, 500) == "[137]"</c>
    /// <c>Format(137, 5_000) == "[0137]"</c>
    /// </example>
    public static string Format(int sequence, int totalAttachments)
    {
        int width = ComputeWidth(totalAttachments);
        return "[" + sequence.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0') + "]";
    }

    /// <summary>
    /// Width is <c>max(3, digits(total))</c>. A batch with 200 attachments renders three-wide
    /// (<c>[001]</c>..<c>[200]</c>); one with 1200 renders four-wide (<c>[0001]</c>..<c>[1200]</c>).
    /// </summary>
    public static int ComputeWidth(int totalAttachments)
    {
        // Any total under 1000, including zero or negative, gives width 3.
        if (totalAttachments < 1000)
        {
            return 3;
        }

        // digits(total) — total>=1000 is at least 4 wide.
        int digits = 0;
        // Counts decimal digits: 1200 gives 4, 10000 gives 5.
        for (int n = totalAttachments; n > 0; n /= 10)
        {
            digits++;
        }

        return digits;
    }

    /// <summary>
    /// Builds a map from each attachment's file path to its locator string, using the
    /// numeric sequence prefix (before the first <c>_</c>) of the namer's new file name.
    /// </summary>
    public static Dictionary<string, string> BuildLocatorMap(
        IReadOnlyList<(string FilePath, string NewName, string? DerivativeNewName)> namedAttachments)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string filePath, string newName, string? _) in namedAttachments)
        {
            // Position 0 is rejected, so a name starting with "_" has no prefix.
            int us = newName.IndexOf('_');
            // NumberStyles.None rejects signs and whitespace, and seq must be positive; names that
            // fail get no locator entry.
            if (us > 0 &&
                int.TryParse(newName.AsSpan(0, us), NumberStyles.None, CultureInfo.InvariantCulture, out int seq) &&
                seq > 0)
            {
                // Width comes from the count of named entries, not the highest sequence number.
                map[filePath] = Format(seq, namedAttachments.Count);
            }
        }

        return map;
    }
}
