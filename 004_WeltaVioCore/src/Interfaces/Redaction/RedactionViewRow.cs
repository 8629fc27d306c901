/*
 * Immutable row records for redaction views, their pattern rules, rule exceptions and manual
 * spans. Rules and manual spans point to a view by ViewId. Exceptions point to a rule by RuleId
 * and to a message by MessageId.
 */
using System;

namespace WeltaVio.Core.Interfaces.Redaction;

public sealed record RedactionViewRow(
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

public sealed record RedactionRuleRow(
    string RuleId,
    string ViewId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    bool Enabled,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// An exception row has no ViewId, so its view can only be found through the rule named by RuleId.
/// </summary>
public sealed record RedactionRuleExceptionRow(
    string ExceptionId,
    string RuleId,
    string MessageId,
    int SpanStart,
    int SpanEnd);

public sealed record RedactionManualSpanRow(
    string SpanId,
    string ViewId,
    string MessageId,
    int SpanStart,
    int SpanEnd,
    DateTime CreatedAt);
