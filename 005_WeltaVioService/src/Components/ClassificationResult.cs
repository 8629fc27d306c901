namespace WeltaVio.Service.Components;

/// <summary>
/// Outcome of evaluating <see cref="BackupRulesEngine"/> against a single
/// path: the final <see cref="RuleDecision"/> and the name of the rule that
/// produced it (or <c>(unmatched)</c> when no rule matched).
/// </summary>
public readonly record struct ClassificationResult(RuleDecision Decision, string RuleName);
