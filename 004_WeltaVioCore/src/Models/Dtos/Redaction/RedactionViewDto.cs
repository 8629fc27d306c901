using System;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Transport shape for a redaction view, suitable for API responses.
/// Isolated from the persisted Core.db schema so the aggregate shape can
/// evolve separately from what we expose over the wire.
/// </summary>
public sealed record RedactionViewDto(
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

/// <summary>
/// Transport shape for a single redaction rule within a
/// <see cref="RedactionViewDto"/>.
/// </summary>
public sealed record RedactionRuleDto(
    string RuleId,
    string ViewId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    bool Enabled,
    DateTime CreatedAt,
    DateTime UpdatedAt);
