/*
 * Debounces settings saves. Each Schedule marks a write as pending and restarts a cancellable
 * delay. When the delay runs out, WriteAsync reads the current settings, applies the mutate
 * function and posts the result. _pendingLock guards the pending flag, the token source and the
 * pending task, and the one-slot _writeGate serialises the read-modify-write so two writes never
 * overlap. FlushAsync cancels the waiting delay, waits for it and then writes directly. Dispose
 * stops further scheduling and drops anything staged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Coalesces rapid high-frequency settings writes into at most one POST per
/// debounce window, always sending a fresh read merged with the latest staged
/// values.
///
/// A delay of zero writes on every Schedule; FlushAsync cancels the pending
/// debounce and writes any staged values right away.
/// </summary>
internal sealed class CoalescedSettingsWriter : IDisposable
{
    private readonly ISettingsClient _settings;
    private readonly Func<SettingsSnapshot, SettingsSnapshot> _mutate;
    private readonly TimeSpan _writeDelay;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _pendingLock = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// This starts as a completed task, so PendingWrite and FlushAsync have something to await
    /// before the first Schedule.
    /// </summary>
    private Task? _pendingWrite = Task.CompletedTask;
    private CancellationTokenSource? _pendingCts;
    /// <summary>
    /// Set when values are staged but not yet written. WriteAsync clears it before reading and sets
    /// it again if the read fails, so the next write retries.
    /// </summary>
    private bool _pending;
    private bool _disposed;

    internal CoalescedSettingsWriter(
        ISettingsClient settings,
        Func<SettingsSnapshot, SettingsSnapshot> mutate,
        TimeSpan writeDelay,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _mutate = mutate ?? throw new ArgumentNullException(nameof(mutate));
        _writeDelay = writeDelay;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    internal Task PendingWrite
    {
        get
        {
            lock (_pendingLock)
            {
                return _pendingWrite ?? Task.CompletedTask;
            }
        }
    }

    internal void Schedule()
    {
        if (_disposed)
        {
            return;
        }

        lock (_pendingLock)
        {
            _pending = true;
            // Cancelling the previous token restarts the debounce. For example, with a 500 ms
            // delay, calls at 0 ms and 300 ms lead to a single write at about 800 ms.
            _pendingCts?.Cancel();
            _pendingCts?.Dispose();
            var cts = new CancellationTokenSource();
            _pendingCts = cts;
            _pendingWrite = DebouncedWriteAsync(cts.Token);
        }
    }

    internal async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        Task pending;
        lock (_pendingLock)
        {
            _pendingCts?.Cancel();
            pending = _pendingWrite ?? Task.CompletedTask;
        }

        try
        {
            // Cancellation of the debounce is expected here. WriteAsync then sends anything still
            // pending, or returns at once if the debounced write already cleared the flag.
            await pending.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        await WriteAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task DebouncedWriteAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_writeDelay > TimeSpan.Zero)
            {
                await _delay(_writeDelay, cancellationToken).ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            await WriteAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task WriteAsync(CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_pendingLock)
            {
                // Nothing is staged, either because another path already wrote it or because
                // Dispose cleared it, so the read and the POST are both skipped.
                if (!_pending)
                {
                    return;
                }

                _pending = false;
            }

            SettingsSnapshot current;
            try
            {
                current = await _settings.GetSettingsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                lock (_pendingLock)
                {
                    // Restoring the flag keeps the staged change for a later write. Only
                    // cancellation propagates; other read errors are dropped.
                    _pending = true;
                }

                if (ex is OperationCanceledException)
                {
                    throw;
                }

                return;
            }

            // Mutating a fresh read means the POST starts from the server's current values rather
            // than an older copy.
            var next = _mutate(current);
            try
            {
                // Update failures other than cancellation are swallowed. _pending stays false, so
                // that change is only sent again after the next Schedule.
                await _settings.UpdateSettingsAsync(next, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // From here on, Schedule returns immediately. Clearing _pending also makes a write already
        // waiting on the gate return without posting.
        _disposed = true;
        lock (_pendingLock)
        {
            _pending = false;
            _pendingCts?.Cancel();
            _pendingCts?.Dispose();
            _pendingCts = null;
        }
    }
}
