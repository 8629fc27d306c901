/*
 * A redaction mark on one message within a view; span bounds are nullable.
 */
namespace WeltaVio.Core.Models.Redaction;

public sealed record RedactionMark(
	string MarkId,
	RedactionMarkKind Kind,
	string ViewId,
	string MessageId,
	int? SpanStart,
	int? SpanEnd,
	DateTime CreatedAt);
