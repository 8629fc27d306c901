namespace WeltaVio.Core.Models.Redaction;

/// <summary>A user-named redaction projection over a Chat.</summary>
public sealed record RedactionView(
    string ViewId,
    string ChatId,
    string Name,
    string? DerivedFromViewId,
    DateTime? LastExportedAt,
    string? LastExportedBatesRange,
    DateTime? LastActiveAt,
    bool Archived,
    DateTime CreatedAt,
    DateTime UpdatedAt);
