using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Result of a read-only <see cref="CheckForUpdatesRequest"/>; no file-system change is made.
/// </summary>
public class CheckForUpdatesResponse : ResponseBase
{
    /// <summary>Channel the install verified against.</summary>
    public UpdateChannel Channel { get; set; }

    /// <summary>True when a release newer than the installed version is available and the licence
    /// may take it. False when the installed build is current, or the licence can't take the release
    /// on offer.</summary>
    public bool UpdateAvailable { get; set; }

    /// <summary>Target version when <see cref="UpdateAvailable"/> is true.</summary>
    public string? AvailableVersion { get; set; }

    /// <summary>Target WeltaVio version for display. <see cref="AvailableVersion"/> remains the
    /// canonical installer comparator and may use the four-part installer form.</summary>
    public string? AvailableDisplayVersion { get; set; }

    /// <summary>Public release notes for the target version.</summary>
    public string? ReleaseNotesUrl { get; set; }

    /// <summary>Signed update installer URI when <see cref="UpdateAvailable"/> is true.</summary>
    public string? InstallUri { get; set; }

    /// <summary>UTC timestamp when the off-box plan was verified.</summary>
    public DateTime CheckedAtUtc { get; set; }
}
