using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Requests;

/// <summary>
/// Optional-supplement diagnostics harvest. <see cref="Udid"/> defaults to
/// the currently-connected device per the picker's own pre-decided guideline
/// — the main-window caller supplies it from its own already-tracking device list; the startup
/// picker window has no connected-device notion of its own and leaves it unset. See
/// <see cref="GetDiagnosticsHarvestResponse"/> for what is returned.
/// </summary>
[MessageContract]
public class GetDiagnosticsHarvestRequest : RequestBase
{
    /// <summary>
    /// Marked Required, but the picker window leaves it unset, so the service must still handle an
    /// empty value.
    /// </summary>
    [Required]
    public string Udid { get; set; } = string.Empty;

    /// <summary>The companion executable's own name+version (e.g. "WeltaVio.Ui 1.7.2").</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>This end's own verified datastore byte count.</summary>
    public long DatabaseSizeBytes { get; set; }

    /// <summary>
    /// Whole seconds in a long, so long totals cannot overflow.
    /// </summary>
    public long TotalRunSeconds { get; set; }

    /// <summary>
    /// A free-form description placed into the diagnostics fragment; empty by default rather than
    /// null.
    /// </summary>
    public string StorageRootShape { get; set; } = string.Empty;

    /// <summary>Serving Service's own name+version, null from an old picker window's request.</summary>
    public string? ServiceVersion { get; set; }
}
