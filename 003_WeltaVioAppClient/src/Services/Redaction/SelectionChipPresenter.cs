namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// The mark-manual-redactions chip's presentation state: the selected text, its anchor and
/// visibility, plus a delayed dismissal that is cancelled by a newer selection and discarded
/// when the chat changed in the meantime.
/// </summary>
internal sealed class SelectionChipPresenter : IDisposable
{
    /// <summary>The dismissal delay.</summary>
    internal static readonly TimeSpan DismissDelay = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Awaited after every visible state change, so the owner can re-render.
    /// </summary>
    private readonly Func<Task> _onChanged;
    private readonly Func<string> _currentChatId;
    private CancellationTokenSource? _dismissCts;

    /// <summary>Creates a presenter.</summary>
    /// <param name="onChanged">Invoked after a state change so the owner re-renders.</param>
    /// <param name="currentChatId">
    /// Supplies the current chat; a delayed dismissal scheduled in a different chat is discarded.
    /// </param>
    internal SelectionChipPresenter(Func<Task> onChanged, Func<string> currentChatId)
    {
        _onChanged = onChanged ?? throw new ArgumentNullException(nameof(onChanged));
        _currentChatId = currentChatId ?? throw new ArgumentNullException(nameof(currentChatId));
    }

    /// <summary>Whether the chip should be rendered.</summary>
    internal bool IsVisible { get; private set; }

    /// <summary>The selected text the chip redacts.</summary>
    internal string? SelectedText { get; private set; }

    /// <summary>The selection's right edge (viewport coordinate) — the chip pins just beyond it.</summary>
    internal double AnchorX { get; private set; }

    /// <summary>The selection's vertical centre (viewport coordinate).</summary>
    internal double AnchorY { get; private set; }

    /// <summary>
    /// Applies a captured selection: cancel any pending dismissal, set the state, show the chip,
    /// and notify.
    /// </summary>
    internal Task ShowAsync(string text, double anchorX, double anchorY)
    {
        // Cancel any pending dismissal BEFORE setting the state so it cannot clobber a fresh selection.
        CancelPendingDismiss();
        SelectedText = text;
        AnchorX = anchorX;
        AnchorY = anchorY;
        IsVisible = true;
        return _onChanged();
    }

    /// <summary>
    /// Clears the chip after <see cref="DismissDelay"/>; each call replaces a pending dismissal.
    /// </summary>
    internal void ScheduleDismiss()
    {
        CancelPendingDismiss();
        var cts = new CancellationTokenSource();
        // Stored before the timer starts, so the next Show, Schedule or Hide call can cancel it.
        _dismissCts = cts;
        // Capture the chat at schedule time so a later chat switch discards this dismissal.
        var capturedChatId = _currentChatId();
        // Fire-and-forget. Cancellation is caught inside the async method, so the discarded task
        // does not fault when it is cancelled.
        _ = DismissAfterDelayAsync(cts, capturedChatId);
    }

    private async Task DismissAfterDelayAsync(CancellationTokenSource cts, string capturedChatId)
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the renderer's context, which matters
            // when state is changed and _onChanged is called.
            await Task.Delay(DismissDelay, cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Only clears the field if no newer dismissal has replaced this one in the meantime.
        if (ReferenceEquals(_dismissCts, cts))
        {
            _dismissCts = null;
        }

        cts.Dispose();

        // A dismissal from a prior chat is discarded.
        if (!string.Equals(_currentChatId(), capturedChatId, StringComparison.Ordinal))
        {
            return;
        }

        IsVisible = false;
        SelectedText = null;
        await _onChanged().ConfigureAwait(true);
    }

    private void CancelPendingDismiss()
    {
        var pending = _dismissCts;
        _dismissCts = null;
        if (pending is null)
        {
            return;
        }

        // Cancel runs before Dispose, so the pending delay sees the cancellation and returns
        // early.
        pending.Cancel();
        pending.Dispose();
    }

    /// <summary>Hides the chip immediately (no notification — the caller re-renders).</summary>
    internal void HideNow()
    {
        CancelPendingDismiss();
        IsVisible = false;
        SelectedText = null;
    }

    /// <summary>Releases the pending dismissal timer.</summary>
    public void Dispose()
    {
        CancelPendingDismiss();
    }
}
