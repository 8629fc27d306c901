namespace WeltaVio.Core.Models.Redaction;

/// <summary>Local-matching token rule belonging to a view.</summary>
public sealed record RedactionRule(
    string RuleId,
    string ViewId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    bool Enabled,
    DateTime CreatedAt,
    DateTime UpdatedAt);
