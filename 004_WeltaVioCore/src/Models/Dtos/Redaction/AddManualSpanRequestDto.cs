using System.Text.Json.Serialization;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for adding a manual redaction span.
/// </summary>
public sealed record AddManualSpanRequestDto(
    string ViewId,
    string MessageId,
    int Start,
    int Length
);
