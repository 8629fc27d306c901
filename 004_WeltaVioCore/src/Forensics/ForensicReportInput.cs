/*
 * Holds the inputs for one conversation's forensic report as an immutable record, and every
 * property is required and init-only, so each must be set when the record is created.
 */
using WeltaVio.Core.Models;

namespace WeltaVio.Core.Forensics;

/// <summary>
/// One per-conversation forensic report query result.
/// </summary>
public sealed record ForensicReportInput
{
    public required string ChatId { get; init; }
    public required string DeviceUdid { get; init; }
    public required string AppVersion { get; init; }
    public required string DecoderVersion { get; init; }
    public required DateTime GeneratedAt { get; init; }
    public required IReadOnlyList<MessageIntegrityWithBody> Rows { get; init; }
    public required int TotalChatsWithFailures { get; init; }
}
