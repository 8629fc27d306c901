using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Components;

/// <summary>The outcome of one updater start: whether a process started, and its exit code if it already ended.</summary>
public sealed record UpdaterLaunchResult(bool Started, int? ExitCode);

/// <summary>
/// Starts the updater with the feed URL as its argument and watches it for a short confirm window: an
/// updater that fails at once (no elevation, bad package) reports its exit code here, one still running
/// is taken as launched.
/// </summary>
public sealed class UpdaterLauncher(ILogger<UpdaterLauncher> logger) : IUpdaterLauncher
{
    internal static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(3);

    public UpdaterLaunchResult Launch(string updaterPath, string feedUrl)
    {
        try
        {
            var start = new ProcessStartInfo(updaterPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(updaterPath)! };
            start.ArgumentList.Add(feedUrl);
            using var process = Process.Start(start);
            if (process is null)
                return new UpdaterLaunchResult(false, null);

            if (process.WaitForExit(ConfirmWindow))
            {
                logger.LogInformation("Updater {Path} exited with {ExitCode} within the confirm window", updaterPath, process.ExitCode);
                return new UpdaterLaunchResult(true, process.ExitCode);
            }

            logger.LogInformation("Updater {Path} running (pid {Pid})", updaterPath, process.Id);
            return new UpdaterLaunchResult(true, null);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            logger.LogWarning(ex, "Updater {Path} could not be started", updaterPath);
            return new UpdaterLaunchResult(false, null);
        }
    }
}

/// <summary>How an updater exit code is routed.</summary>
public static class UpdaterExitPolicy
{
    /// <summary>The updater's exit when it was refused elevation (Windows ERROR_ELEVATION_REQUIRED).</summary>
    internal const int NoAdminExitCode = 740;

    public static UpdaterExitDisposition Classify(int exitCode) => exitCode switch
    {
        0 => UpdaterExitDisposition.Launched,
        NoAdminExitCode => UpdaterExitDisposition.Retryable,
        _ => UpdaterExitDisposition.HardError,
    };

    public static string CauseFor(int exitCode) => Classify(exitCode) switch
    {
        UpdaterExitDisposition.Launched => "UpdaterLaunched",
        UpdaterExitDisposition.Retryable => "UpdaterNoAdmin",
        _ => "UpdaterFailed",
    };

    public static string MessageFor(int exitCode) => Classify(exitCode) switch
    {
        UpdaterExitDisposition.Launched => "The updater started.",
        UpdaterExitDisposition.Retryable => "The update needs administrator approval. WeltaVio will ask again shortly.",
        _ => $"The updater stopped with error {exitCode}. Download the latest version to update manually.",
    };
}

/// <summary>Where the updater is installed and where an existing one is looked for.</summary>
public static class UpdaterInstallSite
{
    internal const string UpdaterExecutableName = "WeltaVio.Updater.exe";

    /// <summary>The folder <c>UpdaterInstaller</c> installs into, under the data folder.</summary>
    public static string InstallDirectory() => WeltaVioPaths.DataFile("Updater");

    /// <summary>The installed copy first, then one shipped beside the service.</summary>
    public static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(InstallDirectory(), UpdaterExecutableName);
        yield return Path.Combine(AppContext.BaseDirectory, UpdaterExecutableName);
    }
}
