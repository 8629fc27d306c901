namespace WeltaVio.Service.Components;

/// <summary>
/// The per-attempt fact record logged when a backup attempt ends. Captured at the
/// moment of attempt end — the same instant the categorical reason is decided —
/// so the telemetry can't drift away from the retry decision.
/// </summary>
internal readonly record struct BackupOutcomeSummary(
    int Attempt,
    BackupOutcomeReason Reason,
    long BytesTransferred,
    int FilesTransferred,
    TimeSpan Duration,
    bool RealTransferStarted,
    bool SnapshotReachedFinished)
{
    /// <summary>
    /// Machine-parseable tag for the classification — keeps log greps cheap
    /// (<c>Reason=stall-reconnect</c>) and lets us add reasons later without renaming the
    /// CLR enum.
    /// </summary>
    public string ReasonTag => Reason switch
    {
        BackupOutcomeReason.Completed => "completed",
        BackupOutcomeReason.StallReconnect => "stall-reconnect",
        BackupOutcomeReason.ResumeExhausted => "resume-exhausted",
        BackupOutcomeReason.TransientNotReachable => "transient-not-reachable",
        BackupOutcomeReason.Cancelled => "cancelled",
        BackupOutcomeReason.PasscodeDeclined => "passcode-declined",
        BackupOutcomeReason.PasscodeWaitTimeout => "passcode-wait-timeout",
        BackupOutcomeReason.SnapshotInvalid => "snapshot-invalid",
        BackupOutcomeReason.DiskFull => "disk-full",
        BackupOutcomeReason.EncryptionEnabled => "encryption-enabled",
        BackupOutcomeReason.Fatal => "fatal",
        _ => "dirty-teardown",
    };

    /// <summary>Attempt ended on a stall-shape classification (reconnect or exhausted-resume).</summary>
    public bool EndedOnStallClassification =>
        Reason is BackupOutcomeReason.StallReconnect or BackupOutcomeReason.ResumeExhausted;

    /// <summary>
    /// Heuristic flag for a suspected false-positive stall:
    /// the attempt was classified as a stall AND the real transfer had started
    /// with bytes landed.
    ///
    /// <para>Does <b>not</b> distinguish a genuine incomplete-data backup from a genuine
    /// server-side stall — both look like "stall + bytes&gt;0." In the log output this
    /// appears as <c>FalsePositiveStallSuspected=…</c>.</para>
    /// </summary>
    public bool LooksLikeFalsePositiveStall =>
        EndedOnStallClassification && RealTransferStarted && BytesTransferred > 0;

    /// <summary>
    /// Single structured-log message template emitted per attempt end.
    /// </summary>
    public string MessageTemplate =>
        "[OUTCOME] BackupAttemptOutcome Attempt={Attempt} Reason={ReasonTag} " +
        "BytesTransferred={BytesTransferred} FilesTransferred={FilesTransferred} " +
        "DurationSec={DurationSec:F1} RealTransferStarted={RealTransferStarted} " +
        "SnapshotFinished={SnapshotReachedFinished} EndedOnStall={EndedOnStallClassification} " +
        "FalsePositiveStallSuspected={LooksLikeFalsePositiveStall}";

    /// <summary>Arguments list aligned with <see cref="MessageTemplate"/> placeholder count.</summary>
    public object[] MessageArgs => new object[]
    {
        Attempt,
        ReasonTag,
        BytesTransferred,
        FilesTransferred,
        Duration.TotalSeconds,
        RealTransferStarted,
        SnapshotReachedFinished,
        EndedOnStallClassification,
        LooksLikeFalsePositiveStall,
    };
}
