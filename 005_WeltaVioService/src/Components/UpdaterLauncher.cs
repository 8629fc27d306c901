using Microsoft.Extensions.Logging;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Updates;
using WeltaVio.Core.Models;
using static WeltaVio.Core.Infrastructure.ProcessConstants;

namespace WeltaVio.Service.Components;

/// <summary>
/// Launches the standalone application updater after the user consented to an update.
/// </summary>
public interface IUpdaterLauncher
{
    /// <summary>
    /// Launches the updater and returns the typed launch result.
    /// </summary>
    /// <param name="updaterPath">Absolute path to the updater executable.</param>
    /// <param name="feedUrl">The update feed base URL passed to the updater.</param>
    UpdaterLaunchResult Launch(string updaterPath, string feedUrl);
}

/// <summary>
/// Reads the installed product version. Returns the installed-version string, or the empty string
/// when the version could not be read.
/// </summary>
public interface IInstalledVersionProvider
{
    /// <summary>
    /// Callers must handle the empty string, which means the version is unknown.
    /// </summary>
    string GetInstalledVersion();
}
