using WeltaVio.Core.Models;

namespace WeltaVio.Service.Components;

/// <summary>
/// Result routing of one updater-handoff attempt.
/// </summary>
public enum UpdaterExitDisposition
{
    /// <summary>
    /// The updater process is running, or has already exited with exit code 0.
    /// </summary>
    Launched,

    /// <summary>
    /// No running process and no exit observed in the confirm window, or the no-admin exit code.
    /// The caller returns to the pending state and may retry.
    /// </summary>
    Retryable,

    /// <summary>
    /// The updater exited with a real failure code; the caller surfaces a clean host error.
    /// </summary>
    HardError,
}

/// <summary>
/// Why an update was refused.
/// </summary>
public enum UpdateRefusalCause
{
    /// <summary>
    /// Each value names one condition that blocks an update.
    /// </summary>
    BackupInFlight,
    ExtractionInFlight,
    ExportInFlight,
    ShellTooYoung,
}

/// <summary>
/// Lifecycle state of the updater process.
/// </summary>
public enum UpdaterLaunchStatus
{
    /// <summary>
    /// The order mirrors the process lifecycle: not yet launched, then running, then exited.
    /// </summary>
    NotLaunched,
    Running,
    Exited,
}
