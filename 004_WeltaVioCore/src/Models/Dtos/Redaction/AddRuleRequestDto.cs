using System.Text.Json.Serialization;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for adding a redaction rule.
/// </summary>
public sealed record AddRuleRequestDto(
    string ViewId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive
);
