/*
 * Draws a backup's phases as a row of step markers, plus the current label and a "Step n of m"
 * count, all derived from one progress view. StepCount decides how many markers exist, and
 * CompletedCount together with StepIndex decides each marker's class. CurrentStepDisplay feeds
 * both the visible count and the group's aria-label. Progress must be non-null when rendering.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components.Device
{
    /// <summary>
    /// Horizontal indicator of progress through the backend's backup phases:
    /// completed steps, the current step (with its label and step number),
    /// and upcoming steps.
    /// </summary>
    public class PhaseStepRow : ComponentBase
    {
        /// <summary>Phase progress for the current backup operation.</summary>
        [Parameter, EditorRequired] public DeviceProgressView? Progress { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device-phase-step-row " + DeviceStatePresentation.StateCssClass(Progress!.State));
            builder.AddAttribute(2, "data-testid", "device-phase-step-row");
            builder.AddAttribute(3, "role", "group");
            // StepIndex -1 reads as step 1, and the clamp to StepCount keeps the number within the
            // total. For example, StepIndex 80 with 64 markers reads "64 of 64".
            builder.AddAttribute(4, "aria-label", "Backup phase " + CurrentStepDisplay + " of " + StepCount + ": " + Progress.StepLabel);

            builder.OpenElement(5, "ol");
            builder.AddAttribute(6, "class", "device-phase-steps");
            for (int index = 0; index < StepCount; index++)
            {
                builder.OpenElement(7, "li");
                builder.AddAttribute(8, "class", "device-phase-step " + StepStatusClass(index));
                builder.AddAttribute(9, "data-step-index", index);
                // A null value makes the renderer omit the attribute, so only the current marker
                // carries aria-current. With StepIndex below zero, no marker does.
                builder.AddAttribute(10, "aria-current", index == Progress.StepIndex ? "step" : null);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n    ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "device-phase-meta");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "device-phase-label");
            builder.AddContent(16, Progress.StepLabel);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n        ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "device-phase-count");
            builder.AddContent(20, "Step ");
            builder.AddContent(21, CurrentStepDisplay);
            builder.AddContent(22, " of ");
            builder.AddContent(23, StepCount);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>Step count to draw; at least the step index being reached.</summary>
        private int StepCount
        {
            get
            {
                // The declared total is clamped to 1..64, and the row is widened to reach the
                // current index. TotalSteps 5 with StepIndex 6 gives max(5, 7) = 7 markers,
                // TotalSteps 0 with StepIndex -1 gives 1, and TotalSteps 100 gives 64.
                int declared = Math.Clamp(Progress!.TotalSteps, 1, 64);
                int reached = Math.Clamp(Progress.StepIndex + 1, 1, 64);
                return Math.Max(declared, reached);
            }
        }

        /// <summary>Display-order number of the current step (1-based).</summary>
        private int CurrentStepDisplay => Math.Clamp(Progress!.StepIndex + 1, 1, StepCount);

        /// <summary>Finished steps before the current one.</summary>
        private int CompletedCount
        {
            get
            {
                // A reported count of zero or less falls back to StepIndex, floored at zero, so
                // with StepIndex 3 markers 0 to 2 are done. A positive count wins: with a count of
                // 2 and StepIndex 3, marker 2 stays upcoming.
                if (Progress!.CompletedStateCount <= 0)
                    return Math.Max(Progress.StepIndex, 0);
                return Progress.CompletedStateCount;
            }
        }

        private string StepStatusClass(int index)
        {
            // The current check comes first, so the current marker is never shown as done even
            // when it falls below CompletedCount.
            if (index == Progress!.StepIndex)
                return "step-current";
            if (index < CompletedCount)
                return "step-done";
            return "step-upcoming";
        }
    }
}
