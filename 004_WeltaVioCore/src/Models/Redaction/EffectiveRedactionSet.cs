/*
 * Redaction result for one message: a whole-message flag, its spans and an optional whole-message
 * mark id.
 */
namespace WeltaVio.Core.Models.Redaction;

public sealed record EffectiveRedactionSet(
	string MessageId,
	bool WholeMessageRedacted,
	IReadOnlyList<RedactionSpan> Spans,
	string? WholeMarkId = null);
