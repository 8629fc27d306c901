/*
 * Runs the export screen as a hand-built Blazor render tree with four parts: a stage holding the
 * context header, template notices, live preview and action bar; a flyout panel hosting the
 * template and scope controls; a rail of cells; and a delete confirmation dialog. The component
 * owns the working template copy, the date range, the output mode and the run state, and passes
 * them down as parameters, while child callbacks write back into its fields. OnInitialized
 * subscribes to entitlement and image-scale events, and Dispose unsubscribes from both.
 * OnInitializedAsync and OnParametersSetAsync both choose which template to open, and a requested
 * template takes precedence over the default. Preview and export requests are both built from the
 * current fields by BuildRequest.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Components.Export.Inspector;
using WeltaVio.App.Client.Components.Export.Rail;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Entitlement;
using WeltaVio.App.Client.Services.Export;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The Export panel — a Print&#160;Shop.
///
/// The scope/template/output controls collapse to a left rail of icon
/// cells, keeping every setting one click away while the preview owns the
/// window. A cell opens a panel holding the familiar controls.
///
/// The middle column holds the auto-refreshing preview, the template
/// error and substitution notices, and the bottom action bar with the
/// "Range exported" statement.
/// </summary>
public class PrintShop : ComponentBase, IDisposable
{
    /// <summary>
    /// Working copy of the selected template. Rail edits change this object and the dirty tracker
    /// compares it against its captured baseline. While it is null, no preview, action bar or panel
    /// content is rendered.
    /// </summary>
    private ExportTemplate? _template;
    /// <summary>
    /// Fetched once at initialization, cleared when the default template is deleted, and set by
    /// SetAsDefaultAsync. IsCurrentlyDefault compares against it.
    /// </summary>
    private Guid? _defaultTemplateId;
    private bool _isNaming;
    private bool _confirmingDelete;
    private string? _templateError;
    private string? _templateSubstituted;
    /// <summary>
    /// Remembers the last opened cell even after the panel closes, so focus can return to that
    /// cell's row.
    /// </summary>
    private ExportRailCell _openCell;
    private bool _panelOpen;
    /// <summary>
    /// Ensures SeedOpeningRange applies the entitlement-based default range at most once, so later
    /// entitlement events never overwrite a range the user has chosen.
    /// </summary>
    private bool _openingRangeSeeded;
    private ExportOutputMode _outputMode;
    /// <summary>
    /// Start date the picker reports as requested. IsRangeClamped prefers it over _from, and a
    /// successfully resolved preset clears it.
    /// </summary>
    private DateTime? _requestedCustomFrom;
    private LivePreview? _livePreview;
    private TemplateGallery? _gallery;
    private ExportJobHandle? _handle;
    private bool _running;
    private string? _runError;
    /// <summary>
    /// Gates the Run and Save actions. It is false until the preview reports pages for the current
    /// template.
    /// </summary>
    private bool _previewHasPages;
    /// <summary>
    /// Null means the preview has not yet reported on the current template, and IsSavePending stays
    /// true until it does.
    /// </summary>
    private bool? _previewVerdict;
    private bool _previewRendering;
    private IImageScaleService? _imageScale;
    /// <summary>
    /// The last InitialTemplateId applied. It stops repeated parameter sets with the same id from
    /// reselecting, and it tells OnInitializedAsync not to overwrite that choice.
    /// </summary>
    private string? _appliedInitialTemplateId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames across renders. A
        // new frame needs a number not used elsewhere in this builder.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-print-shop");
        builder.AddAttribute(2, "data-testid", "export-print-shop");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        // Propagation of keydown stops only while the panel is open, so the Escape that closes the
        // panel does not also reach ancestors. When the panel is closed, keys bubble normally.
        builder.AddEventStopPropagationAttribute(4, "onkeydown", IsPanelOpen);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "export-print-shop-body");

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "export-stage");
        builder.AddAttribute(9, "data-testid", "export-stage");
        builder.AddAttribute(10, "data-zoom-target", "export-stage");

        builder.OpenComponent<ExportStageContext>(11);
        builder.AddComponentParameter(12, "ChatName", ChatName);
        builder.AddComponentParameter(13, "TemplateName", _template?.Name);
        builder.AddComponentParameter(14, "From", _from);
        builder.AddComponentParameter(15, "To", _to);
        builder.AddComponentParameter(16, "IsClamped", IsRangeClamped);
        builder.AddComponentParameter(17, "OnBack", EventCallback.Factory.Create(this, OnCloseRequested));
        builder.CloseComponent();

        if (!string.IsNullOrEmpty(_templateError))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "export-template-error");
            builder.AddAttribute(20, "data-testid", "export-template-error");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, _templateError);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_templateSubstituted))
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "export-template-substituted");
            builder.AddAttribute(25, "data-testid", "export-template-substituted");
            builder.AddAttribute(26, "role", "status");
            builder.AddContent(27, _templateSubstituted);
            builder.CloseElement();
        }

        // The preview, the action bar and the failure list all need a template. Before resolution
        // finishes, the stage shows only the context header and any notices.
        if (_template is not null)
        {
            builder.OpenComponent<LivePreview>(28);
            // BuildRequest runs on every render, so the preview always receives the current range,
            // output mode and a fresh template snapshot.
            builder.AddComponentParameter(29, "Request", BuildRequest());
            builder.AddComponentParameter(30, "ExportInProgress", _running);
            builder.AddComponentParameter(31, "HasPagesChanged", EventCallback.Factory.Create<bool>(this, OnPreviewHasPagesChanged));
            builder.AddComponentParameter(32, "RenderingChanged", EventCallback.Factory.Create<bool>(this, OnPreviewRenderingChanged));
            builder.AddComponentParameter(33, "NewestMessageDate", LastMessageDate);
            builder.AddComponentParameter(34, "ShowAllMessages", EventCallback.Factory.Create(this, ShowAllMessagesAsync));
            // The template inherits the scale when it has none of its own. ResolveImageScale then
            // fills the request's copy from the scale service.
            builder.AddComponentParameter(35, "ImageScaleIsInherited", _template.ImageScale is null);
            builder.AddComponentParameter(36, "UseDefaultImageScale", EventCallback.Factory.Create(this, UseDefaultImageScaleAsync));
            // The captured reference lets RefreshPreviewAsync call into the preview. It stays null
            // until the preview has rendered once.
            builder.AddComponentReferenceCapture(37, value => _livePreview = (LivePreview)value);
            builder.CloseComponent();

            builder.OpenComponent<ExportActionBar>(38);
            builder.AddComponentParameter(39, "Handle", _handle);
            builder.AddComponentParameter(40, "IsRunning", _running);
            // Run stays blocked until the preview has reported at least one page for the current
            // request.
            builder.AddComponentParameter(41, "IsActionBlocked", !_previewHasPages);
            builder.AddComponentParameter(42, "ErrorMessage", _runError);
            builder.AddComponentParameter(43, "RangeStatement", RangeStatement);
            builder.AddComponentParameter(44, "OnRun", EventCallback.Factory.Create(this, RunExportAsync));
            builder.CloseComponent();

            // _failures holds the last completed export's failures. It starts as an empty array,
            // so Count is safe here.
            if (_failures.Count > 0)
            {
                builder.OpenComponent<ExportProgress>(45);
                builder.AddComponentParameter(46, "Failures", _failures);
                builder.AddComponentParameter(47, "ShowStateBand", false);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n\r\n        ");

        builder.OpenElement(49, "div");
        // The panel container is always rendered; only the modifier class and its content depend
        // on IsPanelOpen. For example, when closed the class reads "export-rail-panel " with an
        // empty suffix.
        builder.AddAttribute(50, "class", "export-rail-panel " + (IsPanelOpen ? "export-rail-panel--open" : string.Empty));
        builder.AddAttribute(51, "data-testid", "export-print-shop-panel");
        builder.AddAttribute(52, "data-panel", "export-rail-panel");

        // Copied into a local so the null check and the parameter use the same reference.
        var template = _template;
        if (template is not null && IsPanelOpen)
        {
            builder.OpenComponent<ExportRailPanel>(53);
            builder.AddComponentParameter(54, "Template", template);
            builder.AddComponentParameter(55, "TemplateChanged", EventCallback.Factory.Create(this, OnTemplateEdited));
            builder.AddComponentParameter(56, "OpenCell", _openCell);
            builder.AddComponentParameter(57, "MessagesSummary", ScopeSummary);
            builder.AddComponentParameter(58, "LepLockedOverride", (bool?)LegalPackLocked);
            // Passed as RenderFragment properties. Each access builds a fresh delegate that reads
            // the fields when ExportRailPanel renders it.
            builder.AddComponentParameter(59, "TemplatePanel", RenderTemplatePanel);
            builder.AddComponentParameter(60, "ScopePanel", RenderScopePanel);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n\r\n        ");

        builder.OpenComponent<ExportRail>(62);
        builder.AddComponentParameter(63, "OpenCell", _openCell);
        builder.AddComponentParameter(64, "IsPanelOpen", IsPanelOpen);
        builder.AddComponentParameter(65, "CellClicked", EventCallback.Factory.Create<ExportRailCell>(this, OnRailCellClicked));
        builder.AddComponentParameter(66, "Template", _template);
        builder.AddComponentParameter(67, "Baseline", _dirty.BaselineForComparison);
        builder.AddComponentParameter(68, "IsDirty", _dirty.IsDirty);
        // Save is disabled with no template, before the preview reports pages, or during a run.
        builder.AddComponentParameter(69, "IsSaveDisabled", _template is null || !_previewHasPages || _running);
        builder.AddComponentParameter(70, "IsSavePending", IsSavePending);
        builder.AddComponentParameter(71, "IsRefreshPending", _previewRendering);
        builder.AddComponentParameter(72, "OnRefresh", EventCallback.Factory.Create(this, RefreshPreviewAsync));
        // The rail's Save is wired to RunExportAsync, the same handler as the action bar's Run.
        builder.AddComponentParameter(73, "OnSave", EventCallback.Factory.Create(this, RunExportAsync));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(74, "\r\n\r\n    ");

        // The dialog is always in the tree; _confirmingDelete alone decides whether it shows.
        builder.OpenComponent<ConfirmDialog>(75);
        builder.AddComponentParameter(76, "IsOpen", _confirmingDelete);
        builder.AddComponentParameter(77, "Title", "Delete this template?");
        builder.AddComponentParameter(78, "Message", DeleteConfirmMessage);
        builder.AddComponentParameter(79, "ConfirmLabel", "Delete template");
        builder.AddComponentParameter(80, "CancelLabel", "Keep it");
        builder.AddComponentParameter(81, "IsDestructive", true);
        builder.AddComponentParameter(82, "OnConfirmed", EventCallback.Factory.Create(this, ConfirmDeleteTemplateAsync));
        // Cancelling only clears the flag and leaves the template untouched.
        builder.AddComponentParameter(83, "OnCancelled", EventCallback.Factory.Create(this, () => { _confirmingDelete = false; }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>Display name of the open conversation, shown on the export stage.</summary>
    [Parameter]
    public string? ChatName { get; set; }

    /// <summary>Newest message the open chat holds, or null when empty.</summary>
    [Parameter]
    public DateTime? LastMessageDate { get; set; }

    /// <summary>ID of the view this export session belongs to.</summary>
    [Parameter]
    public string? ViewId { get; set; }

    /// <summary>
    /// The saved template to open, as the template's <see cref="ExportTemplate.Id"/> string.
    /// Null or empty selects the caller's default.
    /// </summary>
    [Parameter]
    public string? InitialTemplateId { get; set; }

    /// <summary>Raised when the user backs out of the export stage.</summary>
    [Parameter]
    public EventCallback OnCloseRequested { get; set; }

    // ------------------------------------------------------------------
    // Print Shop panel state.
    // ------------------------------------------------------------------

    private bool IsPanelOpen => _panelOpen;

    /// <summary>
    /// One rail cell per panel state: a click opens that cell's flyout, a
    /// second click on the open cell collapses it ("click-again-to-collapse"),
    /// a click on another cell switches — one flyout open at a time.
    /// </summary>
    private async Task OnRailCellClicked(ExportRailCell cell)
    {
        // A second click on the cell that is already open collapses the panel instead of reopening
        // it.
        if (_panelOpen && cell == _openCell)
        {
            await ClosePanelAsync(cell);
            return;
        }

        // This covers both opening from closed and switching cells; one flag plus one cell means
        // only one flyout can be open.
        _openCell = cell;
        _panelOpen = true;
    }

    /// <summary>
    /// Collapses the panel and hands focus back to the cell that opened it.
    /// </summary>
    private async Task ClosePanelAsync(ExportRailCell cell)
    {
        // The panel closes before the interop call, so a failed or disconnected JS call still
        // leaves it closed.
        _panelOpen = false;

        try
        {
            // Focus returns to the clicked cell's row, located through the test id that
            // ExportRailCells gives for that cell.
            await Js.InvokeVoidAsync(
                "weltavioFocus.byTestId",
                ExportRailCells.For(cell).RowTestId);
        }
        catch (Exception)
        {
            // Focus is best effort — the panel state was already set.
        }
    }

    /// <summary>
    /// Escape dismisses the panel and returns focus to its cell.
    /// </summary>
    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Other keys, and Escape while nothing is open, fall through untouched.
        if (e.Key != "Escape" || !_panelOpen)
        {
            return;
        }

        await ClosePanelAsync(_openCell);
    }

    /// <summary>
    /// Records a template error and opens the Template panel.
    /// </summary>
    private void RaiseTemplateError(string message)
    {
        // Opening the Template cell puts the error next to the controls that caused it.
        // OnTemplateSelected clears the error.
        _templateError = message;
        _openCell = ExportRailCell.Template;
        _panelOpen = true;
    }

    private void RaiseTemplateSubstituted(string resolvedName)
    {
        // Shown as a status notice instead of an alert. It is cleared on the next template
        // selection.
        _templateSubstituted = $"That template was deleted — showing {resolvedName}";
        _openCell = ExportRailCell.Template;
        _panelOpen = true;
    }

    // ------------------------------------------------------------------
    // Per-cell panel bodies, hosted by the rail panel.
    // ------------------------------------------------------------------

    private RenderFragment RenderTemplatePanel => builder2 =>
    {
        builder2.AddMarkupContent(84, "\r\n        ");
        builder2.OpenComponent<TemplateGallery>(85);
        // The gallery highlights by id string, matching SelectedTemplateId.
        builder2.AddComponentParameter(86, "SelectedTemplateId", SelectedTemplateId);
        builder2.AddComponentParameter(87, "TemplateSelected", EventCallback.Factory.Create<ExportTemplate>(this, OnTemplateSelected));
        builder2.AddComponentParameter(88, "ActiveTemplate", _template);
        builder2.AddComponentParameter(89, "IsDirty", _dirty.IsDirty);
        builder2.AddComponentParameter(90, "OnSave", EventCallback.Factory.Create(this, SaveChangesAsync));
        builder2.AddComponentParameter(91, "OnSaveAsNew", EventCallback.Factory.Create(this, BeginSaveAsNew));
        builder2.AddComponentParameter(92, "OnUndoChanges", EventCallback.Factory.Create(this, UndoChangesAsync));
        // The gallery reference supplies TemplateNames for seeding the save-as name and
        // ReloadAsync after saves and deletes. It is null until the Template panel has rendered.
        builder2.AddComponentReferenceCapture(93, value => _gallery = (TemplateGallery)value);
        builder2.CloseComponent();

        var template = _template;
        // Template actions need a template, while the gallery renders either way so one can be
        // chosen.
        if (template is not null)
        {
            builder2.OpenComponent<TemplateActions>(94);
            builder2.AddComponentParameter(95, "Template", template);
            builder2.AddComponentParameter(96, "IsDirty", _dirty.IsDirty);
            builder2.AddComponentParameter(97, "IsCurrentlyDefault", IsCurrentlyDefault);
            builder2.AddComponentParameter(98, "IsNaming", _isNaming);
            builder2.AddComponentParameter(99, "NewTemplateName", _newTemplateName);
            builder2.AddComponentParameter(100, "NewTemplateNameChanged", EventCallback.Factory.Create<string>(this, OnNewTemplateNameChanged));
            builder2.AddComponentParameter(101, "OnSave", EventCallback.Factory.Create(this, SaveChangesAsync));
            builder2.AddComponentParameter(102, "OnSaveAsNew", EventCallback.Factory.Create(this, BeginSaveAsNew));
            builder2.AddComponentParameter(103, "OnConfirmSaveAsNew", EventCallback.Factory.Create(this, ConfirmSaveAsNewAsync));
            builder2.AddComponentParameter(104, "OnCancelSaveAsNew", EventCallback.Factory.Create(this, CancelSaveAsNew));
            builder2.AddComponentParameter(105, "OnUndoChanges", EventCallback.Factory.Create(this, UndoChangesAsync));
            builder2.AddComponentParameter(106, "OnDelete", EventCallback.Factory.Create(this, BeginDeleteTemplate));
            builder2.AddComponentParameter(107, "OnSetAsDefault", EventCallback.Factory.Create(this, SetAsDefaultAsync));
            builder2.CloseComponent();
        }
    };

    private RenderFragment RenderScopePanel => builder2 =>
    {
        builder2.AddMarkupContent(108, "\r\n        ");
        // Range edits flow back through OnFromChanged, OnToChanged and OnPresetChanged, each of
        // which refreshes the preview.
        builder2.OpenComponent<DateRangePicker>(109);
        builder2.AddComponentParameter(110, "From", _from);
        builder2.AddComponentParameter(111, "FromChanged", EventCallback.Factory.Create<DateTime?>(this, OnFromChanged));
        builder2.AddComponentParameter(112, "To", _to);
        builder2.AddComponentParameter(113, "ToChanged", EventCallback.Factory.Create<DateTime?>(this, OnToChanged));
        builder2.AddComponentParameter(114, "Preset", _preset);
        builder2.AddComponentParameter(115, "PresetChanged", EventCallback.Factory.Create<DateRangePreset>(this, OnPresetChanged));
        // The requested start only updates the clamp check and triggers no preview refresh.
        builder2.AddComponentParameter(116, "RequestedFromChanged", EventCallback.Factory.Create<DateTime?>(this, OnRequestedFromChanged));
        builder2.AddComponentParameter(117, "ChatId", ChatId);
        builder2.CloseComponent();

        builder2.AddMarkupContent(118, "\r\n        ");
        // A mode change refreshes nothing directly; the next render passes a request with the new
        // mode.
        builder2.OpenComponent<OutputModePicker>(119);
        builder2.AddComponentParameter(120, "Mode", _outputMode);
        builder2.AddComponentParameter(121, "ModeChanged", EventCallback.Factory.Create<ExportOutputMode>(this, OnOutputModeChanged));
        builder2.CloseComponent();
        builder2.AddMarkupContent(122, "\r\n\r\n    ");
    };

    // ------------------------------------------------------------------
    // Date range — honest defaults, entitlement-aware.
    // ------------------------------------------------------------------

    private DateRangePreset _preset = DateRangePreset.Last7Days;
    /// <summary>
    /// Field initializers use DefaultBounds, the window-less last-seven-days range, until
    /// SeedOpeningRange replaces it once entitlements load.
    /// </summary>
    private DateTime? _from = DefaultBounds.Item1;
    private DateTime? _to = DefaultBounds.Item2;
    private IReadOnlyList<RenderFailure> _failures = Array.Empty<RenderFailure>();
    /// <summary>
    /// Holds the baseline that the dirty flag, Undo and the rail's comparison all use.
    /// </summary>
    private readonly TemplateDirtyTracker _dirty = new();
    private string _newTemplateName = string.Empty;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    [Inject]
    private IEntitlementService Entitlement { get; set; } = default!;

    [Inject]
    private IExportClient ExportClient { get; set; } = default!;

    [Parameter, EditorRequired]
    public string DeviceUdid { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public string ChatId { get; set; } = string.Empty;

    /// <summary>
    /// Seeds the opening range once the entitlement snapshot has loaded:
    /// the default preset for the chat's newest message, resolved against
    /// the tier's export window.
    /// </summary>
    private void SeedOpeningRange()
    {
        // Called from both OnParametersSetAsync and OnEntitlementChanged. Whichever first sees a
        // loaded snapshot does the seeding.
        if (_openingRangeSeeded || !Entitlement.SnapshotLoaded)
        {
            return;
        }

        // The flag is set first, so no later call can reseed.
        _openingRangeSeeded = true;
        _preset = DateRangePresets.DefaultFor(LastMessageDate);
        // The bool result is ignored. C# requires out arguments to be assigned, so _from and _to
        // take whatever TryResolve writes either way.
        DateRangePresets.TryResolve(_preset, Entitlement.ExportWindowDays, out _from, out _to);
    }

    /// <summary>The fixed last-seven-days range used before the entitlement snapshot has loaded.</summary>
    private static (DateTime? From, DateTime? To) DefaultBounds
    {
        get
        {
            // This overload takes no window days, so the range is not limited by any tier.
            DateRangePresets.TryResolve(DateRangePreset.Last7Days, out var from, out var to);
            return (from, to);
        }
    }

    /// <summary>
    /// Whether the resolved range exceeds the tier's export window.
    /// </summary>
    private bool IsRangeClamped =>
        DateRangeRequest.IsClamped(_preset, _requestedCustomFrom ?? _from, Entitlement.ExportWindowDays);

    /// <summary>
    /// The range statement shown in the action bar, including whether the
    /// range was clamped to the tier's export window.
    /// </summary>
    private string RangeStatement => ExportRangeStatement.Format(_outputMode, _preset, IsRangeClamped, Entitlement.ExportWindowDays);

    /// <summary>
    /// The Messages cell's sub-line — what the range and the output mode say
    /// at a glance.
    /// </summary>
    private string ScopeSummary => InspectorGroupSummaries.Scope(_preset, _outputMode, IsRangeClamped, Entitlement.ExportWindowDays);

    /// <summary>
    /// Save is pending while the preview has not yet given its verdict on
    /// the current template and no export is running.
    /// </summary>
    private bool IsSavePending =>
        _template is not null && _previewVerdict is null && !_running;

    /// <summary>
    /// Whether the legal pack features are locked for the current entitlement.
    /// </summary>
    private bool LegalPackLocked => !Entitlement.LepUnlocked;

    /// <summary>
    /// The image-scale service is optional. GetService returns null when it is not registered, and
    /// the component then skips the scale subscription.
    /// </summary>
    protected override void OnInitialized()
    {
        Entitlement.Changed += OnEntitlementChanged;
        _imageScale = ServiceProvider.GetService(typeof(IImageScaleService)) as IImageScaleService;
        if (_imageScale is not null)
        {
            _imageScale.ScaleCommitted += OnImageScaleCommitted;
        }
    }

    /// <summary>
    /// The event can arrive off the renderer's context, so work is marshalled through InvokeAsync.
    /// A rerender is needed only when the template inherits the scale, because only then does
    /// BuildRequest's snapshot change.
    /// </summary>
    private void OnImageScaleCommitted(double scale)
    {
        _ = InvokeAsync(() =>
        {
            if (_template?.ImageScale is null)
            {
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// The default id is needed both here and by any later OnParametersSetAsync resolution.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _defaultTemplateId = await ExportClient.GetDefaultTemplateIdAsync();

        // If OnParametersSetAsync already applied the requested template, it
        // wins; resolving the Default here would overwrite it once the call
        // above finally returns.
        if (_appliedInitialTemplateId is not null)
        {
            return;
        }

        // With no requested id, resolution works from the saved templates and the default id
        // alone.
        var resolution = ExportTemplateResolution.Resolve(await ExportClient.ListTemplatesAsync(), _defaultTemplateId);
        OnTemplateSelected(resolution.Template);
    }

    /// <summary>
    /// Runs on whatever context raised the event. InvokeAsync moves seeding and the explicit
    /// rerender onto the renderer, since this is not a Blazor event handler.
    /// </summary>
    private void OnEntitlementChanged()
    {
        _ = InvokeAsync(() =>
        {
            SeedOpeningRange();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Both subscriptions are removed so the services stop calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        Entitlement.Changed -= OnEntitlementChanged;

        if (_imageScale is not null)
        {
            _imageScale.ScaleCommitted -= OnImageScaleCommitted;
        }
    }

    /// <summary>
    /// The highlighted row in the template gallery: the template in use, as
    /// its <see cref="ExportTemplate.Id"/> string.
    /// </summary>
    public string? SelectedTemplateId => _template?.Id.ToString();

    protected override async Task OnParametersSetAsync()
    {
        // Own the initial range as soon as the entitlement snapshot is known.
        SeedOpeningRange();

        // The comparison is case-insensitive, so "ABC" after "abc" counts as already applied and
        // does not reselect, which would discard unsaved edits.
        if (string.IsNullOrEmpty(InitialTemplateId)
            || string.Equals(InitialTemplateId, _appliedInitialTemplateId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Recorded before the await, so an OnInitializedAsync resuming meanwhile sees it and does
        // not replace this choice.
        _appliedInitialTemplateId = InitialTemplateId;

        // _defaultTemplateId may still be null here if the initial fetch has not returned.
        var resolution = ExportTemplateResolution.Resolve(await ExportClient.ListTemplatesAsync(), _defaultTemplateId, InitialTemplateId);
        OnTemplateSelected(resolution.Template);

        // When the requested id is not found, the resolved fallback is shown along with a notice
        // naming it. A null name becomes empty text.
        if (resolution.WasRequestedTemplateMissing)
        {
            RaiseTemplateSubstituted(resolution.Template.Name ?? string.Empty);
        }
    }

    /// <summary>
    /// Selecting a template resets run results, notices, naming and the delete prompt, and captures
    /// a new dirty baseline.
    /// </summary>
    private void OnTemplateSelected(ExportTemplate template)
    {
        // Also true when no template was selected yet, since null differs from any Id.
        var templateChanged = _template?.Id != template.Id;

        // The working object is a ShallowCopy, so edits apply to the copy, not the instance passed
        // in.
        _template = template.ShallowCopy();
        _handle = null;
        _failures = Array.Empty<RenderFailure>();
        _runError = null;
        _dirty.Capture(_template);
        CancelSaveAsNew();
        _confirmingDelete = false;
        _templateError = null;
        _templateSubstituted = null;

        // The preview verdict resets only on a real id change. Reselecting the same template keeps
        // the last verdict, so Save and Run do not re-block.
        if (templateChanged)
        {
            _previewVerdict = null;
            _previewHasPages = false;
        }
    }

    /// <summary>
    /// A manual edit to either bound refreshes the preview immediately.
    /// </summary>
    private Task OnFromChanged(DateTime? value)
    {
        _from = value;
        return RefreshPreviewAsync();
    }

    private void OnRequestedFromChanged(DateTime? value)
    {
        _requestedCustomFrom = value;
    }

    private Task OnToChanged(DateTime? value)
    {
        _to = value;
        return RefreshPreviewAsync();
    }

    private Task OnPresetChanged(DateRangePreset preset)
    {
        _preset = preset;

        // The preset is resolved against the tier's window. Only on success are the bounds
        // replaced and the requested start cleared; otherwise the previous bounds stay.
        if (DateRangePresets.TryResolve(preset, Entitlement.ExportWindowDays, out var from, out var to))
        {
            _requestedCustomFrom = null;
            _from = from;
            _to = to;
        }

        return RefreshPreviewAsync();
    }

    /// <summary>
    /// Selecting the AllMessages preset goes through the normal preset path, including the window
    /// clamp.
    /// </summary>
    private Task ShowAllMessagesAsync() => OnPresetChanged(DateRangePreset.AllMessages);

    private Task OnOutputModeChanged(ExportOutputMode mode)
    {
        _outputMode = mode;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rail edits mutate _template in place, so the tracker re-evaluates the same object against
    /// its baseline.
    /// </summary>
    private void OnTemplateEdited()
    {
        _dirty.Evaluate(_template);
    }

    private bool IsCurrentlyDefault =>
        _template is not null && _defaultTemplateId == _template.Id;

    private void OnNewTemplateNameChanged(string value)
    {
        _newTemplateName = value;
    }

    /// <summary>
    /// The seeded name is chosen to avoid names the gallery already lists. Before the gallery
    /// exists, only the template's own name is considered.
    /// </summary>
    private void BeginSaveAsNew()
    {
        if (_template is null)
        {
            return;
        }

        _newTemplateName = TemplateNameSeed.NextAvailable(
            _template.Name ?? string.Empty,
            _gallery?.TemplateNames ?? Array.Empty<string>());
        _isNaming = true;
    }

    private void CancelSaveAsNew()
    {
        _isNaming = false;
        _newTemplateName = string.Empty;
    }

    private async Task SaveChangesAsync()
    {
        var template = _template;
        // Built-in templates and clean copies are not saved.
        if (template is null || template.IsBuiltIn || !_dirty.IsDirty)
        {
            return;
        }

        if (await ExportClient.UpdateTemplateAsync(template))
        {
            _templateError = null;
            // After a successful save, the saved state becomes the new baseline, so IsDirty turns
            // false and Undo returns to it.
            _dirty.Capture(template);
            await ReloadGalleryAsync();
        }
        else
        {
            RaiseTemplateError("Could not save this template. The name may already be in use or be too long.");
        }
    }

    private async Task ConfirmSaveAsNewAsync()
    {
        if (_template is null || string.IsNullOrWhiteSpace(_newTemplateName))
        {
            return;
        }

        // The copy is unmarked as built-in, so saving a built-in under a new name gives an
        // editable template.
        var copy = _template.ShallowCopy();
        copy.Name = _newTemplateName.Trim();
        copy.IsBuiltIn = false;

        var created = await ExportClient.CreateTemplateAsync(copy);
        // A null result from the client is treated as failure.
        if (created is null)
        {
            RaiseTemplateError("Could not create this template. The name may already be in use or be too long.");
            return;
        }

        _templateError = null;
        CancelSaveAsNew();
        // The created template has its own id, so selecting it resets the preview verdict. The
        // refresh below then asks for a new one.
        OnTemplateSelected(created);
        await ReloadGalleryAsync();
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// With no captured gallery there is nothing to reload.
    /// </summary>
    private Task ReloadGalleryAsync() => _gallery?.ReloadAsync() ?? Task.CompletedTask;

    private async Task UndoChangesAsync()
    {
        // A null baseline means nothing to undo.
        var baseline = _dirty.RestoreBaseline();
        if (baseline is null)
        {
            return;
        }

        // The restored baseline becomes the working template and is captured again as its own
        // baseline.
        _template = baseline;
        _dirty.Capture(baseline);
        await RefreshPreviewAsync();
    }

    private void BeginDeleteTemplate()
    {
        // The property pattern rejects both null and built-in templates.
        if (_template is { IsBuiltIn: false })
        {
            _confirmingDelete = true;
        }
    }

    private string DeleteConfirmMessage =>
        $"\"{_template?.Name}\" will be permanently deleted. This cannot be undone. PDFs you have already saved are not affected.";

    private async Task ConfirmDeleteTemplateAsync()
    {
        // The dialog closes first, whatever the outcome of the delete.
        _confirmingDelete = false;

        var template = _template;
        if (template is null || template.IsBuiltIn)
        {
            return;
        }

        if (!await ExportClient.DeleteTemplateAsync(template.Id))
        {
            RaiseTemplateError("Could not delete this template.");
            return;
        }

        _templateError = null;
        // The tracker is reset before a replacement template is selected.
        _dirty.Reset();
        CancelSaveAsNew();

        // Deleting the default clears it locally, so the resolution below does not look for it.
        if (_defaultTemplateId == template.Id)
        {
            _defaultTemplateId = null;
        }

        var templates = await ExportClient.ListTemplatesAsync();
        OnTemplateSelected(ExportTemplateResolution.Resolve(templates, _defaultTemplateId).Template);
        await ReloadGalleryAsync();
    }

    private async Task SetAsDefaultAsync()
    {
        var template = _template;
        // Already being the default makes this a no-op.
        if (template is null || IsCurrentlyDefault)
        {
            return;
        }

        if (await ExportClient.SetDefaultTemplateAsync(template.Id))
        {
            _templateError = null;
            _defaultTemplateId = template.Id;
        }
        else
        {
            RaiseTemplateError("Could not make this template the default.");
        }
    }

    /// <summary>
    /// Does nothing until the preview has rendered and been captured.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        if (_livePreview is not null)
        {
            await _livePreview.RefreshAsync();
        }
    }

    /// <summary>
    /// Returns null without a template, which both the preview and RunExportAsync treat as nothing
    /// to run.
    /// </summary>
    private WebExportRequest? BuildRequest()
    {
        var template = _template;
        if (template is null)
        {
            return null;
        }

        return new WebExportRequest(
            DeviceUdid,
            ChatId,
            template.Id.ToString(),
            ViewId,
            _from,
            _to,
            _outputMode,
            GatesFromTemplate(template))
        {
            TemplateOverride = ResolveImageScale(template.ShallowCopy()),
        };
    }

    /// <summary>
    /// A template without its own image scale inherits the user's committed
    /// scale, or 1 when no scale service is available.
    /// </summary>
    private ExportTemplate ResolveImageScale(ExportTemplate snapshot)
    {
        // Example: a null scale with a committed service scale of 1.5 gives 1.5; a template scale
        // of 0.8 stays 0.8; null with no service gives 1.
        snapshot.ImageScale ??= _imageScale?.Scale ?? 1d;
        return snapshot;
    }

    private Task UseDefaultImageScaleAsync()
    {
        if (_template is null)
        {
            return Task.CompletedTask;
        }

        // Setting an explicit 1 makes the template own a scale, so it no longer inherits and is
        // marked dirty.
        _template.ImageScale = 1d;
        OnTemplateEdited();
        return Task.CompletedTask;
    }

    private void OnPreviewHasPagesChanged(bool hasPages)
    {
        // Any report sets the verdict, which ends IsSavePending. A false report also blocks Run
        // and Save.
        _previewHasPages = hasPages;
        _previewVerdict = hasPages;
        StateHasChanged();
    }

    private void OnPreviewRenderingChanged(bool rendering)
    {
        _previewRendering = rendering;
        StateHasChanged();
    }

    private async Task RunExportAsync()
    {
        var request = BuildRequest();
        // Without a request, or while a run is under way, the call returns at once.
        if (request is null || _running)
        {
            return;
        }

        // The running flag is set before the first await, so a second click is rejected while the
        // export is in flight.
        _running = true;
        _runError = null;
        _failures = Array.Empty<RenderFailure>();

        try
        {
            _handle = await ExportClient.StartExportAsync(request);

            // The progress subscription stays open until the result arrives and is then disposed.
            // Its handler ignores the updates.
            using (ExportClient.SubscribeProgress(_handle.ExportId, _ => { }))
            {
                var result = await ExportClient.GetResultAsync(_handle.ExportId);
                _failures = result.Failures;
            }
        }
        catch (Exception)
        {
            // Any failure shows a generic message and drops the handle. The finally block always
            // clears the running flag.
            _runError = "The export could not be completed. Please try again.";
            _handle = null;
        }
        finally
        {
            _running = false;
        }
    }

    /// <summary>
    /// Each gate mirrors one template flag. The SHA-256 manifest is enabled only when ManifestMode
    /// is Sha256.
    /// </summary>
    private static ExportRenderGates GatesFromTemplate(ExportTemplate t) => new()
    {
        BatesNumberingEnabled = t.BatesNumbering,
        Sha256ManifestEnabled = t.ManifestMode == ManifestMode.Sha256,
        AffidavitCoverPageEnabled = t.IncludeAffidavitCoverPage,
        MetadataCsvEnabled = t.IncludeMetadataCsv,
        FullResAttachmentBundleEnabled = t.IncludeFullResAttachments,
        PdfArchivalFormatEnabled = t.OutputFormatPdfA,
        BindMatterMetadataEnabled = HasMatterMetadata(t),
    };

    /// <summary>
    /// One non-blank matter field is enough. Jurisdiction alone set gives true; all null or
    /// whitespace gives false.
    /// </summary>
    private static bool HasMatterMetadata(ExportTemplate t) =>
        !string.IsNullOrWhiteSpace(t.CaseName)
        || !string.IsNullOrWhiteSpace(t.CaseNumber)
        || !string.IsNullOrWhiteSpace(t.AttorneyName)
        || !string.IsNullOrWhiteSpace(t.AttorneyBarNumber)
        || !string.IsNullOrWhiteSpace(t.Jurisdiction);
}
