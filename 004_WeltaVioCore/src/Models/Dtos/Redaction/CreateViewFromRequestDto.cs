using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for <c>POST /api/redaction/views</c> in the "derive from
/// view" mode.
/// </summary>
public sealed record CreateViewFromRequestDto(
    [property: Required] string ChatId,
    [property: Required] string SourceViewId,
    [property: Required] string NewName);
