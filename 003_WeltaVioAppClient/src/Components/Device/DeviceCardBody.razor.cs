using System.Globalization;
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device;

public partial class DeviceCardBody
{
    /// <summary>The device to display — its live progress, if any, arrives separately below.</summary>
    [Parameter, EditorRequired] public DeviceInfo Device { get; set; } = default!;

    /// <summary>The one state the card presents.</summary>
    [Parameter, EditorRequired] public DeviceCardState CardState { get; set; }

    /// <summary>
    /// The latest known progress while backing up, supplied by the caller.
    /// </summary>
    [Parameter] public DeviceProgressView? LiveProgress { get; set; }

    /// <summary>The card's ETR display mode.</summary>
    [Parameter] public EtrDisplayMode EtrMode { get; set; }

    /// <summary>The shared clock's current local time, or <c>null</c> when none is supplied.</summary>
    [Parameter] public DateTime? NowLocal { get; set; }

    /// <summary>Fires on an ETR toggle, so the parent can propagate the new mode.</summary>
    [Parameter] public EventCallback EtrModeToggled { get; set; }

    private string LastBackupText => DeviceCardPresentation.LastBackupText(Device);

    private string LastSeenText => DeviceCardPresentation.LastSeenText(Device);

    private string BackupTypeSuffix => DeviceCardPresentation.BackupTypeSuffix(Device);

    private static string DurationText(TimeSpan duration) => DeviceCardPresentation.DurationText(duration);

    /// <summary>
    /// Zero or negative counts show a dash instead of "0"; counts use invariant group separators,
    /// e.g. 12345 becomes "12,345".
    /// </summary>
    private string MessageCountText
        => Device.MessageCount > 0 ? Device.MessageCount.ToString("N0", CultureInfo.InvariantCulture) : "—";

    private string AttachmentCountText
        => Device.AttachmentCount > 0 ? Device.AttachmentCount.ToString("N0", CultureInfo.InvariantCulture) : "—";

    private string TotalSizeText
    {
        get
        {
            // A dash is shown when no size source is positive.
            return FirstNonZero() is { } size ? ByteSizeFormatter.Format(size) : "—";
        }
    }

    /// <summary>
    /// The device's current on-disk footprint —
    /// <see cref="DeviceInfo.RestingFootprintBytes"/>, then <see cref="DeviceInfo.ActualSizeBytes"/>,
    /// falling back to the most recent backup's <see cref="DeviceInfo.LastBackupSize"/>; <c>null</c>
    /// when none of them is positive.
    /// </summary>
    private long? FirstNonZero()
    {
        // Order matters: the resting footprint wins over the actual size, which wins over the last
        // backup's size; e.g. 0, 5000, 9000 yields 5000.
        if (Device.RestingFootprintBytes > 0)
            return Device.RestingFootprintBytes;
        if (Device.ActualSizeBytes > 0)
            return Device.ActualSizeBytes;
        // A null or non-positive last backup size gives null, not zero.
        return Device.LastBackupSize is > 0 ? Device.LastBackupSize : null;
    }
}
