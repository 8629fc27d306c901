/*
 * A progress strip reads a DeviceProgressView and derives a clamped whole-number percentage,
 * preparing and indeterminate states, and a step strip. It shows the ETR either as time remaining
 * or as a completion clock time, depending on EtrMode. Clicking the ETR only raises
 * EtrModeToggled, so the parent must flip EtrMode and pass it back.
 */
using System;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.App.Client.Components.Device;

/// <summary>
/// Progress strip for a device backup.
/// </summary>
public partial class BackupProgressBar
{
    [Parameter, EditorRequired] public DeviceProgressView Progress { get; set; } = null!;

    [Parameter] public EtrDisplayMode EtrMode { get; set; }

    /// <summary>Local clock reference for completion-time ETR text (tests may fix it).</summary>
    [Parameter] public DateTime? NowLocal { get; set; }

    [Parameter] public bool HasPriorBackup { get; set; }

    [Parameter] public EventCallback EtrModeToggled { get; set; }

    /// <summary>
    /// Clamps before rounding, so 103.4 shows 100 and -2 shows 0; Math.Round's default to-even
    /// midpoint rule turns 48.5 into 48.
    /// </summary>
    private int PercentRounded =>
        (int)System.Math.Round(System.Math.Clamp(Progress.PercentComplete, 0d, 100d));

    private bool IsPreparing => Progress.IsPreparing;

    private bool IsIndeterminate => Progress.IsIndeterminate;

    private string EtrToggleTooltip =>
        EtrMode == EtrDisplayMode.EstimatedTimeRemaining
            ? "Click to show estimated time of completion"
            : "Click to show estimated time remaining";

    private System.Threading.Tasks.Task OnEtrClicked() => EtrModeToggled.InvokeAsync();

    /// <summary>
    /// Hidden when StepIndex is negative or TotalSteps is zero.
    /// </summary>
    private bool ShowStepStrip =>
        Progress.StepIndex >= 0 && Progress.TotalSteps > 0;

    private string EtrText(TimeSpan etr)
    {
        if (EtrMode == EtrDisplayMode.EstimatedTimeRemaining)
        {
            return FormatEtr(etr) + " remaining";
        }

        // Uses NowLocal when supplied, otherwise the local clock; a null clock text falls back to
        // the remaining-time wording.
        return Progress.CompletionClockText(NowLocal ?? DateTime.Now)
            ?? FormatEtr(etr) + " remaining";
    }

    private static string FormatEtr(TimeSpan etr)
    {
        // Hours come from whole TotalHours, but minutes and seconds are components, so 26h 5m
        // prints "26h 5m" and 75 seconds prints "1m 15s".
        if (etr.TotalHours >= 1d)
            return $"{(int)etr.TotalHours}h {etr.Minutes}m";
        if (etr.TotalMinutes >= 1d)
            return $"{etr.Minutes}m {etr.Seconds}s";
        return $"{etr.Seconds}s";
    }
}
