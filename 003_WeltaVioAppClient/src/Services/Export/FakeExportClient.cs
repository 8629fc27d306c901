using System.Runtime.CompilerServices;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Services.Export;

public sealed class FakeExportClient : IExportClient
{
    private const string FakeExportId = "fake-export-1";
    private const string FakePreviewId = "fake-preview-1";

    public List<ExportTemplate> Templates { get; } = new();

    public List<RenderFailure> Failures { get; } = new();

    public int TotalMessagesAttempted { get; set; } = 12;

    public byte[] ArtifactBytes { get; set; } = [0x25, 0x50, 0x44, 0x46];

    public string PreviewId { get; set; } = FakePreviewId;

    /// <summary>
    /// Number of pages the fake "renders" for a preview. 0 (the default) means no preview is available:
    /// <see cref="GetPreviewInfoAsync"/> returns a zero-page <see cref="PreviewRenderInfo"/> and no preview id.
    /// Setting this > 0 makes <see cref="GetPreviewAsync"/> hand back a usable preview id, with the per-page
    /// fake PNGs served via <see cref="GetPreviewPageBytesAsync"/>.
    /// </summary>
    public int PageCount { get; set; }

    /// <summary>
    /// When true, <see cref="GetPreviewAsync"/> hands back a DIFFERENT preview id on every call even
    /// for an unchanged request (it suffixes a per-instance render counter). Defaults false to keep
    /// preview ids stable and predictable.
    /// </summary>
    public bool RotatePreviewIdEachRender { get; set; }

    public List<(string PreviewId, int PageIndex)> RequestedPreviewPages => PreviewPages.Requested;

    // Preview-page throttle/cancellation instrumentation, forwarded to the state held by PreviewPages.
    public Task? PreviewPageGate { get => PreviewPages.Gate; set => PreviewPages.Gate = value; }

    public int PeakConcurrentPreviewPageFetches => PreviewPages.PeakConcurrency;

    public int InFlightPreviewPageFetches => PreviewPages.InFlight;

    public List<int> CancelledPreviewPages => PreviewPages.Cancelled;

    public Action? OnPreviewRequested { get; set; }

    public byte[] PreviewPageBytes { get; set; } = [0x89, 0x50, 0x4E, 0x47];

    public FakePreviewPageChannel PreviewPages { get; } = new();

    public List<WebExportRequest> PreviewRequests { get; } = new();

    public Dictionary<int, IReadOnlyList<PreviewLinkHotspot>> PreviewPageLinks { get; } = new();

    public List<(string PreviewId, int PageIndex)> RequestedPreviewPageLinks { get; } = new();

    public WebExportRequest? LastStartRequest { get; private set; }

    public WebBatchExportRequest? LastBatchRequest { get; private set; }

    public string? LastCancelledExportId { get; private set; }

    public Guid? DefaultTemplateId { get; set; }

    public Task<IReadOnlyList<ExportTemplate>> ListTemplatesAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ExportTemplate>>(Templates.ToList());

    public Task<ExportTemplate?> GetTemplateAsync(string templateId, CancellationToken ct = default)
        => Task.FromResult(Templates.FirstOrDefault(t =>
            string.Equals(t.Id.ToString(), templateId, StringComparison.OrdinalIgnoreCase)));

    public Task<Guid?> GetDefaultTemplateIdAsync(CancellationToken ct = default)
        => Task.FromResult(DefaultTemplateId);

    public Task<ExportTemplate?> CreateTemplateAsync(ExportTemplate template, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Recorded before validation, so a rejected create still shows up here.
        LastCreatedTemplate = template;
        if (!IsNameAcceptable(template.Name, excludeId: null))
        {
            return Task.FromResult<ExportTemplate?>(null);
        }

        // The caller's object is not stored; a copy with a fresh id and IsBuiltIn forced false is,
        // so a caller cannot create a built-in template.
        var saved = template.ShallowCopy();
        saved.Id = Guid.NewGuid();
        saved.IsBuiltIn = false;
        Templates.Add(saved);
        return Task.FromResult<ExportTemplate?>(saved);
    }

