using WeltaVio.App.Client.Services.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Background preview-page fetcher — <see cref="MaxConcurrentFetches"/> drain loops claim slots in order via
/// <see cref="Interlocked.Increment(ref int)"/>. Every awaited continuation is off-context so page loads do not
/// block the component dispatcher.
/// <para/>
/// A page that fails to load is marked failed on its slot. Cancellation ends the drain loops quietly.
/// </summary>
internal sealed class PreviewPageLoader : IDisposable
{
    /// <summary>
    /// This also caps the number of drain loops, which is never more than the slot count.
    /// </summary>
    internal const int MaxConcurrentFetches = 4;

    private readonly IExportClient _client;
    private readonly Func<Task> _onProgress;
    private CancellationTokenSource? _cts;

    internal PreviewPageLoader(IExportClient client, Func<Task> onProgress)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _onProgress = onProgress ?? throw new ArgumentNullException(nameof(onProgress));
    }

    internal async Task StartAsync(string previewId, IReadOnlyList<PreviewPageSlot> slots)
    {
        ArgumentException.ThrowIfNullOrEmpty(previewId);
        ArgumentNullException.ThrowIfNull(slots);

        // The new source is installed before the old one is cancelled, so loops from an earlier
        // call see cancellation and stop while this call runs.
        var prior = _cts;
        var cts = new CancellationTokenSource();
        _cts = cts;
        prior?.Cancel();
        prior?.Dispose();
        // Returns with no loops started and no progress callback.
        if (slots.Count == 0) return;

        // Starts at -1 so the first Increment claims index 0; the shared cursor gives each index
        // to exactly one loop.
        var cursor = -1;
        var drains = new Task[Math.Min(MaxConcurrentFetches, slots.Count)];
        for (var i = 0; i < drains.Length; i++)
            drains[i] = DrainAsync();

        await Task.WhenAll(drains).ConfigureAwait(false);

        async Task DrainAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                var index = Interlocked.Increment(ref cursor);
                if (index >= slots.Count) return;
                var slot = slots[index];
                // Slots already claimed, for example by an earlier run, are skipped without a
                // fetch or a progress callback.
                if (slot.IsClaimed) continue;
                slot.MarkLoading();
                try
                {
                    var bytes = await _client.GetPreviewPageBytesAsync(previewId, slot.PageIndex, cts.Token).ConfigureAwait(false);
                    // Bytes that arrive after cancellation are dropped, so a slot never completes
                    // for a superseded preview.
                    if (cts.IsCancellationRequested) return;
                    slot.Complete(bytes);
                    // Hotspots load after Complete, so the page can show before its links arrive.
                    var hotspots = await LoadHotspotsAsync(previewId, slot, cts).ConfigureAwait(false);
                    slot.SetHotspots(hotspots);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                    if (cts.IsCancellationRequested) return;
                    slot.Fail();
                }

                // Progress is reported after success and after failure alike, but never once
                // cancelled.
                if (cts.IsCancellationRequested) continue;
                await _onProgress().ConfigureAwait(false);
            }
        }
    }

    /// <summary>A page's hotspot fetch is auxiliary: any failure (auth failure, transport fault) degrades to the empty,
    /// inert-layer state. Only the caller's cancellation propagates.</summary>
    private async Task<IReadOnlyList<PreviewLinkHotspot>> LoadHotspotsAsync(
        string previewId, PreviewPageSlot slot, CancellationTokenSource cts)
    {
        try
        {
            return await _client.GetPreviewPageLinksAsync(previewId, slot.PageIndex, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancellation is rethrown so the drain loop's handler ends the loop.
            throw;
        }
        catch (Exception)
        {
            return [];
        }
    }

    internal void Cancel()
    {
        // After Cancel, a StartAsync run still holds its local source, and its loops see the
        // cancellation through that reference.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Cancel();
}
