using System;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Served from cached state, so it can answer while the service runs in update-only mode.
/// </summary>
public class GetUpdateStatusResponse : ResponseBase
{
    /// <summary>Which queue these results belong to — the service's own (the client's inferred
    /// channel is now echoed, so clients can label results even before the first check).</summary>
    public UpdateChannel Channel { get; set; }

    /// <summary>
    /// When false, AvailableVersion and AvailableDisplayVersion are null.
    /// </summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>The discovered release's <c>ServiceVersion</c>, or null when current/unchecked.</summary>
    public string? AvailableVersion { get; set; }

    /// <summary>The discovered release's display name (v3.1.1 release-name suffix), or null when
    /// unset / current / unchecked.</summary>
    public string? AvailableDisplayVersion { get; set; }

    public string? ReleaseNotesUrl { get; set; }

    /// <summary>The installer URI, in case a client re-offers an already-cached result.</summary>
    public string? InstallUri { get; set; }

    /// <summary>
    /// Null means no check has run yet, so every result field is still unchecked.
    /// </summary>
    public DateTime? LastCheckUtc { get; set; }

    /// <summary>When the auto-update defer runs out — null with <c>UpdateAvailable</c> means a
    /// banner could show.</summary>
    public DateTime? DeferUntilUtc { get; set; }
}
