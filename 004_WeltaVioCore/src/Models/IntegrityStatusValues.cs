namespace WeltaVio.Core.Models;

/// <summary>
/// Canonical string values for the Status column of per-chat integrity
/// reports and per-message integrity records. Single source of truth for the
/// wire format between the analysis pipeline and its consumers.
/// </summary>
public static class IntegrityStatusValues
{
    /// <summary>
    /// These strings are stored and compared exactly; FromDbValue matches case-sensitively, so
    /// "Pass" or " pass" throws. Changing a value here breaks reading of rows already written with
    /// the old one.
    /// </summary>
    public const string Pass = "pass";
    public const string Info = "info";
    public const string Warn = "warn";
    public const string Fail = "fail";

    /// <summary>Maps a typed <see cref="IntegrityStatus"/> to its wire-format string.</summary>
    public static string ToDbValue(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => Pass,
        IntegrityStatus.Info => Info,
        IntegrityStatus.Warn => Warn,
        IntegrityStatus.Fail => Fail,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown IntegrityStatus")
    };

    /// <summary>
    /// Maps a wire-format string back to its typed <see cref="IntegrityStatus"/>.
    /// Throws <see cref="ArgumentException"/> if the string is not one of the
    /// four canonical values.
    /// </summary>
    public static IntegrityStatus FromDbValue(string value) => value switch
    {
        Pass => IntegrityStatus.Pass,
        Info => IntegrityStatus.Info,
        Warn => IntegrityStatus.Warn,
        Fail => IntegrityStatus.Fail,
        _ => throw new ArgumentException($"Unknown IntegrityStatus DB value: '{value}'", nameof(value))
    };
}
