namespace WeltaVio.Service.Redaction;

/// <summary>Manual span for cache snapshot JSON.</summary>
internal sealed record ViewSnapshotManualSpan(
    string SpanId,
    string MessageId,
    int SpanStart,
    int SpanEnd);
