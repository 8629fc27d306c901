using Netimobiledevice.Backup;
using Netimobiledevice.Lockdown;

namespace WeltaVio.Devices.HostInterop.DeviceState;

using Microsoft.Extensions.Logging;

/// <summary>
/// The real mobilebackup2 leg over the Netimobiledevice service: connect to the service, relay
/// <c>PasscodeRequiredForBackup</c>, signal the first <c>FileReceiving</c>, and run a backup into
/// the given directory with <c>CreateBackupDirectory=false</c> until the caller cancels the token.
/// </summary>
internal sealed class Mb2BackupRunner : IMb2BackupRunner
{
  public async Task RunToThresholdAsync(
    LockdownServiceProvider lockdown,
    string backupDirectory,
    ILogger logger,
    Action onPasscodeRequired,
    Action onFirstFileReceiving,
    CancellationToken cancellationToken)
  {
    using var client = new Mobilebackup2Service(lockdown, logger);
    // Exactly one signal per mb2 leg — set by the FIRST FileReceiving.
    var firstFileSignalled = 0;
    // The passcode callback is not deduplicated and runs each time the service raises the event.
    void OnPasscode(object? sender, EventArgs e) => onPasscodeRequired();
    void OnFirstFile(object? sender, BackupFileEventArgs e)
    {
      if (Interlocked.Exchange(ref firstFileSignalled, 1) == 0)
        onFirstFileReceiving();
    }
    // Handlers are attached before Backup starts so the first file event cannot be missed.
    client.PasscodeRequiredForBackup += OnPasscode;
    client.FileReceiving += OnFirstFile;
    try
    {
      // The backup only returns early through the caller's token; the passed directory must
      // already exist, since creating it is turned off.
      await client
        .Backup(crashReportCopy: false, fullBackup: true, force: false, backupDirectory, createBackupDirectory: false, cancellationToken)
        .ConfigureAwait(false);
    }
    finally
    {
      client.PasscodeRequiredForBackup -= OnPasscode;
      client.FileReceiving -= OnFirstFile;
    }
  }
}