    public Task<bool> UpdateTemplateAsync(ExportTemplate template, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Recorded before the lookup and name check, so rejected updates are visible too.
        LastUpdatedTemplate = template;
        var idx = Templates.FindIndex(t => t.Id == template.Id);
        if (idx < 0 || Templates[idx].IsBuiltIn)
        {
            return Task.FromResult(false);
        }

        // The template's own id is excluded so that saving it under its current name is not
        // rejected as a duplicate.
        if (!IsNameAcceptable(template.Name, excludeId: template.Id))
        {
            return Task.FromResult(false);
        }

        // Replaces the stored entry with a copy of the caller's template, including its IsBuiltIn
        // value, after the stored entry was checked to be non-built-in.
        Templates[idx] = template.ShallowCopy();
        return Task.FromResult(true);
    }

    // A name is accepted when it is non-blank, at most 64 characters long and not already used
    // (case-insensitively) by another template.
    private bool IsNameAcceptable(string? name, Guid? excludeId)
        => !string.IsNullOrWhiteSpace(name)
           && name.Length <= 64
           && !Templates.Any(t => t.Id != excludeId
                                  && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    public Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken ct = default)
    {
        // Recorded even when the delete is refused for an unknown or built-in id.
        LastDeletedTemplateId = templateId;
        var existing = Templates.FirstOrDefault(t => t.Id == templateId);
        if (existing is null || existing.IsBuiltIn)
        {
            return Task.FromResult(false);
        }

        Templates.Remove(existing);
        // Clearing the default keeps DefaultTemplateId from pointing at a template that no longer
        // exists.
        if (DefaultTemplateId == templateId)
        {
            DefaultTemplateId = null;
        }

        return Task.FromResult(true);
    }

    public Task<bool> SetDefaultTemplateAsync(Guid templateId, CancellationToken ct = default)
    {
        // Only an id present in Templates can become the default; an unknown id leaves the current
        // default unchanged.
        if (Templates.All(t => t.Id != templateId))
        {
            return Task.FromResult(false);
        }

        DefaultTemplateId = templateId;
        return Task.FromResult(true);
    }

    public ExportTemplate? LastCreatedTemplate { get; private set; }

    public ExportTemplate? LastUpdatedTemplate { get; private set; }

    public Guid? LastDeletedTemplateId { get; private set; }

    /// <summary>
    /// When non-null, <see cref="StartExportAsync"/> throws this instead of returning a handle - models a rejected export
    /// request so callers/tests hit the failure path.
    /// </summary>
    public Func<WebExportRequest, Exception>? StartExportThrows { get; set; }

    public Task<ExportJobHandle> StartExportAsync(WebExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        LastStartRequest = request;
        // Checked after LastStartRequest is set, so a rejected request is still recorded, and the
        // exception is thrown synchronously rather than returned in a faulted task.
        if (StartExportThrows is { } thrower)
        {
            throw thrower(request);
        }

        return Task.FromResult(new ExportJobHandle(FakeExportId, request.OutputMode, "sample.pdf", "application/pdf"));
    }

    public Task<ExportJobHandle> StartBatchExportAsync(WebBatchExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        LastBatchRequest = request;
        return Task.FromResult(new ExportJobHandle(FakeExportId, ExportOutputMode.Zip, "batch.zip", "application/zip"));
    }

    public IDisposable SubscribeProgress(string exportId, Action<ExportProgress> onProgress)
    {
        ArgumentException.ThrowIfNullOrEmpty(exportId);
        ArgumentNullException.ThrowIfNull(onProgress);

        // Every scripted tick is delivered synchronously before this returns, so callers receive
        // all progress during subscription and the returned handle does nothing on disposal.
        foreach (var tick in ScriptedProgress())
        {
            onProgress(tick);
        }

        return new NoopSubscription();
    }

    public Task<ExportResult> GetResultAsync(string exportId, CancellationToken ct = default)
        => Task.FromResult(new ExportResult(string.Empty, Failures.ToList(), TotalMessagesAttempted));

