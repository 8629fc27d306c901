using System;
using System.Collections.Generic;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// A recorded redaction mark: which message, the content kind, and the optional
/// position and extent within it.
/// </summary>
public sealed record RedactionMarkDto(
    string MarkId,
    string Kind,
    string ViewId,
    string MessageId,
    int? SpanStart,
    int? SpanEnd,
    DateTime CreatedAt);

/// <summary>
/// A single covered span, with its source and the mark it came from, if any.
/// </summary>
public sealed record RedactionSpanDto(
    int Start,
    int End,
    string Source,
    string? MarkId = null);

/// <summary>
/// The effective covered set for one message. "Nothing covered" is
/// WholeMessageRedacted == false AND Spans is empty.
/// </summary>
public sealed record EffectiveRedactionSetDto(
    string MessageId,
    bool WholeMessageRedacted,
    IReadOnlyList<RedactionSpanDto> Spans,
    string? WholeMarkId = null);

/// <summary>
/// A single excepted range of a rule within one message.
/// </summary>
public sealed record RedactionRuleExceptionDto(
    string ExceptionId,
    string RuleId,
    string MessageId,
    int SpanStart,
    int SpanEnd);

/// <summary>
/// A persisted Auto-Redact string: the pattern plus the whole-word and
/// case-insensitive options.
/// </summary>
public sealed record AutoRedactStringDto(
    string StringId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    DateTime CreatedAt);

/// <summary>
/// A single Auto-Redact match within one message.
/// </summary>
public sealed record AutoRedactMatchDto(
    string StringId,
    string MessageId,
    int Start,
    int End,
    string Source);
