namespace WeltaVio.Core.Models.Redaction;

// In-memory view of one auto-redaction string.
public sealed record AutoRedactString(
	string StringId,
	string Pattern,
	bool WholeWord,
	bool CaseInsensitive,
	DateTime CreatedAt);
