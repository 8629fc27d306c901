namespace WeltaVio.Core.Models;

/// <summary>
/// Tri-state outcome for a single normalization-integrity check. Pass = clean, Info = noteworthy but traceable, Warn = traceable loss or recoverable issue, Fail = unexplained parsing loss.
/// </summary>
public enum IntegrityStatus
{
    /// <summary>
    /// Fail is kept for unexplained parsing loss; traceable loss is Warn.
    /// </summary>
    Pass,
    Info,
    Warn,
    Fail,
    Unknown,
    Passed = Pass, Complete = Pass, WarningWithIgnored = Info, Warning = Warn,
    Failed = Fail, Critical = Fail, FailedReconciliation = Fail
}
