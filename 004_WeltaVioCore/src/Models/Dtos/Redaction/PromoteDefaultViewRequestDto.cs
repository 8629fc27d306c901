using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Core.Models.Dtos.Redaction;

/// <summary>
/// Request body for <c>POST /api/redaction/views/{viewId}/promote-default</c>.
/// <see cref="Name"/> is required because the persisted row
/// in <c>Core.db</c> needs a role label.
/// </summary>
public sealed record PromoteDefaultViewRequestDto(
    [property: Required] string ViewId,
    [property: Required] string Name);
