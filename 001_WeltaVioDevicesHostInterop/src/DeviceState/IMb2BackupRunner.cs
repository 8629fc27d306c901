using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     Runs a backup until the passcode prompt or the first received file.
/// </summary>
internal interface IMb2BackupRunner
{
    /// <summary>
    /// Exactly which callback fires depends on whether the passcode prompt or the first incoming
    /// file arrives first; either ends the run.
    /// </summary>
    Task RunToThresholdAsync(
        LockdownServiceProvider lockdown,
        string backupDirectory,
        ILogger logger,
        Action onPasscodePromptReached,
        Action onRealTransferStarted,
        CancellationToken cancellationToken);
}
