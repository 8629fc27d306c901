using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Harvests this service's own per-device capture ring for a diagnostics report — no
/// Application event log reader exists in this codebase, so this must be the surviving consumer
/// (harvest consolidated into the service). <see cref="Udid"/> defaults from
/// the connected device in the main-window caller and fixed in the picker window, exactly like
/// <see cref="GetDiagnosticsHarvestRequest"/>.
/// </summary>
[MessageContract]
public class GetDeviceLogRequest : RequestBase
{
    /// <summary>
    /// Required. The main window fills it from the connected device; the picker window passes a
    /// fixed value.
    /// </summary>
    [Required]
    public string Udid { get; set; } = string.Empty;

    /// <summary>
    /// Only entries strictly newer than this UTC instant are returned; null returns everything
    /// currently retained. Kept so a caller wanting only new lines since its last read can still
    /// ask — the diagnostics harvest always requests everything retained (see
    /// <see cref="Responses.GetDeviceLogResponse"/>'s docs).
    /// </summary>
    public DateTime? SinceUtc { get; set; }

    /// <summary>
    /// Hard cap on how many of the newest entries to return; null means no cap beyond what this
    /// ring's own capacity (<c>MaxEventsPerDevice</c>) retains. Bounds the diagnostics report this
    /// feeds the same way an older document harvest's per-file size cap did.
    /// </summary>
    public int? MaxLines { get; set; }
}
