using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class ServiceSettingsChangedEvent : EventBase
{
    /// <summary>
    /// Desktop app subscribes to this event to update its cache, eliminating polling for setting changes.
    /// This event contains all cacheable service settings, allowing the UI to respond immediately
    /// to changes made through tray menu or other service clients.
    /// </summary>
    public bool ShowNotifications { get; set; } = true;
    /// <summary>
    /// Each flag has a bool default; only ShowNotifications defaults to true.
    /// </summary>
    public bool EnableLinkPreviews { get; set; }

    /// <summary>
    /// Sent with every settings change, so the UI can rebuild its cache from this event alone.
    /// </summary>
    public bool NetworkBackupEnabled { get; set; }

    /// <summary>
    /// A missing field deserializes as false.
    /// </summary>
    public bool ShowDeviceDiagnostics { get; set; }

    // The Service's effective StorageRoot — which may be an override — so the UI can show
    // the path actually in use and whether it's currently overridden.
    public string? StorageRoot { get; set; }
    /// <summary>
    /// True when StorageRoot comes from an override rather than the default.
    /// </summary>
    public bool StorageRootIsOverridden { get; set; }
}
