using System.Collections.Concurrent;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Process-singleton registry of per-device reconnect listeners. Holds at most
/// one listener per UDID; <see cref="RegisterListener"/> replaces any prior
/// registration with a logged warning so a stale CTS from a crashed run can
/// never outlive the next backup attempt against the same device.
/// </summary>
public sealed class BackupReconnectSignal : ComponentBase, IBackupReconnectSignal
{
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _listeners = new();
    private readonly ConcurrentDictionary<string, byte> _signalledFlags = new();

    public BackupReconnectSignal(ILogger<BackupReconnectSignal> logger)
        : base(logger, "Reconnect Signal")
    {
    }

    /// <inheritdoc />
    public void RegisterListener(string udid, CancellationTokenSource backupRunCts)
    {
        if (string.IsNullOrEmpty(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (backupRunCts == null)
        {
            throw new ArgumentNullException(nameof(backupRunCts));
        }

        // The old CTS is dropped without being cancelled or disposed. Its owner stays responsible
        // for it, and it simply stops receiving signals.
        if (_listeners.TryRemove(udid, out _))
        {
            LogWarning("Replacing stale reconnect listener for {Udid}", udid);
        }

        // Reset any prior signalled-flag state — a fresh registration starts clean.
        _signalledFlags.TryRemove(udid, out _);

        // Remove then set is not atomic, so two concurrent registrations for one UDID end with
        // whichever write lands last.
        _listeners[udid] = backupRunCts;
        LogDebug("Registered reconnect listener for {Udid}", udid);
    }

    /// <inheritdoc />
    public void UnregisterListener(string udid)
    {
        if (string.IsNullOrEmpty(udid))
        {
            return;
        }

        // The signalled flag is left in place, so a consumer can still read it after
        // unregistering.
        _listeners.TryRemove(udid, out _);
        LogDebug("Unregistered reconnect listener for {Udid}", udid);
    }

    /// <inheritdoc />
    public bool Signal(string udid)
    {
        if (string.IsNullOrEmpty(udid))
        {
            return false;
        }

        // Only the current listener is signalled. A signal sent before registration, or after
        // unregistering, is dropped and nothing is queued for later.
        if (!_listeners.TryGetValue(udid, out var listener))
        {
            LogDebug("Signal({Udid}) — no listener registered, ignoring", udid);
            return false;
        }

        // Mark signalled BEFORE Cancel so a consumer that wakes in response to
        // the cancellation always observes the flag.
        _signalledFlags[udid] = 0;

        try
        {
            // Cancel runs callbacks registered on the token synchronously, so a throwing callback
            // propagates out of Signal. Only ObjectDisposedException is caught.
            listener.Cancel();
            LogInfo("Signalled executor to retry for {Udid} — USB endpoint was invalidated during backup", udid);
            return true;
        }
        catch (ObjectDisposedException)
        {
            // Listener CTS was disposed concurrently with Signal — treat as no listener.
            _signalledFlags.TryRemove(udid, out _);
            LogDebug("Signal({Udid}) — listener CTS already disposed, no-op", udid);
            return false;
        }
    }

    /// <inheritdoc />
    public bool ConsumeSignalledFlag(string udid)
    {
        if (string.IsNullOrEmpty(udid))
        {
            return false;
        }

        // Reading the flag also clears it, so only the first call returns true for each signal. A
        // later call returns false until Signal fires again.
        return _signalledFlags.TryRemove(udid, out _);
    }
}
