/*
 * Two positional records carry settings values and the result of an update check. Optional
 * parameters have defaults, so callers can pass only the leading required values. The update
 * record also picks which version text to show.
 */
using System;
using System.Collections.Generic;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Omitted optional values take their defaults: the four Show…Toggle flags and ShowNotifications
/// default to true, and UsbMux defaults to Native.
/// </summary>
internal sealed record SettingsSnapshot(
    bool EnableLinkPreviews,
    string StorageRoot,
    bool NetworkBackupEnabled,
    string? WebSessionThemePreference = null,
    string? WebSessionActiveSection = null,
    string? WebSessionSelectedDeviceUdid = null,
    bool ShowDeviceDiagnostics = false,
    string? WebSessionImageScale = null,
    bool ShowDateTimeToggle = true,
    bool ShowTapbacksToggle = true,
    bool ShowDeletedToggle = true,
    bool ShowUnknownToggle = true,
    bool StorageRootIsOverridden = false,
    IReadOnlyList<WeltaVio.Core.IPC.Messages.Requests.StoragePathEntry>? StoragePaths = null,
    bool ShowDeletedMessages = false,
    bool ShowNotifications = true,
    WeltaVio.Core.Models.UsbMuxMode UsbMux = WeltaVio.Core.Models.UsbMuxMode.Native,
    string? DefaultExportFolder = null);

/// <summary>
/// Only Success, Channel, UpdateAvailable and the three nullable version, notes and time values are
/// required.
/// </summary>
internal sealed record UpdateStatusSnapshot(
    bool Success,
    WeltaVio.Core.IPC.UpdateChannel Channel,
    bool UpdateAvailable,
    string? AvailableVersion,
    string? ReleaseNotesUrl,
    DateTime? LastCheckUtc,
    DateTime? DeferUntilUtc,
    string? InstallUri = null,
    string? AvailableDisplayVersion = null)
{
    /// <summary>
    /// Falls back to AvailableVersion when AvailableDisplayVersion is null, empty or whitespace;
    /// for example, a display value of "  " yields AvailableVersion. If both are null, the result
    /// is null.
    /// </summary>
    internal string? AvailableVersionLabel => !string.IsNullOrWhiteSpace(AvailableDisplayVersion)
        ? AvailableDisplayVersion
        : AvailableVersion;
}
