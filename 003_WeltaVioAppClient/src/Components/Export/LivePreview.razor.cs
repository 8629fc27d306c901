using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Export;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models.Export;

using ImageScale = WeltaVio.App.Client.Services.ImageScaleService;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Blazor preview of the export for the current request. It tracks loading, failure and the fetched
/// preview, and reports rendering and has-pages changes to the parent only when they change.
/// </summary>
public class LivePreview : ComponentBase
{
    /// <remarks>
    /// Tolerance states exposed in the markup via <c>data-preview-state</c>
    /// (<see cref="PreviewState"/>) so a screenshot pipeline reads the right
    /// signal instead of the placeholder pane.
    /// </remarks>
    internal const string RenderingState = "rendering";
    internal const string RenderedState = "rendered";
    internal const string EmptyState = "empty";
    internal const string FailedState = "failed";

    // These services are not injected: a component instantiated where they are
    // not registered would be failed by the framework's unregistered-service
    // guard. OnInitialized resolves them optionally from ServiceProvider instead,
    // so the component still works without them.
    private ICaptureReadinessSignal? _captureReadiness;
    private IImageScaleService? _imageScale;

    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private IExportClient ExportClient { get; set; } = default!;

    [Parameter] public WebExportRequest? Request { get; set; }
    [Parameter] public bool ExportInProgress { get; set; }
    [Parameter] public EventCallback<bool> HasPagesChanged { get; set; }
    [Parameter] public EventCallback<bool> RenderingChanged { get; set; }

    /// <summary>
    /// Date of the newest message, shown on the no-pages state together with a
    /// "Show all messages" action that the parent handles through
    /// <see cref="ShowAllMessages"/>.
    /// </summary>
    [Parameter] public DateTime? NewestMessageDate { get; set; }
    [Parameter] public EventCallback ShowAllMessages { get; set; }

    /// <summary>
    /// True when the export inherits the chat panel's image scale. The preview
    /// then discloses the inherited percentage (<see cref="InheritedPercent"/>)
    /// with an action to go back to 100%, raised through
    /// <see cref="UseDefaultImageScale"/>.
    /// </summary>
    [Parameter] public bool ImageScaleIsInherited { get; set; }
    [Parameter] public EventCallback UseDefaultImageScale { get; set; }

    /// <summary>
    /// A missing image-scale service counts as scale 1, so the note stays hidden unless ToPercent
    /// maps 1 to something other than 100.
    /// </summary>
    private int InheritedPercent => ImageScale.ToPercent(_imageScale?.Scale ?? 1d);

    // The note shows only when the inherited scale actually sizes the images and
    // the pass is settled on real pages - an empty pass has no images to describe
    // and so no scale to disclose.
    private bool ShowScaleDisclosure => ImageScaleIsInherited && InheritedPercent != 100 && _preview is { HasPages: true };

    private Task UseDefaultScaleAsync() => UseDefaultImageScale.InvokeAsync();

    private bool _loading;
    private bool _error;
    private WebExportRequest? _fetchedRequest;
    private bool? _publishedHasPages;
    private bool? _publishedRendering;
    private ExportPreview? _preview;
    private CoalescingReloader? _refresher;

    internal bool HasPages => _preview is { HasPages: true };

    /// <summary>
    /// Loading wins over failure, and failure wins over a stale preview. A retry therefore reads
    /// "rendering" even though _error was set by the previous pass.
    /// </summary>
    private string PreviewState =>
        _loading
            ? RenderingState
            : _error
                ? FailedState
                : _preview is not null
                    ? RenderedState
                    : EmptyState;

    /// <summary>
    /// Wraps the stage tail so PreviewPageView can place it. The no-pages branch adds its own
    /// ExportStageTail directly, because that branch renders after the page view.
    /// </summary>
    private RenderFragment StageTailFor(PreviewRenderInfo info) => builder =>
    {
        builder.OpenComponent<ExportStageTail>(0);
        builder.AddComponentParameter(1, nameof(ExportStageTail.Info), info);
        builder.CloseComponent();
    };

    /// <summary>
    /// Sequence numbers are fixed per call site and run in one order across the helper methods
    /// (0-4, 5-24, 25-28, 29-46, 47-70, 71, 72-77). Reusing a number for a different element would
    /// confuse the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-live-preview");
        builder.AddAttribute(2, "data-testid", "export-live-preview");
        builder.AddAttribute(3, "data-zoom-target", "export-preview-pane");
        builder.AddAttribute(4, "data-preview-state", PreviewState);

