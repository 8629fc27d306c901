/*
 * Produces an exhibit label of the form "label designation". The template constructor uses the
 * default label and derives the designation from the case number. Blank inputs fall back to
 * "Exhibit" and "A".
 */
using System.Linq;

using WeltaVio.Core.Models;

namespace WeltaVio.Export.Utilities;

public sealed class ExhibitNumberFormatter
{
    public const string DefaultLabel = "Exhibit";

    private readonly string _label;
    private readonly string _designation;

    public ExhibitNumberFormatter(ExportTemplate template)
        : this(DefaultLabel, DeriveDesignation(template))
    {
    }

    public ExhibitNumberFormatter(string label, string designation)
    {
        // Both parts are trimmed, and a null or whitespace-only value is replaced by its default.
        _label = string.IsNullOrWhiteSpace(label) ? DefaultLabel : label.Trim();
        _designation = string.IsNullOrWhiteSpace(designation) ? "A" : designation.Trim();
    }

    public string Designation => _designation;

    public string Format() => _label + " " + _designation;

    private static string DeriveDesignation(ExportTemplate template)
    {
        var caseNumber = template.CaseNumber;
        if (string.IsNullOrWhiteSpace(caseNumber))
        {
            return "A";
        }

        // Only letters and digits are kept, then uppercased: "cv-12/ab" becomes "CV12AB". A case
        // number with no letters or digits falls back to "A".
        var sanitized = new string(caseNumber.Where(char.IsLetterOrDigit).ToArray());
        return sanitized.Length == 0 ? "A" : sanitized.ToUpperInvariant();
    }
}
