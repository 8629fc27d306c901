/*
 * Contact for export; ContactId and Identifier are required, while display name and photo may be
 * null.
 */
namespace WeltaVio.Core.Models.Export;

public class ExportContactInfo
{
    public required string ContactId { get; init; }
    public string? DisplayName { get; init; }
    public required string Identifier { get; init; }
    public byte[]? PhotoData { get; init; }
}
