namespace WeltaVio.Core.Models.Redaction;

/// <summary>Marks a span of a message as not-to-be-redacted for a rule.</summary>
public sealed record RedactionRuleException(
    string ExceptionId,
    string RuleId,
    string MessageId,
    int SpanStart,
    int SpanEnd);
