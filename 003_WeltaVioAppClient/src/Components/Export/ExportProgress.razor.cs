/*
 * Renders an export's progress as one Blazor component built directly in BuildRenderTree from its
 * parameters, keeping no state of its own between renders. The State property picks one of six
 * states in a fixed priority order, and StateClass, StateLabel and StateIcon turn that state into
 * a CSS suffix, a band label and a glyph. The render emits a root div tagged with the state, then
 * the optional state band, then the bar, page caption and stepper when a Progress snapshot exists,
 * then the failure list when Failures is non-empty. The percentage helpers clamp to 0–100 before
 * formatting, so out-of-range core values never reach the width style, the text or the aria value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The shared, contract-driven production state band for an export. Pass the core's live
/// <see cref="WeltaVio.Core.Models.Export.ExportProgress"/> and it shows the
/// state band, named-stage indicator and single determinate bar;
/// <see cref="IsComplete"/> is the finished state, and non-empty
/// <see cref="Failures"/> render the diagnostics panel.
/// </summary>
public class ExportProgress : ComponentBase
{
    /// <summary>The ordered export stages shown in the stepper.</summary>
    private static readonly ExportPhase[] PhaseSteps =
    {
        ExportPhase.Rendering,
        ExportPhase.Hashing,
        ExportPhase.Manifest,
        ExportPhase.Packaging,
    };

    /// <summary>The core's current export progress snapshot; <c>null</c> before a run starts.</summary>
    [Parameter] public WeltaVio.Core.Models.Export.ExportProgress? Progress { get; set; }

    /// <summary>The export finished with no render failures (state band → "Export complete").</summary>
    [Parameter] public bool IsComplete { get; set; }

    /// <summary>Batch export: the current item number (1-based).</summary>
    [Parameter] public int BatchCurrent { get; set; }

    /// <summary>Batch export: the total number of items.</summary>
    [Parameter] public int BatchTotal { get; set; }

    /// <summary>Batch export: the name of the item currently being exported.</summary>
    [Parameter] public string? BatchItemName { get; set; }

    /// <summary>Batch export: the whole batch finished successfully.</summary>
    [Parameter] public bool IsBatchComplete { get; set; }

    /// <summary>
    /// Typed render-step failures carried back with the finished export. Empty when the
    /// export rendered cleanly; when non-empty the diagnostics panel is shown.
    /// </summary>
    [Parameter]
    public IReadOnlyList<RenderFailure> Failures { get; set; } =
        System.Array.Empty<RenderFailure>();

    /// <summary>
    /// Show the big state band above the stepper. Defaults to <c>true</c>;
    /// pass <c>false</c> to show the stepper-only mini-progress.
    /// </summary>
    [Parameter] public bool ShowStateBand { get; set; } = true;

    /// <summary>The states the component distinguishes.</summary>
    private enum ExportProgressState
    {
        /// <summary>
        /// The order here does not set priority; only the checks in State decide which value wins.
        /// </summary>
        Idle,
        InProgress,
        Batch,
        BatchComplete,
        Complete,
        Error,
    }

    /// <summary>
    /// Derived state: <c>Error</c> when there are failures, <c>Complete</c> when flagged,
    /// <c>BatchComplete</c> / <c>Batch</c> for batch runs,
    /// <c>InProgress</c> when a progress snapshot exists, otherwise <c>Idle</c>.
    /// </summary>
    private ExportProgressState State
    {
        get
        {
            // The checks run in priority order, so the first match wins: with one failure and
            // IsComplete true the result is Error, and with BatchTotal 3 and a non-null Progress
            // the result is Batch, not InProgress.
            if (Failures.Count > 0) return ExportProgressState.Error;
            if (IsComplete) return ExportProgressState.Complete;
            if (IsBatchComplete) return ExportProgressState.BatchComplete;
            if (BatchTotal > 0) return ExportProgressState.Batch;
            if (Progress is not null) return ExportProgressState.InProgress;
            return ExportProgressState.Idle;
        }
    }

    /// <summary>State class on the carrier so CSS can theme the surface by state.</summary>
    private string StateClass => State switch
    {
        ExportProgressState.Idle => "idle",
        ExportProgressState.InProgress => "in-progress",
        ExportProgressState.Batch => "batch",
        ExportProgressState.BatchComplete => "batch-complete",
        ExportProgressState.Complete => "complete",
        ExportProgressState.Error => "error",
        _ => "idle",
    };

    /// <summary>The big state-band label.</summary>
    private string StateLabel => State switch
    {
        ExportProgressState.Idle => "Ready to export",
        ExportProgressState.InProgress => "Exporting…",
        ExportProgressState.Batch => "Batch export in progress",
        ExportProgressState.BatchComplete => "Batch export complete",
        ExportProgressState.Complete => "Export complete",
        ExportProgressState.Error => "Exported with render issues",
        _ => "Ready to export",
    };

    /// <summary>The big state-band icon.</summary>
    private string StateIcon => State switch
    {
        ExportProgressState.Complete => "✓",
        ExportProgressState.BatchComplete => "✓",
        ExportProgressState.Error => "!",
        _ => "…",
    };

    /// <summary>
    /// Each builder call uses a fixed sequence number so Blazor's diff can match frames across
    /// renders; keep each number unique within a method and stable when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root div is emitted in every state, including Idle with no snapshot, so tests and
        // CSS can always find the carrier.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-progress export-progress--" + StateClass);
        builder.AddAttribute(2, "data-testid", "export-progress");
        // This attribute carries the enum name, for example "BatchComplete", while the class on
        // the line above uses the kebab form "batch-complete".
        builder.AddAttribute(3, "data-export-state", State.ToString());

        // Passing false removes only the band; the bar, stepper and diagnostics still render
        // below.
        if (ShowStateBand)
        {
            BuildStateBand(builder);
        }

        // Progress is read once into a local so the null check and the body use the same snapshot.
        var progress = Progress;
        if (progress is not null)
        {
            // The body depends only on a non-null snapshot, not on State, so a batch run that also
            // supplies Progress shows both the batch counter and the bar.
            BuildProgressBody(builder, progress);
        }

        // Diagnostics follow the progress body, so failures appear under the stepper when both are
        // present.
        if (Failures.Count > 0)
        {
            BuildDiagnostics(builder);
        }

        // Closes the root div opened at the start; every nested open in the helpers is matched by
        // its own close before this point.
        builder.CloseElement();
    }

    /// <summary>The big state band: icon, label and the batch counter or batch summary.</summary>
    private void BuildStateBand(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "export-progress-state");
        builder.AddAttribute(6, "data-testid", "export-progress-state");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "export-progress-state-icon");
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddContent(10, StateIcon);
        builder.CloseElement();

        // Literal whitespace between the icon and label spans keeps them visually separated in
        // inline layout.
        builder.AddMarkupContent(11, "\r\n        ");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "export-progress-state-label");
        builder.AddAttribute(14, "data-testid", "export-progress-state-label");
        builder.AddContent(15, StateLabel);
        builder.CloseElement();

        // State is evaluated once here because the two batch checks below would otherwise
        // recompute it.
        var state = State;
        if (state == ExportProgressState.Batch)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "export-progress-batch-counter");
            builder.AddAttribute(18, "data-testid", "export-progress-batch-counter");
            builder.AddContent(19, BatchCurrent);
            builder.AddContent(20, " of ");
            builder.AddContent(21, BatchTotal);
            // With BatchCurrent 2, BatchTotal 5 and item name "Q3" the counter reads "2 of 5 ·
            // Q3"; with a blank name the separator becomes an empty string, while the name span is
            // still emitted with no text.
            builder.AddContent(22, string.IsNullOrWhiteSpace(BatchItemName) ? string.Empty : " · ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "export-progress-batch-name");
            builder.AddAttribute(25, "data-testid", "export-progress-batch-name");
            builder.AddContent(26, BatchItemName);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (state == ExportProgressState.BatchComplete)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "export-progress-batch-complete");
            builder.AddAttribute(29, "data-testid", "export-progress-batch-complete");
            // With BatchTotal 5 this span reads "Export complete — 5 PDFs saved".
            builder.AddMarkupContent(30, "\r\n                Export complete — ");
            builder.AddContent(31, BatchTotal);
            builder.AddMarkupContent(32, " PDFs saved\r\n            ");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The determinate bar, status line, page caption, stepper and status message.</summary>
    private static void BuildProgressBody(RenderTreeBuilder builder, WeltaVio.Core.Models.Export.ExportProgress p)
    {
        // The progressbar role with fixed min 0 and max 100 lets assistive technology read the
        // integer from AriaValueNow as a percentage.
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "export-progress-bar");
        builder.AddAttribute(35, "data-testid", "export-progress-bar");
        builder.AddAttribute(36, "role", "progressbar");
        builder.AddAttribute(37, "aria-valuemin", "0");
        builder.AddAttribute(38, "aria-valuemax", "100");
        builder.AddAttribute(39, "aria-valuenow", AriaValueNow(p));
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "export-progress-fill");
        // The fill's width comes only from this inline style; for a percentage of 42.86 the style
        // is "width:42.9%".
        builder.AddAttribute(42, "style", FillStyle(p));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(43, "\r\n        ");

        // A zero or negative page estimate suppresses both the page span in the status line and
        // the caption below.
        bool hasPages = p.EstimatedTotalPages > 0;

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "export-progress-status");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "export-progress-phase");
        builder.AddAttribute(48, "data-testid", "export-progress-phase");
        builder.AddContent(49, PhaseLabel(p.Phase));
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n            ");
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "export-progress-percent");
        builder.AddAttribute(53, "data-testid", "export-progress-percent");
        // The status-line percentage is rounded with no decimals, so 42.86 shows as "43%".
        builder.AddContent(54, FormatPercent(p.Percentage));
        builder.CloseElement();
        if (hasPages)
        {
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "export-progress-pages");
            builder.AddAttribute(57, "data-testid", "export-progress-pages");
            builder.AddContent(58, "Page ");
            builder.AddContent(59, p.CurrentPage);
            builder.AddContent(60, " of ");
            builder.AddContent(61, p.EstimatedTotalPages);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (hasPages)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "export-progress-caption");
            builder.AddAttribute(64, "data-testid", "export-progress-caption");
            // The caption repeats the percentage and page numbers; with 43% on page 7 of 12 it
            // reads "43% · Page 7 of 12".
            builder.AddContent(65, FormatPercent(p.Percentage));
            builder.AddMarkupContent(66, " · Page ");
            builder.AddContent(67, p.CurrentPage);
            builder.AddContent(68, " of ");
            builder.AddContent(69, p.EstimatedTotalPages);
            builder.CloseElement();
        }

        // Every stage in PhaseSteps is listed every time, with the current phase deciding each
        // item's done, active or pending class.
        builder.OpenElement(70, "ol");
        builder.AddAttribute(71, "class", "export-progress-steps");
        builder.AddAttribute(72, "data-testid", "export-progress-steps");
        foreach (var step in PhaseSteps)
        {
            builder.OpenElement(73, "li");
            // With current phase Manifest, Rendering and Hashing get "done", Manifest gets
            // "active" and Packaging gets "pending".
            builder.AddAttribute(74, "class", "export-progress-step export-progress-step--" + StepClass(p.Phase, step));
            builder.AddAttribute(75, "data-testid", "export-progress-step");
            builder.AddAttribute(76, "data-phase", step.ToString());
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "export-progress-step-label");
            builder.AddContent(79, PhaseLabel(step));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The message block is left out when the status message is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(p.StatusMessage))
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "export-progress-message");
            builder.AddAttribute(82, "data-testid", "export-progress-message");
            builder.AddContent(83, p.StatusMessage);
            builder.CloseElement();
        }
    }

    /// <summary>The diagnostics panel listing each render failure.</summary>
    private void BuildDiagnostics(RenderTreeBuilder builder)
    {
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "export-diagnostics");
        builder.AddAttribute(86, "data-testid", "export-diagnostics");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "export-diagnostics-header");
        builder.AddAttribute(89, "data-testid", "export-diagnostics-header");
        // The header shows the failure count ahead of fixed text, for example "2 render issue(s) —
        // …".
        builder.AddContent(90, Failures.Count);
        builder.AddMarkupContent(91, " render issue(s) — the document still exported; these messages could not be rendered.\r\n            ");
        builder.CloseElement();

        builder.AddMarkupContent(92, "\r\n            ");

        builder.OpenElement(93, "ul");
        builder.AddAttribute(94, "class", "export-diagnostics-list");
        // One list row per failure in the order supplied; the sequence numbers inside the loop
        // repeat for each row, which Blazor accepts for frames produced in a loop.
        foreach (var failure in Failures)
        {
            builder.OpenElement(95, "li");
            builder.AddAttribute(96, "class", "export-diagnostics-row");
            builder.AddAttribute(97, "data-testid", "export-diagnostics-row");

            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "export-diagnostics-index");
            builder.AddContent(100, "#");
            // The index is shown as "#" followed by the failure's MessageIndex, for example "#4".
            builder.AddContent(101, failure.MessageIndex);
            builder.CloseElement();

            builder.AddMarkupContent(102, "\r\n                        ");

            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "export-diagnostics-type");
            builder.AddContent(105, failure.ExceptionType);
            builder.CloseElement();

            builder.AddMarkupContent(106, "\r\n                        ");

            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "export-diagnostics-message");
            builder.AddContent(109, failure.ExceptionMessage);
            builder.CloseElement();

            // The stack excerpt goes in a pre block only when it has non-whitespace text, so rows
            // without it stay single-line.
            if (!string.IsNullOrWhiteSpace(failure.StackTraceExcerpt))
            {
                builder.OpenElement(110, "pre");
                builder.AddAttribute(111, "class", "export-diagnostics-stack");
                builder.AddContent(112, failure.StackTraceExcerpt);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Inline width style for the determinate fill.
    /// </summary>
    private static string FillStyle(WeltaVio.Core.Models.Export.ExportProgress p)
    {
        // The invariant culture keeps "." as the decimal separator, since a comma from a culture
        // such as German would make an invalid CSS width; a value of 130 becomes "width:100%".
        double width = System.Math.Clamp(p.Percentage, 0.0, 100.0);
        return $"width:{width.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%";
    }

    /// <summary>Clamped percentage with no decimals, for display.</summary>
    private static string FormatPercent(double percentage)
    {
        double value = System.Math.Clamp(percentage, 0.0, 100.0);
        // Clamping first means a negative value shows "0%" and anything above 100 shows "100%";
        // the "0" format rounds to a whole number.
        return $"{value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}%";
    }

    /// <summary>Integer value for the bar's <c>aria-valuenow</c>.</summary>
    private static int AriaValueNow(WeltaVio.Core.Models.Export.ExportProgress p)
        => (int)System.Math.Clamp(p.Percentage, 0.0, 100.0);

    /// <summary>CSS state class of one stepper step relative to the current phase.</summary>
    private static string StepClass(ExportPhase current, ExportPhase step)
    {
        // IndexOf returns -1 for a phase not listed in PhaseSteps, so every step index is larger
        // and all steps report "pending".
        int currentIndex = System.Array.IndexOf(PhaseSteps, current);
        int stepIndex = System.Array.IndexOf(PhaseSteps, step);
        if (stepIndex < currentIndex) return "done";
        if (stepIndex == currentIndex) return "active";
        return "pending";
    }

    /// <summary>Human phase label shown at the bar's left.</summary>
    private static string PhaseLabel(ExportPhase phase) => phase switch
    {
        ExportPhase.Rendering => "Rendering",
        ExportPhase.Hashing => "Computing hash",
        ExportPhase.Manifest => "Writing manifest",
        ExportPhase.Packaging => "Packaging archive",
        _ => phase.ToString(),
    };
}
