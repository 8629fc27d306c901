using System.Windows;

namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// Projects a live window's reported bounds onto the single canonical record
/// (<see cref="ShellWindowBounds"/>) and debounces saves so the move/resize jitter of a real
/// user drag does not thrash the config file.
/// </summary>
/// <remarks>
/// The capture-to-record projection is a pure function isolated from the WPF window object,
/// so a maximized/restored state can be exercised without ever showing a real window.
/// </remarks>
public sealed class ShellWindowPersistence : IDisposable
{
    /// <summary>
    /// The live window's reported state, isolated from WPF's mutable window object so the
    /// projection can be tested without a real window becoming any particular size.
    /// </summary>
    /// <param name="State">The window's current <see cref="WindowState"/>.</param>
    /// <param name="Left">Live <c>Left</c> (DIPs).</param>
    /// <param name="Top">Live <c>Top</c> (DIPs).</param>
    /// <param name="Width">Live <c>Width</c> (DIPs).</param>
    /// <param name="Height">Live <c>Height</c> (DIPs).</param>
    /// <param name="RestoreBounds">The window's reported <c>RestoreBounds</c> (DIPs).</param>
    public readonly record struct Capture(
        WindowState State,
        double Left,
        double Top,
        double Width,
        double Height,
        Rect RestoreBounds);

    /// <summary>Debounce interval applied after the last boundary event before a save.</summary>
    public static readonly TimeSpan SaveDebounceInterval = TimeSpan.FromMilliseconds(500);

    private readonly ShellWindowBoundsStore _store;
    private readonly Func<Capture> _capture;
    private readonly object _gate = new();

    private CancellationTokenSource? _debounceCts;
    private ShellWindowBounds? _lastWritten;
    private bool _disposed;

    public ShellWindowPersistence(ShellWindowBoundsStore store, Func<Capture> capture)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(capture);

        _store = store;
        _capture = capture;
    }

    /// <summary>
    /// Projects a capture onto the canonical record: maximized → restore bounds with
    /// <c>Maximized = true</c>; normal → live bounds with <c>Maximized = false</c>;
    /// minimized → <c>null</c> ("do not persist yet").
    /// </summary>
    public static ShellWindowBounds? Project(Capture capture) => capture.State switch
    {
        WindowState.Normal => new ShellWindowBounds(capture.Left, capture.Top, capture.Width, capture.Height, false),
        WindowState.Maximized => new ShellWindowBounds(
            capture.RestoreBounds.Left,
            capture.RestoreBounds.Top,
            capture.RestoreBounds.Width,
            capture.RestoreBounds.Height,
            true),
        _ => null,
    };

    /// <summary>
    /// Persists the current placement immediately, cancelling any pending debounced save
    /// first — for boundaries that must not wait out the normal debounce window.
    /// </summary>
    public async Task<bool> SaveNowAsync(CancellationToken ct = default)
    {
        // Cancels any pending debounced save first so it cannot fire after this save and write
        // older bounds over it.
        CancelPendingSave();
        return await SaveCoreAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Schedules a save after <see cref="SaveDebounceInterval"/>. Successive calls within the
    /// window cancel and supersede the previous one, so a drag produces one write, not many.
    /// </summary>
    public void RequestDebouncedSave()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Each request cancels the previous delay, so only the last request in a burst
            // survives 500 ms of quiet. For example, events at 0, 200 and 400 ms lead to a single
            // save at about 900 ms.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }

        // Fire-and-forget: RunDebouncedSaveAsync swallows every exception, so the discarded task
        // can never fault unobserved.
        _ = RunDebouncedSaveAsync(token);
    }

    private async Task RunDebouncedSaveAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(SaveDebounceInterval, token).ConfigureAwait(false);
            // Passes the same token into the save, so a newer request arriving during the file
            // write cancels that write as well as the delay.
            await SaveCoreAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Superseded/disposed: the newer request or shutdown owns the write now.
        }
        catch (Exception)
        {
            // Best-effort: a failed save must never surface from a background placement update.
        }
    }

    private async Task<bool> SaveCoreAsync(CancellationToken ct)
    {
        ShellWindowBounds? bounds;
        try
        {
            // The capture delegate reads the live window and may throw, for example if the window
            // is already gone. That is treated as "nothing to save".
            bounds = Project(_capture());
        }
        catch (Exception)
        {
            return false;
        }

        // A minimized window yields no record, and an unchanged record needs no write:
        // either way the last good record is kept.
        if (bounds is null || bounds.Equals(_lastWritten))
        {
            return false;
        }

        bool written = await _store.WriteAsync(bounds, ct).ConfigureAwait(false);
        if (written)
        {
            // _lastWritten is updated only after a successful write. A failed or refused write
            // therefore leaves the same bounds eligible for the next attempt.
            _lastWritten = bounds;
        }

        return written;
    }

    private void CancelPendingSave()
    {
        lock (_gate)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag under the lock stops RequestDebouncedSave from starting new timers.
            // The pending one is then cancelled outside the flag check.
            _disposed = true;
        }

        CancelPendingSave();
    }
}
