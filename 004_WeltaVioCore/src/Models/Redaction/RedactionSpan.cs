/*
 * One redacted range, with its source and an optional id of the mark behind it.
 */
namespace WeltaVio.Core.Models.Redaction;

public sealed record RedactionSpan(
	int Start,
	int End,
	RedactionSource Source,
	string? MarkId = null);
