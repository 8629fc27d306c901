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
