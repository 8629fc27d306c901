namespace WeltaVio.Service.Components;

/// <summary>
/// Classifies a backup session's progress signals into a stall verdict.
/// </summary>
internal interface IBackupStallClassifier
{
    /// <summary>
    /// When budgetExhausted is set, the verdict can report BudgetExhausted instead of another
    /// reconnect.
    /// </summary>
    StallVerdict Classify(in StallInputs inputs, in StallThresholds thresholds, bool budgetExhausted);
}

#if false // Duplicates of the enums in BackupStallClassifier.cs, which are the ones built.
internal enum StallKind
{
    None,
    InterMessageStall,
    InProgressStall,
}

internal enum StallRecoveryAction
{
    None,
    /// <summary>
    /// The session is reconnected and then resumed rather than restarted.
    /// </summary>
    ReconnectAndResume,
    BudgetExhausted,
}
#endif
