namespace WeltaVio.Service.Redaction;

/// <summary>Rule exception row mirrored into the cache snapshot.</summary>
internal sealed record ViewSnapshotRuleException(
    string ExceptionId,
    string RuleId,
    string MessageId,
    int SpanStart,
    int SpanEnd);
