/*
 * Holds device identification for a provenance footer; name, UDID and app version are required,
 * while owner, serial and backup date may be null.
 */
namespace WeltaVio.Core.Models.Export;

public class DeviceProvenanceInfo
{
    public required string DeviceName { get; init; }
    public string? OwnerName { get; init; }
    public required string Udid { get; init; }
    public string? SerialNumber { get; init; }
    public DateTime? BackupDate { get; init; }
    public required string WeltaVioVersion { get; init; }
}
