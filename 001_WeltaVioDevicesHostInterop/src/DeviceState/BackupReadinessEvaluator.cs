using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The backup-readiness policy. Pure evaluation plus the small
/// per-device since-timer, mirroring <see cref="TrustStateEvaluator"/>'s shape.
/// </summary>
/// <remarks>
/// Readiness is evaluated from the carried transports, live reachability and the last known
/// trust, never from <c>CheckEnabled</c>. A device with a live path but unknown trust stays
/// <see cref="BackupReadiness.PendingPair"/> (the attempt proceeds), never “Unusable”.
/// </remarks>
internal sealed class BackupReadinessEvaluator
{
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Case-insensitive keys, so UDIDs that differ only in letter case share one timer entry.
    /// </summary>
    private readonly Dictionary<string, BackupReadinessVerdict> _since =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <param name="utcNow">Injectable clock for tests.</param>
    public BackupReadinessEvaluator(Func<DateTime> utcNow)
    {
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    /// <summary>Pure readiness evaluation over the three evidence axes.</summary>
    /// <param name="transports">Carried wire transports — the definitive live-path normalizer.</param>
    /// <param name="isReachableNow">Applicable live enumeration puts the UDID on a LIVE path now.</param>
    /// <param name="trust">Last known pairing trust.</param>
    public static BackupReadiness Evaluate(
        IReadOnlyCollection<DeviceTransport> transports,
        bool isReachableNow,
        TrustState trust)
    {
        ArgumentNullException.ThrowIfNull(transports);

        // A cable counts as ready whatever the reachability or trust.
        if (transports.Contains(DeviceTransport.UsbCable))
        {
            return BackupReadiness.Ready;
        }

        // Without a cable, a device that is not reachable now is not ready, even if it is paired.
        if (!isReachableNow)
        {
            return BackupReadiness.NotReachable;
        }

        // Unknown or unpaired trust gives PendingPair, so the attempt can go ahead and the pairing
        // can happen.
        if (trust != TrustState.Paired)
        {
            return BackupReadiness.PendingPair;
        }

        return BackupReadiness.Attemptable;
    }

    /// <summary>Evaluate, and stamp <c>SinceUtc</c> when the readiness changes. Thread-safe.</summary>
    public BackupReadinessVerdict Track(
        string udid,
        IReadOnlyCollection<DeviceTransport> transports,
        bool isReachableNow,
        TrustState trust)
    {
        ArgumentException.ThrowIfNullOrEmpty(udid);

        var readiness = Evaluate(transports, isReachableNow, trust);
        lock (_gate)
        {
            // An unchanged readiness returns the earlier verdict, so SinceUtc keeps the time of
            // the last change.
            if (_since.TryGetValue(udid, out var prior) && prior.Readiness == readiness)
            {
                return prior;
            }

            var verdict = new BackupReadinessVerdict(readiness, _utcNow());
            _since[udid] = verdict;
            return verdict;
        }
    }

    /// <summary>Drop tracked state for a device that left the registry.</summary>
    public void Forget(string udid)
    {
        // Null or empty UDIDs are ignored instead of throwing, unlike Track.
        if (string.IsNullOrEmpty(udid))
        {
            return;
        }

        lock (_gate)
        {
            _since.Remove(udid);
        }
    }
}
