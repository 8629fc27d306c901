namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Per-device signal that a device identified itself again while a backup was running, so the backup executor can tell a reconnect-driven cancellation from a user cancel.
/// </summary>
public interface IBackupReconnectSignal
{
    /// <summary>
    /// Register udid so a subsequent Signal can cancel the running backup's CTS so the executor unwinds into the reconnect path.
    /// </summary>
    void RegisterListener(string udid, CancellationTokenSource backupRunCts);

    /// <summary>
    /// Unregister udid; idempotent so a racing Cancel and the RunAsync finally can both call it.
    /// </summary>
    void UnregisterListener(string udid);

    /// <summary>
    /// Record that the device for udid identified itself again, flag the signal and cancel the running backup CTS. No-op when no backup is registered for udid.
    /// </summary>
    /// <returns>
    /// true when an in-flight backup was found and cancelled; false when nothing was running.
    /// </returns>
    bool Signal(string udid);

    /// <summary>
    /// Atomically read and clear the signalled flag for udid. Returns true when a Signal was recorded since the last consume; false otherwise.
    /// </summary>
    bool ConsumeSignalledFlag(string udid);
}
