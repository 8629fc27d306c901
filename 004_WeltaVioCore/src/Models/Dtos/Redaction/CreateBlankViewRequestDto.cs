using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for <c>POST /api/redaction/views</c> in the blank-view mode.
/// </summary>
public sealed record CreateBlankViewRequestDto(
    [property: Required] string ChatId,
    [property: Required] string Name);
