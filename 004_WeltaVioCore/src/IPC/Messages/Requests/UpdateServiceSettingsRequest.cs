using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Writes the service operational settings to the host-local configuration file.
/// </summary>
[MessageContract(ResponseType = typeof(UpdateServiceSettingsResponse), Version = "1.0.0")]
public class UpdateServiceSettingsRequest : RequestBase
{
    public bool EnableLinkPreviews { get; set; }

    /// <summary>
    /// Null on write leaves the storage root as it is.
    /// </summary>
    public string? StorageRoot { get; set; }

    /// <summary>
    /// Needed to move the storage root to a directory that already holds files.
    /// </summary>
    public bool ConfirmNonEmptyStorageRoot { get; set; }

    /// <summary>
    /// Null on write leaves the export (reports) folder as it is; empty returns it to its default.
    /// </summary>
    public string? DefaultExportFolder { get; set; }

    public bool NetworkBackupEnabled { get; set; }

    public bool ShowDeviceDiagnostics { get; set; }

    public UsbMuxMode? UsbMux { get; set; }

    public string? WebSessionThemePreference { get; set; }

    public string? WebSessionActiveSection { get; set; }

    public string? WebSessionSelectedDeviceUdid { get; set; }

    public string? WebSessionImageScale { get; set; }

    /// <summary>
    /// The nullable toggles below are partial updates: null keeps the stored value.
    /// </summary>
    public bool? ShowNotifications { get; set; }

    public bool? ShowDateTimeToggle { get; set; }

    public bool? ShowTapbacksToggle { get; set; }

    public bool? ShowDeletedToggle { get; set; }

    public bool? ShowUnknownToggle { get; set; }

    public bool? ShowDeletedMessages { get; set; }
}

public class UpdateServiceSettingsResponse : ResponseBase
{
}
