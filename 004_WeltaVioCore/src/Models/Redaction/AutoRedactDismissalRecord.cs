namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// Persisted per-chat record that the user has dismissed a sensitive string
/// within this specific chat.
/// </summary>
public sealed record AutoRedactDismissalRecord(
    string ChatId,
    string StringId,
    DateTime DismissedAt);
