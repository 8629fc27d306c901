/*
 * Blazor component that builds its markup by hand: one slot per page of an export preview showing
 * an image with link hotspots, a failure alert or a placeholder, followed by Previous/Next buttons
 * and a "Page X of Y" counter. When a preview with a new id arrives, fresh slots are built and
 * handed to a PreviewPageLoader, whose callback re-renders the component through its dispatcher.
 * After the first render with pages, a JS module is imported and initialised with a .NET
 * reference, so it can report the page in view through OnFocusedPageChanged; the buttons ask it to
 * scroll. CurrentPage is shared by the buttons, that JS callback and preview changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Renders every page of an export preview, loading page images as they arrive.
/// </summary>
public class PreviewPageView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Id of the preview whose slots are built, compared ordinally; it is reset to null when the
    /// preview is cleared, so the same id arriving again is loaded afresh.
    /// </summary>
    private string? _loadedPreviewId;
    /// <summary>
    /// Created on the first preview with pages and reused for every later one.
    /// </summary>
    private PreviewPageLoader? _loader;
    /// <summary>
    /// Imported at most once, because later starts reuse it; it is released only in DisposeAsync.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Result of the module's init; null while the pager is stopped or after a failed init, which
    /// turns scroll and reset calls into no-ops.
    /// </summary>
    private IJSObjectReference? _handle;
    /// <summary>
    /// Lets the JS pager call OnFocusedPageChanged; it is created once and disposed only with the
    /// component.
    /// </summary>
    private DotNetObjectReference<PreviewPageView>? _selfRef;
    /// <summary>
    /// Set before the start attempt, so a failed init is not retried on every render; cleared when
    /// pages disappear so the next preview starts the pager again.
    /// </summary>
    private bool _pagerStarted;
    /// <summary>
    /// The same array instance is passed to the loader, so each render reads whatever progress the
    /// loader has written into the slots.
    /// </summary>
    private IReadOnlyList<PreviewPageSlot> _slots = Array.Empty<PreviewPageSlot>();

    /// <summary>Gets the 1-based page currently scrolled into view.</summary>
    public int CurrentPage { get; private set; } = 1;

    [Parameter]
    public ExportPreview? Preview { get; set; }

    /// <summary>
    /// Content rendered after the preview pages inside the same scrolling
    /// container, so the document and its controls share one panel.
    /// </summary>
    [Parameter]
    public RenderFragment? StageTail { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    [Inject]
    private IExportClient ExportClient { get; set; } = null!;

    private bool CanGoPrevious => CurrentPage > 1;

    /// <summary>
    /// Both bounds come from the preview: with PageCount 3, Next is disabled on page 3 and Previous
    /// on page 1.
    /// </summary>
    private bool CanGoNext => Preview is not null && CurrentPage < Preview.PageCount;

    /// <summary>
    /// Sequence numbers are fixed literals, so the loop reuses the same numbers for every slot and
    /// Blazor diffs elements by their position in the code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var preview = Preview;
        if (preview is null || !preview.HasPages)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-preview-page");
        builder.AddAttribute(2, "data-testid", "export-preview-page");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "export-preview-pages");
        builder.AddAttribute(5, "data-testid", "export-preview-pages");
        // Mirrors CurrentPage into the DOM so the JS side can see which page the counter points
        // at.
        builder.AddAttribute(6, "data-focused-page", CurrentPage);
        foreach (var slot in _slots)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "export-preview-page-slot");
            builder.AddAttribute(9, "data-testid", "export-preview-page-slot");
            builder.AddAttribute(10, "data-page", slot.PageNumber);

            // Non-empty Data always wins and shows the image, whatever the State; only an empty
            // slot in the Failed state shows the alert, and every other slot shows a placeholder.
            var data = slot.Data;
            if (!string.IsNullOrEmpty(data))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "export-preview-page-canvas");
                builder.OpenElement(13, "img");
                builder.AddAttribute(14, "class", "export-preview-page-image");
                builder.AddAttribute(15, "data-testid", "export-preview-page-image");
                builder.AddAttribute(16, "src", data);
                builder.AddAttribute(17, "alt", PageAltText(slot, preview));
                builder.CloseElement();
                // Each hotspot is an empty anchor placed over the image by percentage offsets;
                // noopener and noreferrer keep the new tab from getting an opener reference or a
                // referrer.
                foreach (var hotspot in slot.Hotspots)
                {
                    builder.OpenElement(18, "a");
                    builder.AddAttribute(19, "class", "export-preview-page-link");
                    builder.AddAttribute(20, "data-testid", "export-preview-page-link");
                    builder.AddAttribute(21, "href", hotspot.Href);
                    builder.AddAttribute(22, "target", "_blank");
                    builder.AddAttribute(23, "rel", "noopener noreferrer");
                    builder.AddAttribute(24, "style", HotspotStyle(hotspot));
                    builder.AddAttribute(25, "aria-label", HotspotLabel(hotspot));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (slot.State == PreviewPageState.Failed)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "export-preview-page-error");
                builder.AddAttribute(28, "data-testid", "export-preview-page-error");
                builder.AddAttribute(29, "role", "alert");
                builder.AddContent(30, "This page could not be rendered.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "export-preview-page-placeholder");
                builder.AddAttribute(33, "data-testid", "export-preview-page-placeholder");
                // Placeholders are hidden from screen readers, so empty boxes are not announced
                // while pages load.
                builder.AddAttribute(34, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        // StageTail goes inside the scrolling pages container, after the last slot.
        builder.AddContent(35, StageTail);
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "export-preview-page-nav");

        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "type", "button");
        builder.AddAttribute(41, "class", "export-preview-page-step");
        builder.AddAttribute(42, "data-testid", "export-preview-prev-page");
        // A false value makes Blazor omit the disabled attribute entirely.
        builder.AddAttribute(43, "disabled", !CanGoPrevious);
        builder.AddAttribute(44, "aria-label", "Previous page");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPageAsync));
        builder.AddContent(46, "‹");
        builder.CloseElement();

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "export-preview-pager");
        builder.AddAttribute(50, "data-testid", "export-preview-pager");
        // A polite live region announces "Page X of Y" whenever CurrentPage changes.
        builder.AddAttribute(51, "aria-live", "polite");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "data-testid", "export-preview-pager-live");
        builder.AddContent(54, "Page ");
        builder.AddContent(55, CurrentPage);
        builder.AddContent(56, " of ");
        builder.AddContent(57, preview.PageCount);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "class", "export-preview-page-step");
        builder.AddAttribute(62, "data-testid", "export-preview-next-page");
        builder.AddAttribute(63, "disabled", !CanGoNext);
        builder.AddAttribute(64, "aria-label", "Next page");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPageAsync));
        builder.AddContent(66, "›");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        var preview = Preview;
        if (preview is null || !preview.HasPages)
        {
            // No preview yet: drop any pages instead of pretending a page exists.
            _loader?.Cancel();
            _slots = Array.Empty<PreviewPageSlot>();
            _loadedPreviewId = null;
            return;
        }

        // Re-setting the same preview keeps the loaded images and CurrentPage instead of
        // restarting the load.
        if (string.Equals(_loadedPreviewId, preview.PreviewId, StringComparison.Ordinal))
        {
            return;
        }

        _loadedPreviewId = preview.PreviewId;
        CurrentPage = 1;
        // One slot per page, numbered from 1: PageCount 3 gives slots 1, 2 and 3.
        var slots = new PreviewPageSlot[preview.PageCount];
        for (var index = 0; index < slots.Length; index++)
        {
            slots[index] = new PreviewPageSlot(index + 1);
        }
        _slots = slots;

        // Renders the placeholders right away, so the pages container exists before the loader
        // finishes its first await.
        StateHasChanged();

        _loader ??= new PreviewPageLoader(
            ExportClient,
            () => InvokeAsync(StateHasChanged));

        await _loader.StartAsync(preview.PreviewId, slots);
        // On the first preview this does nothing, because the handle is only created after render;
        // on later previews it tells the running pager that the pages were replaced.
        await ResetPagerAsync();
    }

    private async Task PreviousPageAsync()
    {
        if (!CanGoPrevious)
        {
            return;
        }

        // CurrentPage changes even when scrolling is unavailable or fails, and the event callback
        // re-renders the component afterwards.
        CurrentPage--;
        await ScrollToFocusedPageAsync();
    }

    private async Task NextPageAsync()
    {
        if (!CanGoNext)
        {
            return;
        }

        CurrentPage++;
        await ScrollToFocusedPageAsync();
    }

    /// <summary>
    /// Receives the viewport-derived focused page from the JS pager. This is the
    /// sole scroll-driven update to <see cref="CurrentPage"/> — Previous/Next and
    /// preview changes are the other owners.
    /// </summary>
    [JSInvokable]
    public async Task OnFocusedPageChanged(int page)
    {
        var preview = Preview;
        // Pages outside 1..PageCount are ignored; with PageCount 5, a report of page 6 or 0
        // changes nothing, and an unchanged page skips the render.
        if (preview is null || !preview.HasPages || page < 1 || page > preview.PageCount || page == CurrentPage)
        {
            return;
        }

        CurrentPage = page;
        // Called from JS interop, so the render is marshalled onto the component's dispatcher.
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var preview = Preview;
        // The early return means starting and stopping never happen in the same render pass.
        if (preview is not null && preview.HasPages && !_pagerStarted)
        {
            // JS interop is never valid from component setup, only after render —
            // and the pager container is only rendered once pages exist.
            _pagerStarted = true;
            await StartPagerAsync();

            return;
        }

        preview = Preview;
        if (preview is null || !preview.HasPages)
        {
            if (_pagerStarted)
            {
                _pagerStarted = false;
                await StopPagerAsync();
            }
        }
    }

    private async Task StartPagerAsync()
    {
        try
        {
            _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./js/weltavio-preview-pager.js");
            _selfRef ??= DotNetObjectReference.Create(this);
            // The selectors match the data-testid values written in BuildRenderTree, so renaming
            // one requires renaming the other.
            _handle = await _module.InvokeAsync<IJSObjectReference>(
                "init",
                _selfRef,
                "[data-testid='export-preview-pages']",
                "[data-testid='export-preview-page-slot']");
        }
        catch (Exception)
        {
            // The pager observer is progressive enhancement: Previous/Next still
            // drive CurrentPage without it, so a failed import/init must not break
            // preview delivery or navigation.
        }
    }

    private async Task ScrollToFocusedPageAsync()
    {
        if (_handle is null)
        {
            return;
        }

        try
        {
            await _handle.InvokeVoidAsync("scrollToPage", CurrentPage);
        }
        catch (Exception)
        {
            // Scroll is presentation-only; a disconnected/failed observer must not
            // fail the CurrentPage navigation it accompanies.
        }
    }

    private async Task ResetPagerAsync()
    {
        if (_handle is null)
        {
            return;
        }

        try
        {
            await _handle.InvokeVoidAsync("reset");
        }
        catch (Exception)
        {
            // Same posture as ScrollToFocusedPageAsync: presentation-only, and a
            // disconnected observer must not fail a preview replacement.
        }
    }

    private async Task StopPagerAsync()
    {
        // The JS side is asked to dispose its observer first; any failure is swallowed, so the
        // reference is still released below.
        if (_handle is not null)
        {
            try
            {
                await _handle.InvokeVoidAsync("dispose");
            }
            catch (Exception)
            {
            }
        }

        await SafeDisposeAsync(_handle);
        // Nulling the handle makes later scroll and reset calls return early.
        _handle = null;
    }

    private static string PageAltText(PreviewPageSlot slot, ExportPreview preview)
    {
        return $"Preview page {slot.PageNumber} of {preview.PageCount}";
    }

    private static string HotspotStyle(PreviewLinkHotspot hotspot)
    {
        // Invariant culture keeps "." as the decimal separator in CSS under any user culture;
        // "0.###" gives at most three decimals, so 12.34567 becomes "12.346" and 50 becomes "50".
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"left:{hotspot.LeftPercent:0.###}%;top:{hotspot.TopPercent:0.###}%;" +
            $"width:{hotspot.WidthPercent:0.###}%;height:{hotspot.HeightPercent:0.###}%");
    }

    private static string HotspotLabel(PreviewLinkHotspot hotspot)
    {
        // Only the text after the last slash is shown: "docs/a.pdf" gives "a.pdf", and a target
        // with no slash gives -1, so Substring(0) keeps the whole target.
        var slash = hotspot.Target.LastIndexOf('/');
        return "Open attachment " + hotspot.Target.Substring(slash + 1);
    }

    /// <summary>
    /// Teardown order: the loader is disposed, the pager is stopped, the module is released, and
    /// the .NET reference is disposed last; the fields are nulled as each is released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _loader?.Dispose();
        await StopPagerAsync();
        await SafeDisposeAsync(_module);
        _module = null;
        _selfRef?.Dispose();
        _selfRef = null;
    }

    private static async ValueTask SafeDisposeAsync(IJSObjectReference? reference)
    {
        // A null reference is skipped, so disposal works when the pager or module was never
        // created.
        if (reference is null)
        {
            return;
        }

        try
        {
            await reference.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Expected when the circuit is already closed.
        }
        catch (Exception)
        {
            // Module disposal is teardown cleanup; a runtime that refuses it must
            // not turn component disposal into a user-visible failure.
        }
    }
}
