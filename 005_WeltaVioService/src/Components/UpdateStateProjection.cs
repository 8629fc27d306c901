using WeltaVio.Core.IPC;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Components;

/// <summary>What the updates panel and the apply path know of an offered update.</summary>
public sealed record UpdateProjectionSnapshot(string Version, string DisplayVersion, string InstallUri, string? ReleaseNotesUrl);

/// <summary>Projects a verified manifest for the channel this installation updates through.</summary>
public static class UpdateStateProjection
{
    /// <summary>
    /// A local (sideloaded) install updates from the package itself; the other channels from the
    /// App Installer file, which also carries later updates.
    /// </summary>
    public static UpdateProjectionSnapshot Project(UpdateManifest manifest, UpdateChannel channel)
        => new(
            manifest.Version,
            string.IsNullOrWhiteSpace(manifest.DisplayVersion) ? manifest.Version : manifest.DisplayVersion,
            channel == UpdateChannel.LocalInstall ? manifest.MsixUrl : manifest.AppInstallerUrl,
            manifest.ReleaseNotesUrl);
}
