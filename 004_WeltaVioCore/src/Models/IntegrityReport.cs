namespace WeltaVio.Core.Models;

/// <summary>
/// Summarizes integrity test results for an extraction.
/// </summary>
public sealed record IntegrityReport
{
    /// <summary>
    /// Per-chat integrity statuses produced by analysis.
    /// </summary>
    public required IReadOnlyList<ChatIntegrity> Chats { get; init; }
}
