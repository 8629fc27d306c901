using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;

/// <summary>
/// The Service→Shell self-update signal. The Service streams this while an
/// update is pending and again if that update is superseded; the Service owns
/// the update state (which version, where to download it).
/// </summary>
[MessageContract(Version = "1.0.0")]
public class UpdateAvailableEvent : EventBase
{
    /// <summary>
    /// The update's opaque machine identifier — authoritative identity
    /// for deduplication/supersession comparison. See VersionLabel below
    /// for display.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Human-facing label for this specific update, produced server-side.
    /// Null/empty = no label could be derived; VersionLabel then falls back to Version.
    /// </summary>
    public string? DisplayVersion { get; set; }

    /// <summary>
    /// Computed from the other fields and also serialized, since it has no JsonIgnore; e.g.
    /// DisplayVersion "  " and Version "a1" give "a1".
    /// </summary>
    public string VersionLabel => !string.IsNullOrWhiteSpace(DisplayVersion) ? DisplayVersion : Version;

    /// <summary>
    /// Where the update is downloaded; the Service supplies it, not the Shell.
    /// </summary>
    public string InstallUri { get; set; } = string.Empty;

    /// <summary>
    /// URI to this release's notes page, or null if unavailable.
    /// </summary>
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>
    /// Release channel of the offered update.
    /// </summary>
    public UpdateChannel Channel { get; set; }
}
