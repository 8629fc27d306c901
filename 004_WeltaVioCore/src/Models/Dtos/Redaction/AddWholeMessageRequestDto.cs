using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for <c>POST /api/redaction/views/{viewId}/add-whole-message</c>.
/// </summary>
public sealed record AddWholeMessageRequestDto(
    [property: Required] string ViewId,
    [property: Required] string MessageId);
