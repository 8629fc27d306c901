using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for <c>POST /api/redaction/views/{viewId}/promote-default</c>
/// (§4.8.10, §6.8). <see cref="Name"/> is required because the persisted row
/// in <c>Core.db</c> needs a role label (§9.3).
/// </summary>
public sealed record PromoteDefaultViewRequestDto(
    [property: Required] string ViewId,
    [property: Required] string Name);
