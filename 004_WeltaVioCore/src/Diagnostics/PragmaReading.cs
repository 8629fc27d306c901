using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// One PRAGMA as it was declared, and as SQLite reports it back.
/// </summary>
/// <remarks>
/// SQLite answers some PRAGMAs with symbols rather than the value they were
/// given: <c>synchronous</c> and <c>temp_store</c>. Comparing
/// the raw strings would flag every one of those as a divergence, so the
/// comparison first resolves a symbolic answer to the number it stands for —
/// a change limited to those settings.
/// </remarks>
public sealed record PragmaReading(string Name, string Declared, string Effective)
{
    private static readonly Dictionary<string, string> SymbolicValues =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // synchronous
            ["OFF"] = "0", ["NORMAL"] = "1", ["FULL"] = "2", ["EXTRA"] = "3",
            // temp_store
            ["DEFAULT"] = "0", ["FILE"] = "1", ["MEMORY"] = "2",
        };

    /// <summary>SQLite settled on something other than what was declared.</summary>
    public bool Diverges => !string.Equals(Normalize(Declared), Normalize(Effective), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string value)
    {
        // Trimming first lets " FULL " match "FULL".
        var trimmed = value.Trim();
        // Unlisted values pass through unchanged. So "FULL" against "2" gives "2" on both sides
        // and does not diverge.
        return SymbolicValues.TryGetValue(trimmed, out var number) ? number : trimmed;
    }
}