    public Task<IReadOnlyList<RenderFailure>> GetRenderFailuresAsync(string exportId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RenderFailure>>(Failures.ToList());

    public async Task<PreviewRenderInfo> GetPreviewInfoAsync(WebExportRequest request, CancellationToken ct = default)
        => (await GetPreviewAsync(request, ct).ConfigureAwait(false)).Info;

    public Task<ExportPreview> GetPreviewAsync(WebExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request is recorded and the callback runs before any page check, so calls that
        // return no preview are still counted.
        PreviewRequests.Add(request);
        OnPreviewRequested?.Invoke();

        // A preview exists only when PageCount is positive and PreviewId is non-blank; otherwise
        // the info reports zero pages and the preview id is null.
        var hasPages = PageCount > 0 && !string.IsNullOrWhiteSpace(PreviewId);
        // RotatePreviewIdEachRender gives a DIFFERENT id on every call even for an unchanged request, by
        // suffixing a per-instance render counter.
        var id = hasPages && RotatePreviewIdEachRender ? $"{PreviewId}-{++_previewRenderCount}" : PreviewId;
        return Task.FromResult(new ExportPreview(
            new PreviewRenderInfo(
                Failures.ToList(),
                TotalMessagesAttempted,
                hasPages ? PageCount : 0),
            hasPages ? id : null));
    }

    // Counts calls to GetPreviewAsync only, so RotatePreviewIdEachRender gets a distinct id per render
    // call without affecting any other code path that merely READS PreviewId.
    private int _previewRenderCount;

    public async Task<byte[]> GetPreviewPageBytesAsync(string previewId, int pageIndex, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(previewId);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        await PreviewPages.RecordAndAwaitAsync(previewId, pageIndex, ct).ConfigureAwait(false);
        // The same array instance is returned for every page.
        return PreviewPageBytes;
    }

    public Task<IReadOnlyList<PreviewLinkHotspot>> GetPreviewPageLinksAsync(string previewId, int pageIndex, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(previewId);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        RequestedPreviewPageLinks.Add((previewId, pageIndex));
        // Links are keyed by page index only; the preview id is recorded but never used in the
        // lookup, and pages without an entry get an empty list.
        if (!PreviewPageLinks.TryGetValue(pageIndex, out var links))
        {
            return Task.FromResult<IReadOnlyList<PreviewLinkHotspot>>(Array.Empty<PreviewLinkHotspot>());
        }

        // Each hotspot's delivery URL is resolved from its attachment id before it is returned.
        return Task.FromResult<IReadOnlyList<PreviewLinkHotspot>>(
            [.. links.Select(hotspot => hotspot with { Href = BrowserMediaUrl.ForAttachment(hotspot.AttachmentId, token: null, udid: null) })]);
    }

    public Func<string, Exception>? GetArtifactBytesThrows { get; set; }

    public Task<byte[]> GetArtifactBytesAsync(string exportId, CancellationToken ct = default)
    {
        // Thrown synchronously, before any task is created.
        if (GetArtifactBytesThrows is { } thrower)
        {
            throw thrower(exportId);
        }

        return Task.FromResult(ArtifactBytes);
    }

    public Task CancelExportAsync(string exportId, CancellationToken ct = default)
    {
        LastCancelledExportId = exportId;
        return Task.CompletedTask;
    }

    private static IEnumerable<ExportProgress> ScriptedProgress()
    {
        // Page ticks carry 0, 50 and 100 percent for pages 1 to 3 of 3; the hashing and manifest
        // ticks stay at 100 with no page numbers.
        yield return Tick(ExportPhase.DataLoad, 0, "Rendering page 1…", currentPage: 1, totalPages: 3);
        yield return Tick(ExportPhase.DataLoad, 50, "Rendering page 2…", currentPage: 2, totalPages: 3);
        yield return Tick(ExportPhase.DataLoad, 100, "Rendering page 3…", currentPage: 3, totalPages: 3);
        yield return Tick(ExportPhase.Hashing, 100, "Computing document hash…");
        yield return Tick(ExportPhase.Manifest, 100, "Writing integrity manifest…");
    }

    private static ExportProgress Tick(ExportPhase phase, double percentage, string status, int currentPage = 0, int totalPages = 0)
        => new()
        {
            Phase = phase,
            Percentage = percentage,
            StatusMessage = status,
            CurrentPage = currentPage,
            EstimatedTotalPages = totalPages
        };

    private sealed class NoopSubscription : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

/// <summary>
/// The preview-page fetch instrumentation - a throttle/cancellation channel for
/// <see cref="FakeExportClient.GetPreviewPageBytesAsync"/>, so the client can exercise a per-page yield window and a
/// disposed-mid-fetch cancellation without a live export host. <see cref="FakeExportClient"/> forwards its
/// <c>RequestedPreviewPages</c>, <c>PreviewPageGate</c>, <c>PeakConcurrentPreviewPageFetches</c>,
/// <c>InFlightPreviewPageFetches</c> and <c>CancelledPreviewPages</c> members to this channel.
/// </summary>
public sealed class FakePreviewPageChannel
{
    private readonly Lock _sync = new();
    private readonly List<(string PreviewId, int PageIndex)> _requested = new();
    private readonly List<int> _cancelled = new();
    private int _inFlight;
    private int _peakConcurrency;

    public List<(string PreviewId, int PageIndex)> Requested
    {
        get
        {
            using (_sync.EnterScope())
            {
                // Returns a copy taken under the lock, so callers can enumerate it while fetches
                // keep adding entries.
                return _requested.ToList();
            }
        }
    }

    /// <summary>
    /// The preview-page throttle hook: when non-null, <see cref="RecordAndAwaitAsync"/> records the request, then
    /// awaits this task (cancellably) before <see cref="FakeExportClient.GetPreviewPageBytesAsync"/> returns its fake
    /// PNG - letting a test hold fetches open to observe the peak in-flight fetch count (<see cref="PeakConcurrency"/>,
    /// <see cref="InFlight"/>) and exercise a disposed-mid-fetch cancellation (<see cref="Cancelled"/>). Defaults null,
    /// so fetches return immediately.
    /// </summary>
    public Task? Gate { get; set; }

    public int PeakConcurrency
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _peakConcurrency;
            }
        }
    }

    public int InFlight
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _inFlight;
            }
        }
    }

    public List<int> Cancelled
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _cancelled.ToList();
            }
        }
    }

    /// <summary>
    /// Raised by <see cref="RecordAndAwaitAsync"/> once a throttled fetch has actually begun (only when
    /// <see cref="Gate"/> is non-null, so un-throttled fetches stay out of it) - lets a test await the fetch to BEGIN
    /// before disposing the component that owns it.
    /// </summary>
    public event Action? FetchStarted;

    /// <summary>
    /// Records the request (and tracks in-flight/peak-concurrency/cancellation state), then awaits <see cref="Gate"/>
    /// if one is set.
    /// </summary>
    public async Task RecordAndAwaitAsync(string previewId, int pageIndex, CancellationToken ct)
    {
        // Every fetch is recorded, gated or not, before the gate is checked.
        lock (_sync)
        {
            _requested.Add((previewId, pageIndex));
        }

        // Gate is read once, so a test that clears or swaps it mid-fetch does not change the wait
        // of a fetch that has already begun.
        var gate = Gate;
        if (gate is null)
        {
            return;
        }

        // In-flight and peak are raised under one lock so the peak never misses a concurrent
        // increment; two fetches held on the same gate give a peak of 2.
        lock (_sync)
        {
            _inFlight++;
            _peakConcurrency = Math.Max(_peakConcurrency, _inFlight);
        }

        // Raised outside the lock and only for gated fetches, after the in-flight count already
        // includes this fetch.
        FetchStarted?.Invoke();

        try
        {
            // Counts as in flight from the increment above until this wait ends by completion,
            // fault or cancellation; the finally below always decrements, so InFlight returns to
            // zero once every gated fetch finishes.
            await gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only the page index is kept for a cancelled fetch, not the preview id, and the
            // exception is rethrown so the caller still sees the cancellation.
            lock (_sync)
            {
                _cancelled.Add(pageIndex);
            }

            throw;
        }
        finally
        {
            lock (_sync)
            {
                _inFlight--;
            }
        }
    }
}
