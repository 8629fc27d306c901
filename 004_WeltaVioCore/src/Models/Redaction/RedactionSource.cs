using System.Diagnostics.CodeAnalysis;

namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// Origin of a redacted range; integer values are persisted on the wire — do not reorder.
/// </summary>
[SuppressMessage("Design", "CA1027:Mark enums with FlagsAttribute", Justification = "Values are integer-persisted on the wire; bitwise combination would be meaningless.")]
public enum RedactionSource
{
    /// <summary>
    /// These values are stored as integers, so reordering or renumbering them changes the meaning
    /// of saved rows.
    /// </summary>
    Rule = 0,
    ManualSpan = 1,
    AutoRedact = 2,
    Trust = 3,
    Manual = ManualSpan
}
