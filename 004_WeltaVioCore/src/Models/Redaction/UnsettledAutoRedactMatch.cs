namespace WeltaVio.Core.Models.Redaction;

/// <summary>Unsettled matches of an auto-redact pattern for one string.</summary>
public sealed record UnsettledAutoRedactMatch(
    string StringId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    int MatchCount);
