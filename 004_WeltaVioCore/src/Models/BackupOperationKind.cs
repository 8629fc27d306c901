namespace WeltaVio.Core.Models;

/// <summary>
/// Operation-kind tags shared across backup, ledger, extraction, and reconciliation so the device-row spinner, the history-row animation, and the reconciler agree on what each run was.
/// </summary>
public static class BackupOperationKind
{
    /// <summary>
    /// Backup operation — phases mirror <see cref="ExtractionPhase"/>, callers clear the row spinner in a <c>finally</c> around <c>RunExtractionAsync</c>.
    /// </summary>
    public const string Backup = "backup";

    /// <summary>
    /// Extraction primary operation — any run that is not a backup, including chat-less runs the ledger still captures. Caller clears the row spinner in a <c>finally</c> around <c>RunExtractionAsync</c>.
    /// </summary>
    public const string Extraction = "extraction";

    /// <summary>
    /// Per-chat sub-phase of a primary extraction-kind run. The sub-phase row owns setting <c>ScanCompleted</c>/<c>Failed</c>; this kind never calls <c>CompleteScanOperation</c> themselves so the reconciler's row sweep can't false-dismiss the primary mid-run.
    /// </summary>
    public const string ExtractionSubPhase = "extraction-subphase";
}
