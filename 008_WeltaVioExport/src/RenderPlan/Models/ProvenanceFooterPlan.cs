/*
 * Immutable record of device name, Udid, backup date and app version, all strings.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record ProvenanceFooterPlan(
    string DeviceName,
    string Udid,
    string BackupDate,
    string AppVersion);
