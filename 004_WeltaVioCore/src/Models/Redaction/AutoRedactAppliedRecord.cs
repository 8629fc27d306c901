namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// Persisted per-chat record that a given sensitive string has been
/// automatically masked once.
/// </summary>
public sealed record AutoRedactAppliedRecord(
    string ChatId,
    string StringId,
    DateTime AppliedAt);
