namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Outcome of persisting one settings toggle mutation toward the server.
/// </summary>
internal enum TogglePersistOutcome
{
    /// <summary>The server acknowledged the write.</summary>
    Persisted,

    /// <summary>The server rejected the write (non-success <c>SettingsWriteResult</c>).</summary>
    Failed,

    /// <summary>
    /// A later toggle mutation was accepted for persistence before this one landed, so this
    /// mutation's response is stale and must not drive the UI (neither rollback nor "saved" flash).
    /// </summary>
    Superseded,
}

/// <summary>
/// Serializes per-toggle settings persists so rapid toggling can never interleave at the server —
/// the interleave that let an older optimistic write land after a newer one and silently clobber it.
/// Every mutation persists the same full <see cref="WeltaVio.App.Client.Services.SettingsSnapshot"/>,
/// so persisting only the latest accepted mutation carries every earlier toggle as well.
/// </summary>
internal sealed class SettingsTogglePersister
{
    private readonly WeltaVio.App.Client.Services.ISettingsClient _settings;
    /// <summary>
    /// Read and written only under _sequenceLock, so it always holds the newest reserved sequence.
    /// </summary>
    private long _latestSequence;
    private readonly System.Threading.SemaphoreSlim _writeGate = new(1, 1);
    private readonly object _sequenceLock = new();

    internal SettingsTogglePersister(WeltaVio.App.Client.Services.ISettingsClient settings)
    {
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
    }

    internal async System.Threading.Tasks.Task<TogglePersistOutcome> PersistAsync(
        WeltaVio.App.Client.Services.SettingsSnapshot mutated,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(mutated);

        long sequence;
        lock (_sequenceLock)
        {
            // The increment happens under the lock so every call gets a unique, strictly
            // increasing sequence, reserved before waiting on the gate. Calls made in the order 1,
            // 2, 3 see themselves as latest only if nothing newer was reserved.
            sequence = ++_latestSequence;
        }

        // Only one server write runs at a time, so two snapshots can never reach the server out of
        // order. Cancellation while waiting throws before the gate is taken, so the finally block
        // never releases a gate this call does not hold.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Coalesce: a newer mutation reserved its sequence while this one waited for the
            // gate, so it will persist the same snapshot plus later changes — skip this one.
            if (!IsLatest(sequence))
            {
                return TogglePersistOutcome.Superseded;
            }

            WeltaVio.App.Client.Services.SettingsWriteResult result;
            try
            {
                result = await _settings.UpdateSettingsAsync(mutated, cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                // Transport errors become Failed, but cancellation still propagates to the caller.
                return TogglePersistOutcome.Failed;
            }

            // Also coalesce a mutation that was accepted while THIS slow request was in flight.
            if (!IsLatest(sequence))
            {
                // A newer mutation reserved its sequence during this request and will write a
                // snapshot that includes this one. Its result drives the UI, not this response.
                return TogglePersistOutcome.Superseded;
            }

            // This call is still the latest, so the server result decides rollback versus the
            // "saved" flash.
            return result.Success ? TogglePersistOutcome.Persisted : TogglePersistOutcome.Failed;
        }
        finally
        {
            // The release runs on every return path, including Superseded, so a later waiter is
            // never left blocked.
            _writeGate.Release();
        }
    }

    /// <summary>
    /// This is compared under the same lock that reserves sequences, so a reservation on another
    /// thread is seen at once.
    /// </summary>
    private bool IsLatest(long sequence)
    {
        lock (_sequenceLock)
        {
            return sequence == _latestSequence;
        }
    }
}