        BuildDisclosure(builder);
        builder.AddMarkupContent(25, "\r\n\r\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "export-preview-area");
        builder.AddAttribute(28, "data-testid", "export-preview-area");

        // These branches are not exclusive. During a render the previous preview stays in
        // _preview, so its pages show under the rendering pane until the new result replaces them.
        if (_error)
        {
            BuildFailedPane(builder);
        }

        if (_loading)
        {
            BuildRenderingPane(builder);
        }

        if (_preview is { } preview)
        {
            BuildPreviewPages(builder, preview);
        }
        else if (!_loading && !_error)
        {
            builder.AddMarkupContent(71, "<div class=\"export-preview-empty\" data-testid=\"export-preview-empty\">\r\n            Choose a template to preview the export.\r\n        </div>");
        }

        if (ExportInProgress)
        {
            BuildExportingOverlay(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildDisclosure(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "export-preview-disclosure");
        builder.AddAttribute(7, "data-testid", "export-preview-disclosure");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "export-sample-chip");
        builder.AddAttribute(10, "data-testid", "export-sample-chip");
        builder.AddMarkupContent(11, "\r\n            Preview shows the most recent 500 messages · the export covers your full selected date range\r\n        ");
        builder.CloseElement();

        if (ShowScaleDisclosure)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "export-preview-scale-note");
            builder.AddAttribute(14, "data-testid", "export-preview-scale-note");
            // ShowScaleDisclosure guarantees _preview is non-null with pages here.
            builder.AddContent(15, _preview!.PageCount);
            builder.AddMarkupContent(16, " pages · Images at ");
            builder.AddContent(17, InheritedPercent);
            builder.AddMarkupContent(18, "% — from your chat panel setting.\r\n                ");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "export-preview-scale-reset");
            builder.AddAttribute(22, "data-testid", "export-preview-scale-reset");
            // The reset only asks the parent. The note disappears once the parent changes the
            // scale source and a later render settles.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseDefaultScaleAsync));
            builder.AddMarkupContent(24, "\r\n                    Use 100%\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildFailedPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "export-preview-error");
        builder.AddAttribute(31, "data-testid", "export-preview-error");
        builder.AddAttribute(32, "role", "alert");
        builder.AddMarkupContent(33, "<span class=\"export-preview-error-icon\" aria-hidden=\"true\">!</span>\r\n                ");
        builder.AddMarkupContent(34, "<span class=\"export-preview-error-text\">Preview failed — </span>\r\n                ");

        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "type", "button");
        builder.AddAttribute(37, "class", "export-preview-retry");
        builder.AddAttribute(38, "data-testid", "export-preview-retry");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddMarkupContent(40, "\r\n                    Retry\r\n                ");
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void BuildRenderingPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "export-preview-rendering");
        builder.AddAttribute(43, "data-testid", "export-preview-rendering");
        builder.AddMarkupContent(44, "<div class=\"export-preview-render-bar\" role=\"progressbar\" aria-label=\"Rendering preview\" aria-valuetext=\"Rendering preview\"><div class=\"export-preview-render-bar-fill\"></div></div>\r\n                ");
        builder.AddMarkupContent(45, "<div class=\"export-preview-render-caption\" data-testid=\"export-preview-render-caption\">\r\n                    Rendering preview…\r\n                </div>\r\n                ");
        builder.AddMarkupContent(46, "<div class=\"export-preview-skeleton\" aria-hidden=\"true\" data-testid=\"export-preview-skeleton\"><div class=\"export-preview-skeleton-line export-preview-skeleton-line--wide\"></div>\r\n                    <div class=\"export-preview-skeleton-line export-preview-skeleton-line--mid\"></div>\r\n                    <div class=\"export-preview-skeleton-line export-preview-skeleton-line--narrow\"></div>\r\n                    <div class=\"export-preview-skeleton-line export-preview-skeleton-line--mid\"></div></div>");
        builder.CloseElement();
    }

    private void BuildPreviewPages(RenderTreeBuilder builder, ExportPreview preview)
    {
        var info = preview.Info;

        builder.OpenComponent<PreviewPageView>(47);
        builder.AddComponentParameter(48, nameof(PreviewPageView.Preview), preview);
        builder.AddComponentParameter(49, nameof(PreviewPageView.StageTail), StageTailFor(info));
        builder.CloseComponent();

        // A preview with pages gets its tail through StageTailFor inside PreviewPageView. Only the
        // empty case needs the explicit tail below.
        if (preview.HasPages)
        {
            return;
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "export-preview-no-pages");
        builder.AddAttribute(52, "data-testid", "export-preview-no-pages");
        builder.AddAttribute(53, "role", "status");

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "export-preview-no-pages-paper");
        builder.AddMarkupContent(56, "<p class=\"export-preview-no-pages-title\">No pages to export</p>\r\n                    ");
        builder.AddMarkupContent(57, "<p class=\"export-preview-no-pages-body\">\r\n                        Nothing in this conversation matches the selected date range and template\r\n                        settings, so there is nothing to save. Widen the date range or adjust what the\r\n                        template includes.\r\n                    </p>");

        // The action shows only when the parent both knows a newest date and handles the click.
        // Without a delegate the button would do nothing.
        if (NewestMessageDate is { } newest && ShowAllMessages.HasDelegate)
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "export-preview-no-pages-newest");
            builder.AddMarkupContent(60, "\r\n                            Newest message: ");
            // Formats with the current culture's month names. The pattern puts the day unpadded,
            // as in "3 Mar 2025".
            builder.AddContent(61, newest.ToString("d MMM yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(62, "\r\n                        ");

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "export-preview-no-pages-action");
            builder.AddAttribute(66, "data-testid", "export-preview-show-all");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllMessages));
            builder.AddMarkupContent(68, "\r\n                            Show all messages\r\n                        ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ExportStageTail>(69);
        builder.AddComponentParameter(70, nameof(ExportStageTail.Info), info);
        builder.CloseComponent();
    }

    private static void BuildExportingOverlay(RenderTreeBuilder builder)
    {
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "export-preview-exporting-overlay");
        builder.AddAttribute(74, "data-testid", "export-preview-exporting-overlay");
        builder.AddAttribute(75, "role", "status");
        builder.AddAttribute(76, "aria-live", "polite");
        builder.AddMarkupContent(77, "<div class=\"export-preview-exporting-card\"><div class=\"export-preview-exporting-caption\" data-testid=\"export-preview-exporting-caption\">\r\n                        Saving your export…\r\n                    </div>\r\n                    <div class=\"export-preview-exporting-bar\" role=\"progressbar\" aria-label=\"Saving your export\" aria-valuetext=\"Saving your export\"><div class=\"export-preview-exporting-bar-fill\"></div></div></div>");
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Optional lookups return null when the service is not registered. All later uses
        // null-check these fields.
        _captureReadiness = ServiceProvider.GetService<ICaptureReadinessSignal>();
        _imageScale = ServiceProvider.GetService<IImageScaleService>();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Equals relies on the request type's own equality. With a record, a parent rebuilding an
        // identical request does not trigger a re-render. A null request keeps whatever was last
        // shown.
        if (Request is null || Equals(Request, _fetchedRequest))
        {
            return;
        }

        // A new request starts a new render - the Export button becomes
        // available again only once this render settles (has-pages raised below).
        _fetchedRequest = Request;
        // Clearing the published value forces the next settle to raise HasPagesChanged even if the
        // result matches the previous request's.
        _publishedHasPages = null;

        // A new request is a new render. Clear the readiness latch from the
        // prior render before the preview swaps to the rendering tolerance state,
        // so the capture journey never sees a stale ready latch across an
        // in-place range/template edit.
        if (_captureReadiness != null)
        {
            // ConfigureAwait(true) keeps the continuation on the renderer's context. The
            // RefreshAsync that follows calls StateHasChanged, which must run there.
            await _captureReadiness.ResetAsync().ConfigureAwait(true);
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Re-renders the export preview. Coalesces rapid requests (an image-scale
    /// drag) and renders the newest one after the in-flight render.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Request is null)
        {
            return;
        }

        // The reloader is created lazily and reused, so every refresh shares one coalescing queue
        // and overlapping requests do not render in parallel.
        _refresher ??= new CoalescingReloader(RenderOnceAsync);
        // Each caller opens its own load scope. Readiness is disposed only when that caller's
        // coalesced render has finished.
        using (_captureReadiness?.BeginLoad())
        {
            // Coalesced renders (image-scale drags) stay inside the load scope so
            // capture-readiness never flips to ready mid-coalescing.
            await _refresher.RequestAsync();
        }
    }

    private async Task RenderOnceAsync()
    {
        if (Request is null)
        {
            return;
        }

        // State is raised before the await so the rendering pane and "rendering" state attribute
        // appear before the fetch starts.
        _loading = true;
        _error = false;
        StateHasChanged();
        await PublishRenderingAsync();

        try
        {
            // Request is read at call time. A coalesced rerun picks up the newest parameters
            // rather than the ones that queued it.
            _preview = await ExportClient.GetPreviewAsync(Request);
        }
        catch (Exception)
        {
            // The pane shows the failed state with a retry action.
            _error = true;
            _preview = null;
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }

        // Rendering is published false only after the finally has rendered the result. The parent
        // never sees "settled" before the new pane is on screen.
        await PublishRenderingAsync();
        await PublishHasPagesAsync();
    }

    /// <summary>
    /// Publishes <see cref="RenderingChanged"/> only on a change, so repeated
    /// settles (including one the parent echoes back as a parameter change)
    /// do not loop.
    /// </summary>
    private async Task PublishRenderingAsync()
    {
        // Starts as null, so the first publish always fires, whether loading is true or false.
        if (_publishedRendering == _loading)
        {
            return;
        }

        _publishedRendering = _loading;
        if (RenderingChanged.HasDelegate)
        {
            await RenderingChanged.InvokeAsync(_loading);
        }
    }

    /// <summary>
    /// Publishes <see cref="HasPagesChanged"/> only on a change, mirroring
    /// <see cref="PublishRenderingAsync"/>: equal settles and a settle echoed
    /// back as a parameter do not loop.
    /// </summary>
    private async Task PublishHasPagesAsync()
    {
        var hasPages = HasPages;
        if (_publishedHasPages == hasPages)
        {
            return;
        }

        _publishedHasPages = hasPages;
        // Unlike RenderingChanged there is no HasDelegate check. InvokeAsync on an unset callback
        // completes without doing anything, so the published value is still latched.
        await HasPagesChanged.InvokeAsync(hasPages);
    }
}
