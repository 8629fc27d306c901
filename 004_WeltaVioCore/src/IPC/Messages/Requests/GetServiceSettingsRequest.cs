using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Json;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Reads the service operational settings from the host-local configuration file.
/// </summary>
[MessageContract(ResponseType = typeof(GetServiceSettingsResponse), Version = "1.0.0")]
public class GetServiceSettingsRequest : RequestBase
{
}

/// <summary>
/// Returns the current service operational settings.
/// </summary>
public class GetServiceSettingsResponse : ResponseBase
{
    /// <summary>
    /// Read and write contracts share field names, so a rename here must be matched in
    /// UpdateServiceSettingsRequest.
    /// </summary>
    public bool EnableLinkPreviews { get; set; }

    /// <summary>
    /// Defaults to true, so a response that never sets it still shows notifications.
    /// </summary>
    public bool ShowNotifications { get; set; } = true;

    /// <summary>
    /// The store's effective storage root — the per-build default unless overridden. Empty
    /// before the service has resolved its configuration (a pre-resolve Settings read).
    /// </summary>
    public string? StorageRoot { get; set; }

    /// <summary>
    /// True when <see cref="StorageRoot"/> carries a persisted override; false when it is
    /// this build's default.
    /// </summary>
    public bool StorageRootIsOverridden { get; set; }

    /// <summary>
    /// The stored folder for generated reports, where PDF and archive exports are written.
    /// </summary>
    public string? DefaultExportFolder { get; set; }

    /// <summary>
    /// Unlike the toggles below, this is a plain bool on the update request too, so every write
    /// overwrites it.
    /// </summary>
    public bool NetworkBackupEnabled { get; set; }

    public bool ShowDeviceDiagnostics { get; set; }

    /// <summary>
    /// Non-nullable here but nullable on the update request, where null leaves the current mode
    /// alone.
    /// </summary>
    public UsbMuxMode UsbMux { get; set; }

    public string? WebSessionThemePreference { get; set; }

    public string? WebSessionActiveSection { get; set; }

    public string? WebSessionSelectedDeviceUdid { get; set; }

    public string? WebSessionImageScale { get; set; }

    /// <summary>
    /// Toggle defaults differ: the deleted-messages view starts off while its toggle control starts
    /// shown.
    /// </summary>
    public bool ShowDeletedMessages { get; set; }

    public bool ShowDateTimeToggle { get; set; } = true;

    public bool ShowTapbacksToggle { get; set; } = true;

    public bool ShowDeletedToggle { get; set; } = true;

    public bool ShowUnknownToggle { get; set; } = true;

    /// <summary>
    /// One entry per location on the settings screen; starts empty rather than null.
    /// </summary>
    public List<StoragePathEntry> StoragePaths { get; set; } = new();
}

/// <summary>
/// One storage location the service uses, as shown on the settings screen.
/// </summary>
public class StoragePathEntry
{
    public StoragePathKind Kind { get; set; }

    public bool IsMachineShared { get; set; }

    /// <summary>
    /// Null means existence was not checked, as distinct from false, which means it is known to be
    /// absent.
    /// </summary>
    public bool? Exists { get; set; }

    public string Label { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;
}
