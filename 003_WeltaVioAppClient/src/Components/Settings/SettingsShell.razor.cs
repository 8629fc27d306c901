using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings shell — a tabbed container for everything the user can adjust.
///
/// Appearance holds the theme and image sizing; Panes holds the message-pane
/// and people-pane toolbar toggles; Storage holds the storage location, the
/// storage paths and the default export folder; Privacy & Updates covers
/// link previews, notifications, auto-redact, updates and the licence;
/// Advanced covers the USB connection, experimental features, window state,
/// the shortcut reference and the logs. The active tab is
/// <see cref="_activeTab"/>, local state inside this component. The
/// server-backed toggles persist immediately via <see cref="ISettingsClient"/>
/// (<see cref="ISettingsClient.UpdateSettingsAsync"/> against the current
/// snapshot); only the Storage tab's export folder needs the explicit Save
/// button.
/// </summary>
public class SettingsShell : ComponentBase, IDisposable
{
    /// <summary>
    /// Tab identity and display order. Appearance and Panes hold the
    /// user-facing chat customisation; Storage holds the storage location,
    /// paths and export folder; Privacy & Updates / Advanced hold the
    /// remaining controls. The display order matches this enum.
    /// </summary>
    private enum TabId
    {
        /// <summary>
        /// The members' order is also the default selection. Appearance, the first member, is the
        /// tab shown on open.
        /// </summary>
        Appearance,
        Panes,
        Storage,
        PrivacyUpdates,
        Advanced,
    }

    // Display order:
    //   Appearance · Panes · Storage · Privacy & Updates · Advanced.
    private static readonly TabDescriptor[] Tabs =
    [
        new(TabId.Appearance, "Appearance", "settings-tab-Appearance"),
        new(TabId.Panes, "Panes", "settings-tab-Panes"),
        new(TabId.Storage, "Storage", "settings-tab-Storage"),
        new(TabId.PrivacyUpdates, "Privacy & Updates", "settings-tab-PrivacyUpdates"),
        new(TabId.Advanced, "Advanced", "settings-tab-Advanced"),
    ];

    private sealed record TabDescriptor(TabId Id, string Label, string TestId);

    /// <summary>
    /// One heading of the storage-paths list and the entries shown under it.
    /// </summary>
    private sealed record StoragePathGroup(string Heading, IReadOnlyList<StoragePathEntry> Entries);

    /// <summary>
    /// Raised when the user asks to manage auto-redact from the embedded
    /// auto-redact configuration. The host decides where the rule editor is
    /// shown; this shell does not switch tabs for it.
    /// </summary>
    [Parameter] public EventCallback OnManageAutoRedact { get; set; }

    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private ISettingsClient Settings { get; set; } = null!;

    /// <summary>
    /// Defaults to the first TabId member until a switch is requested.
    /// </summary>
    private TabId _activeTab;
    private SettingsSnapshot? _settings;
    // The snapshot as the service last accepted it. Dirty-checking against this,
    // rather than a local flag set on each input event, is what lets a failed
    // toggle be rolled back: reverting to _savedSettings reads as "not dirty",
    // so the Save button cannot persist a value the user was already refused.
    private SettingsSnapshot? _savedSettings;
    private SettingsTogglePersister? _togglePersister;
    private string? _toggleFailureMessage;
    /// <summary>
    /// Counts persists started but not yet settled. Above zero, only the export folder can block
    /// navigation.
    /// </summary>
    private int _togglesInFlight;

    // A tab switch or section change held back while there are unsaved edits,
    // waiting on the discard prompt.
    private PendingNavigation? _pendingNavigation;
    private ISectionNavigator? _navigator;
    private IDisposable? _departureGuard;
    // Keeps the open panel's snapshot current while the service broadcasts
    // setting changes made elsewhere — another window or a paired device. Null
    // when no broadcast source is registered.
    private IDisposable? _settingsSubscription;
    // Set when the service changed settings while the panel had unsaved edits.
    // Reset when the user dismisses the notice, saves or discards — a further
    // external change re-surfaces it. The panel keeps whatever the user has
    // typed; a save then overwrites the newer value.
    private bool _changedElsewhere;
    private ThemeSettings.ThemePreference _theme;

    // Save-button state (Storage tab).
    private bool _busy;
    private bool _saveSucceeded;
    private string? _saveMessage;
    /// <summary>
    /// Both fields start equal, so the export folder is clean until the user types.
    /// </summary>
    private string _defaultExportFolder = string.Empty;
    private string _savedDefaultExportFolder = string.Empty;

    /// <summary>
    /// Storage-Location section state. The new root takes effect at the next
    /// launch, and an existing populated location needs the user's
    /// confirmation first.
    /// </summary>
    private bool _storageRootBusy;
    private bool _storageRootSucceeded;
    private string? _storageRootMessage;

    /// <summary>
    /// The folder typed into the location field. It is a free-text box, and
    /// the value is applied only by the explicit Set-location button.
    /// </summary>
    private string _storageRootInput = string.Empty;
    private bool _storageRootNeedsConfirm;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-shell");
        builder.AddAttribute(2, "data-testid", "settings-shell");
        builder.AddAttribute(3, "data-zoom-target", "settings-shell");

        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, "class", "settings-tabs");
        builder.AddAttribute(6, "role", "tablist");
        builder.AddAttribute(7, "aria-label", "Settings");
        foreach (var tab in Tabs)
        {
            var isActive = _activeTab == tab.Id;
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "role", "tab");
            builder.AddAttribute(11, "class", "settings-tab " + (isActive ? "settings-tab-active" : string.Empty));
            builder.AddAttribute(12, "data-testid", tab.TestId);
            builder.AddAttribute(13, "aria-selected", isActive ? "true" : "false");
            // Each loop pass captures its own tab value, so each button switches to its own tab.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestTabSwitch(tab.Id)));
            builder.AddContent(15, tab.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "settings-panel");
        builder.AddAttribute(18, "data-testid", "settings-panel");
        builder.AddAttribute(19, "role", "tabpanel");
        switch (_activeTab)
        {
            case TabId.Appearance:
                RenderAppearanceTab(builder, 20);
                break;
            case TabId.Panes:
                RenderPanesTab(builder, 21);
                break;
            case TabId.Storage:
                RenderStorageTab(builder, 22);
                break;
            case TabId.PrivacyUpdates:
                RenderPrivacyUpdatesTab(builder, 23);
                break;
            case TabId.Advanced:
                RenderAdvancedTab(builder, 24);
                break;
        }
        builder.CloseElement();

        // The notice stays until it is dismissed, a save succeeds, or a discard is confirmed. A
        // new external change while dirty sets it again.
        if (_changedElsewhere)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "settings-general-message settings-general-ok");
            builder.AddAttribute(27, "data-testid", "settings-changed-elsewhere");
            builder.AddAttribute(28, "role", "status");
            builder.AddContent(29,
                "These settings were changed somewhere else. Your unsaved edits have been kept — saving will "
                + "overwrite the newer values. ");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "settings-changed-elsewhere-dismiss");
            builder.AddAttribute(33, "data-testid", "settings-changed-elsewhere-dismiss");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissChangedElsewhere));
            builder.AddContent(35, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<ConfirmDialog>(36);
        // The dialog is open exactly while a navigation is held. Confirming or cancelling it
        // clears the hold.
        builder.AddComponentParameter(37, "IsOpen", _pendingNavigation is not null);
        builder.AddComponentParameter(38, "Title", "Discard unsaved changes?");
        builder.AddComponentParameter(39, "Message", "You have unsaved settings changes. If you leave now they will be lost.");
        builder.AddComponentParameter(40, "ConfirmLabel", "Discard changes");
        builder.AddComponentParameter(41, "CancelLabel", "Keep editing");
        builder.AddComponentParameter(42, "IsDestructive", true);
        builder.AddComponentParameter(43, "OnConfirmed", EventCallback.Factory.Create(this, ConfirmDiscard));
        builder.AddComponentParameter(44, "OnCancelled", EventCallback.Factory.Create(this, CancelDiscard));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderAppearanceTab(RenderTreeBuilder builder, int sequence)
    {
        // Each tab opens its own region, so its sequence numbers restart at 0 without colliding
        // with the shell's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-appearance");
        builder.AddAttribute(2, "data-testid", "settings-appearance");
        builder.OpenComponent<ThemeSettings>(3);
        builder.AddComponentParameter(4, "Selected", _theme);
        builder.AddComponentParameter(5, "OnThemeChanged",
            EventCallback.Factory.Create<ThemeSettings.ThemePreference>(this, ApplyThemeAsync));
        builder.CloseComponent();
        builder.OpenComponent<ImageSizeSettings>(6);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPanesTab(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-panes");
        builder.AddAttribute(2, "data-testid", "settings-panes");
        if (_settings is null)
        {
            RenderLoading(builder, 3, "settings-panes-loading");
        }
        else
        {
            builder.AddMarkupContent(4, "<h3 class=\"settings-section-title\">Message Pane</h3>");
            builder.AddMarkupContent(5, "<p class=\"settings-section-hint\">Choose what is visible in the message pane</p>");
            RenderToggle(builder, 6, "settings-panes-datetime", _settings.ShowDateTimeToggle,
                ToggleCallback((s, on) => s with { ShowDateTimeToggle = on }), "Show Date/time toggle");
            RenderToggle(builder, 7, "settings-panes-tapbacks", _settings.ShowTapbacksToggle,
                ToggleCallback((s, on) => s with { ShowTapbacksToggle = on }), "Show Tapbacks");
            builder.AddMarkupContent(8, "<h3 class=\"settings-section-title\">People Pane</h3>");
            builder.AddMarkupContent(9, "<p class=\"settings-section-hint\">Choose which toolbar toggles are visible in the people pane</p>");
            RenderToggle(builder, 10, "settings-panes-deleted", _settings.ShowDeletedToggle,
                ToggleCallback((s, on) => s with { ShowDeletedToggle = on }), "Show Deleted toggle");
            RenderToggle(builder, 11, "settings-panes-unknown", _settings.ShowUnknownToggle,
                ToggleCallback((s, on) => s with { ShowUnknownToggle = on }), "Show Unknown toggle");
            RenderToggleFailure(builder, 12);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderStorageTab(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-storage");
        builder.AddAttribute(2, "data-testid", "settings-storage");
        builder.AddMarkupContent(3, "<h3 class=\"settings-section-title\">Storage</h3>");
        if (_settings is null)
        {
            RenderLoading(builder, 4, "settings-general-loading");
        }
        else
        {
            // The location line and the override note are shown only when the service reports a
            // non-blank root.
            if (!string.IsNullOrWhiteSpace(_settings.StorageRoot))
            {
                builder.OpenElement(5, "p");
                builder.AddAttribute(6, "class", "settings-storage-root");
                builder.AddAttribute(7, "data-testid", "settings-storage-root");
                builder.AddContent(8, "Storage location: ");
                builder.AddContent(9, _settings.StorageRoot);
                builder.CloseElement();
                if (_settings.StorageRootIsOverridden)
                {
                    builder.AddMarkupContent(10,
                        "<p class=\"settings-storage-root-override\" data-testid=\"settings-storage-root-override\">"
                        + "Overridden by the WeltaVio_STORAGE_ROOT environment variable. "
                        + "Changing the configured location will have no effect while it is set.</p>");
                }
            }

            // The location editor is hidden while the environment variable overrides the root,
            // since a new setting would have no effect.
            if (!_settings.StorageRootIsOverridden)
            {
                RenderStorageLocation(builder, 11);
            }

            // A null or empty path list leaves the whole paths block out, note included.
            if (_settings.StoragePaths is { Count: > 0 } paths)
            {
                RenderStoragePaths(builder, 12, paths);
            }

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "settings-export-folder");
            builder.AddAttribute(15, "data-testid", "settings-export-folder");
            builder.AddMarkupContent(16, "<span class=\"settings-field-label\">Default folder for PDF and archive exports</span>");
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "text");
            builder.AddAttribute(19, "class", "settings-export-folder-input");
            builder.AddAttribute(20, "data-testid", "settings-export-folder-input");
            builder.AddAttribute(21, "aria-label", "Default export folder");
            builder.AddAttribute(22, "value", BindConverter.FormatValue(_defaultExportFolder));
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(
                this, value => _defaultExportFolder = value ?? string.Empty, _defaultExportFolder));
            // The binder updates the value attribute, so the field shows the bound value after
            // each change.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "btn btn-primary settings-general-save");
            builder.AddAttribute(27, "data-testid", "settings-general-save");
            // Save is enabled only when something differs from the baseline and no save is
            // running. It covers both the snapshot and the export folder.
            builder.AddAttribute(28, "disabled", _busy || !IsDirty);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveGeneralAsync));
            builder.AddContent(30, "Save");
            builder.CloseElement();

            RenderToggleFailure(builder, 31);
            if (_saveMessage is { } saveMessage)
            {
                RenderStatusMessage(builder, 32, "settings-general-message", saveMessage, _saveSucceeded);
            }
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderStorageLocation(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-storage-location");
        builder.AddAttribute(2, "data-testid", "settings-storage-location");
        builder.AddMarkupContent(3, "<span class=\"settings-field-label\">Change storage location</span>");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "text");
        builder.AddAttribute(6, "class", "settings-storage-location-input");
        builder.AddAttribute(7, "data-testid", "settings-storage-location-input");
        builder.AddAttribute(8, "aria-label", "New storage location");
        builder.AddAttribute(9, "placeholder", "Full path to a folder, ending in \\WeltaVio");
        builder.AddAttribute(10, "disabled", _storageRootBusy);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(_storageRootInput));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(
            this, value => _storageRootInput = value ?? string.Empty, _storageRootInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(13,
            "<p class=\"settings-storage-location-notice\" data-testid=\"settings-storage-location-notice\">"
            + "Existing backups and message history are <strong>not moved</strong>. They "
            + "stay where they are and are not deleted, and WeltaVio will not read them "
            + "from the new location — each device's next backup will be a full one. "
            + "To keep your existing data, quit WeltaVio, move the WeltaVio folder "
            + "yourself, then set the new location here.</p>");
        builder.AddMarkupContent(14,
            "<p class=\"settings-storage-location-restart\" data-testid=\"settings-storage-location-restart\">"
            + "Takes effect the next time WeltaVio starts. Restart WeltaVio when "
            + "you're ready — nothing changes until you do.</p>");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn btn-primary settings-storage-location-save");
        builder.AddAttribute(18, "data-testid", "settings-storage-location-save");
        // A blank field keeps the button disabled. SaveStorageRootAsync also rejects it on its
        // own.
        builder.AddAttribute(19, "disabled", _storageRootBusy || string.IsNullOrWhiteSpace(_storageRootInput));
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveStorageRootAsync(false)));
        builder.AddContent(21, "Set location");
        builder.CloseElement();

        // While the confirm prompt is showing, the status line is replaced by it. The stored
        // message is shown inside the prompt instead.
        if (_storageRootNeedsConfirm)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "settings-storage-location-confirm");
            builder.AddAttribute(24, "data-testid", "settings-storage-location-confirm");
            builder.AddAttribute(25, "role", "alert");
            builder.OpenElement(26, "p");
            builder.AddContent(27, _storageRootMessage);
            builder.CloseElement();
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "btn btn-danger settings-storage-location-confirm-yes");
            builder.AddAttribute(31, "data-testid", "settings-storage-location-confirm-yes");
            builder.AddAttribute(32, "disabled", _storageRootBusy);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveStorageRootAsync(true)));
            builder.AddContent(34, "Use this folder anyway");
            builder.CloseElement();
            builder.AddMarkupContent(35, " ");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "class", "btn settings-storage-location-confirm-no");
            builder.AddAttribute(39, "data-testid", "settings-storage-location-confirm-no");
            builder.AddAttribute(40, "disabled", _storageRootBusy);
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelStorageRootConfirm));
            builder.AddContent(42, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_storageRootMessage is { } message)
        {
            RenderStatusMessage(builder, 43, "settings-storage-location-message", message, _storageRootSucceeded);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderStoragePaths(RenderTreeBuilder builder, int sequence, IReadOnlyList<StoragePathEntry> paths)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-storage-paths");
        builder.AddAttribute(2, "data-testid", "settings-storage-paths");
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "settings-storage-paths-note");
        builder.AddAttribute(5, "data-testid", "settings-storage-paths-note");
        builder.AddContent(6,
            "Where each file and folder is kept. Anything created only when first "
            + "needed is marked \"not created yet\" until it exists.");
        builder.CloseElement();

        foreach (var group in StoragePathGroups(paths))
        {
            builder.OpenElement(7, "h4");
            builder.AddAttribute(8, "class", "settings-storage-paths-heading");
            builder.AddContent(9, group.Heading);
            builder.CloseElement();

            builder.OpenElement(10, "dl");
            builder.AddAttribute(11, "class", "settings-storage-path-list");
            foreach (var entry in group.Entries)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "settings-storage-path");
                builder.AddAttribute(14, "data-testid", SettingsCaptureSurface.StoragePathRowTestId(entry.Label));

                builder.OpenElement(15, "dt");
                builder.AddAttribute(16, "class", "settings-storage-path-label");
                builder.AddContent(17, entry.Label);
                builder.AddMarkupContent(18, " ");
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "settings-storage-path-scope");
                builder.AddContent(21, entry.IsMachineShared ? "shared" : "this workspace");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "dd");
                builder.AddAttribute(23, "class", "settings-storage-path-value");
                builder.AddContent(24, entry.Path);
                // Exists is three-state. False means the item is not there yet, null means it
                // could not be checked, and true shows no marker.
                if (entry.Exists == false)
                {
                    builder.AddMarkupContent(25, "<span class=\"settings-storage-path-absent\">not created yet</span>");
                }
                else if (entry.Exists is null)
                {
                    builder.AddMarkupContent(26, "<span class=\"settings-storage-path-absent\">could not be checked</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderPrivacyUpdatesTab(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-privacy-updates");
        builder.AddAttribute(2, "data-testid", "settings-privacy-updates");
        builder.AddMarkupContent(3, "<h3 class=\"settings-section-title\">Privacy</h3>");
        // Without a snapshot the toggles are skipped, but auto-redact, updates and licence still
        // render because they do not depend on it.
        if (_settings is not null)
        {
            RenderToggle(builder, 4, "settings-link-previews", _settings.EnableLinkPreviews,
                ToggleCallback((s, on) => s with { EnableLinkPreviews = on }), "Enable link preview thumbnails");
            RenderToggle(builder, 5, "settings-notifications", _settings.ShowNotifications,
                ToggleCallback((s, on) => s with { ShowNotifications = on }), "Show desktop notifications");
            RenderHint(builder, 6, "settings-notifications-hint",
                "When off, WeltaVio raises no Windows notifications at all — including the prompt "
                + "asking you to unlock your device so a backup can start.");
            RenderToggleFailure(builder, 7);
        }

        builder.OpenComponent<AutoRedactConfig>(8);
        builder.AddComponentParameter(9, "OnManageRequested", EventCallback.Factory.Create(this, OnManageAutoRedact));
        builder.CloseComponent();
        builder.OpenComponent<UpdatesTab>(10);
        builder.CloseComponent();
        builder.OpenComponent<LicenseTab>(11);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderAdvancedTab(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-advanced");
        builder.AddAttribute(2, "data-testid", "settings-advanced");
        // The USB section needs the current mode, so it is omitted entirely until the snapshot
        // loads.
        if (_settings is not null)
        {
            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "settings-usb-mux");
            builder.AddAttribute(5, "data-testid", "settings-usb-mux");
            builder.AddMarkupContent(6, "<h3 class=\"settings-section-title\">USB connection</h3>");
            builder.OpenElement(7, "select");
            builder.AddAttribute(8, "aria-label", "USB connection");
            // The select shows the saved mode from the snapshot. A refused change rolls back to it
            // through PersistToggleAsync.
            builder.AddAttribute(9, "value", _settings.UsbMux);
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PersistUsbMuxAsync));
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", UsbMuxMode.Automatic);
            builder.AddContent(13, "Automatic");
            builder.CloseElement();
            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", UsbMuxMode.AppleDevices);
            builder.AddContent(16, "Apple Devices app");
            builder.CloseElement();
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", UsbMuxMode.BuiltIn);
            builder.AddContent(19, "Built in (no Apple software)");
            builder.CloseElement();
            builder.CloseElement();
            RenderHint(builder, 20, "settings-usb-mux-hint",
                "Automatic uses the Apple Devices app when it is installed, and WeltaVio's "
                + "built-in connection when it is not. "
                + "A change takes effect the next time the WeltaVio service restarts.");
            builder.CloseElement();
        }

        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "class", "settings-experimental");
        builder.AddAttribute(23, "data-testid", "settings-experimental");
        builder.AddMarkupContent(24, "<h3 class=\"settings-section-title\">Experimental Features</h3>");
        builder.AddMarkupContent(25,
            "<p class=\"settings-experimental-disclaimer\" data-testid=\"settings-experimental-disclaimer\">"
            + "Experimental features are unfinished and may change or be removed. Enable them only "
            + "if you understand the risks — they can behave unexpectedly.</p>");
        if (_settings is null)
        {
            RenderLoading(builder, 26, "settings-experimental-loading");
        }
        else
        {
            RenderToggle(builder, 27, "settings-network-backup", _settings.NetworkBackupEnabled,
                ToggleCallback((s, on) => s with { NetworkBackupEnabled = on }), "Enable network (Wi-Fi) backup");
            RenderHint(builder, 28, "settings-network-backup-hint",
                "When off, WeltaVio only backs up over a USB cable. Turning this on lets a paired "
                + "device back up over Wi-Fi — an experimental transport.");
            RenderToggle(builder, 29, "settings-show-device-diagnostics", _settings.ShowDeviceDiagnostics,
                ToggleCallback((s, on) => s with { ShowDeviceDiagnostics = on }), "Show device diagnostics");
            RenderHint(builder, 30, "settings-show-device-diagnostics-hint",
                "Adds a storage-footprint, diagnostics and chat-integrity panel below the device "
                + "cards. Off by default — these are troubleshooting surfaces, not everyday reading.");
            RenderToggleFailure(builder, 31);
        }
        builder.CloseElement();

        builder.OpenComponent<WindowStateSettings>(32);
        builder.CloseComponent();
        builder.OpenComponent<ShortcutsReference>(33);
        builder.CloseComponent();
        builder.OpenComponent<LogsViewer>(34);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderToggle(
        RenderTreeBuilder builder,
        int sequence,
        string testId,
        bool isChecked,
        EventCallback<ChangeEventArgs> onChange,
        string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "settings-toggle");
        builder.AddAttribute(2, "data-testid", testId);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", isChecked);
        builder.AddAttribute(6, "onchange", onChange);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "settings-toggle-label");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderHint(RenderTreeBuilder builder, int sequence, string testId, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-experimental-hint");
        builder.AddAttribute(2, "data-testid", testId);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderLoading(RenderTreeBuilder builder, int sequence, string testId)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-general-loading");
        builder.AddAttribute(2, "data-testid", testId);
        builder.AddContent(3, "Loading settings…");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderToggleFailure(RenderTreeBuilder builder, int sequence)
    {
        // No message means nothing is rendered, not even the region.
        if (_toggleFailureMessage is not { } message)
        {
            return;
        }

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-general-message settings-general-error");
        builder.AddAttribute(2, "data-testid", "settings-toggle-failure");
        builder.AddAttribute(3, "role", "alert");
        builder.AddContent(4, message);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderStatusMessage(RenderTreeBuilder builder, int sequence, string testId, string message, bool succeeded)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "settings-general-message " + (succeeded ? "settings-general-ok" : "settings-general-error"));
        builder.AddAttribute(2, "data-testid", testId);
        // Success is announced politely as status. Failure uses alert so assistive tech
        // interrupts.
        builder.AddAttribute(3, "role", succeeded ? "status" : "alert");
        builder.AddContent(4, message);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Groups the storage paths under their headings, in a fixed order, and
    /// leaves out headings with no entries.
    /// </summary>
    private static IEnumerable<StoragePathGroup> StoragePathGroups(IReadOnlyList<StoragePathEntry> entries)
    {
        (string Heading, StoragePathKind Kind)[] groups =
        [
            ("Folders", StoragePathKind.Folder),
            ("Configuration files", StoragePathKind.ConfigurationFile),
            ("Log files", StoragePathKind.LogFile),
        ];

        // The groups come out in the fixed order above. A kind outside these three is never shown,
        // and an empty heading is dropped.
        return groups
            .Select(g => new StoragePathGroup(g.Heading, entries.Where(e => e.Kind == g.Kind).ToList()))
            .Where(g => g.Entries.Count > 0);
    }

    protected override void OnInitialized()
    {
        // Seed the theme picker from the persisted theme preference BEFORE
        // OnInitializedAsync's snapshot fetch resolves — so the first frame
        // already shows the right choice.
        if (ServiceProvider.GetService(typeof(IWebSessionPersistence)) is WebSessionPersistence persistence &&
            persistence.ThemePreference is { } seed)
        {
            // Only a persisted preference seeds the picker. Otherwise _theme keeps the enum's
            // default member.
            _theme = seed;
        }

        // Section departure guard: section changes reach this shell through
        // the section navigator, not through the host's callbacks — without a
        // guard, leaving the panel would silently drop unsaved edits.
        if (ServiceProvider.GetService(typeof(ISectionNavigator)) is ISectionNavigator navigator)
        {
            _navigator = navigator;
            // The guard stays registered until Dispose releases it. A shell that is never disposed
            // would keep vetoing departures from Settings.
            _departureGuard = navigator.RegisterDepartureGuard(
                AppSection.Settings,
                CanLeaveSettings);
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Until this returns, _settings is null and every tab that needs it renders its loading or
        // empty state.
        _settings = await Settings.GetSettingsAsync();
        // Both fields point at the same snapshot, so the panel starts clean.
        _savedSettings = _settings;
        _defaultExportFolder = _savedDefaultExportFolder = _settings?.DefaultExportFolder ?? string.Empty;

        // Subscribe for the duration of the open panel only, so changes made
        // in another window or on a paired device show up here.
        await SubscribeToSettingsBroadcastAsync();
    }

    private async Task SubscribeToSettingsBroadcastAsync()
    {
        if (ServiceProvider.GetService(typeof(ISettingsEventSource)) is not ISettingsEventSource source)
        {
            return;
        }

        try
        {
            // The panel's lifetime is bounded by Dispose, not by a token, so start-up is not
            // cancelled here.
            await source.EnsureStartedAsync(CancellationToken.None);
            // The subscription handle is kept so Dispose can stop the broadcasts when the panel
            // closes.
            _settingsSubscription = source.SubscribeSettingsChanged(OnServiceSettingsChanged);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A panel that cannot subscribe is still a usable panel: it reads on
            // open and pushes on save. The miss is recorded in the diagnostics
            // log rather than the status line.
            if (ServiceProvider.GetService(typeof(IClientDiagnosticsLog)) is IClientDiagnosticsLog diagnostics)
            {
                diagnostics.Log(
                    ClientLogLevel.Warning,
                    "LiveUpdates",
                    $"Settings live-refresh subscription failed to start: {exception.Message}");
            }
        }
    }

    private void OnServiceSettingsChanged(ServiceSettingsChangedEvent changed)
    {
        if (_settings is null)
        {
            return;
        }

        // Record equality compares the snapshots by value. An edit that is flipped back to its
        // saved value therefore reads as clean and lets the refresh apply.
        if (_settings != _savedSettings)
        {
            // The user has unsaved edits. The refresh is withheld rather than
            // merged: quietly replacing whatever they have typed is what this
            // avoids. The notice tells them the settings changed elsewhere.
            _changedElsewhere = true;
        }
        else
        {
            // No edits in flight, so carry the changed options over and keep
            // the rest.
            _settings = _settings with
            {
                EnableLinkPreviews = changed.EnableLinkPreviews,
                ShowNotifications = changed.ShowNotifications,
                NetworkBackupEnabled = changed.NetworkBackupEnabled,
                ShowDeviceDiagnostics = changed.ShowDeviceDiagnostics,
                StorageRoot = changed.StorageRoot,
                StorageRootIsOverridden = changed.StorageRootIsOverridden,
            };
            // The refreshed snapshot becomes the baseline too. Without this, the carried-over
            // values would read as unsaved edits and trip the discard prompt.
            _savedSettings = _settings;
        }

        // Broadcasts arrive outside the renderer's context, so the re-render is marshalled through
        // InvokeAsync rather than calling StateHasChanged directly.
        ObserveRender(InvokeAsync(StateHasChanged));
    }

    private void ObserveRender(Task render)
    {
        // A render that already finished needs no continuation. Only the still-pending or faulted
        // case is observed.
        if (render.IsCompletedSuccessfully)
        {
            return;
        }

        // The static lambda takes the shell through its state argument so it captures nothing.
        // With OnlyOnFaulted it runs only when the render fails, so a faulted render is observed
        // rather than left unobserved.
        render.ContinueWith(
            static (task, state) =>
            {
                var shell = (SettingsShell)state!;
                if (shell.ServiceProvider.GetService(typeof(IClientDiagnosticsLog)) is IClientDiagnosticsLog diagnostics)
                {
                    // A failed re-render goes to the diagnostics log, not to a
                    // status line in the shell.
                    diagnostics.Log(
                        ClientLogLevel.Warning,
                        "LiveUpdates",
                        $"Settings panel re-render failed after a settings broadcast: {task.Exception?.GetBaseException().Message}");
                }
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    private void DismissChangedElsewhere()
    {
        _changedElsewhere = false;
    }

    /// <summary>
    /// The export folder compares ordinally, so a change of letter case alone counts as an edit.
    /// </summary>
    private bool IsDirty =>
        (_settings is not null && _settings != _savedSettings) ||
        !string.Equals(_defaultExportFolder, _savedDefaultExportFolder, StringComparison.Ordinal);

    /// <summary>
    /// Whether moving away is currently refused. While a toggle persist is in
    /// flight the snapshot differs from the saved one only by that pending
    /// toggle, so only an unsaved export folder counts then.
    /// </summary>
    private bool BlocksNavigation => _togglesInFlight > 0
        ? !string.Equals(_defaultExportFolder, _savedDefaultExportFolder, StringComparison.Ordinal)
        : IsDirty;

    /// <summary>
    /// Persist a single-toggle change immediately. Each server-backed toggle
    /// round-trips through <see cref="ISettingsClient.UpdateSettingsAsync"/>
    /// against the *current* snapshot with only that flag changed — no Save
    /// button. The local copy already reflects the new value, so a failure
    /// rolls it back to what the service last accepted.
    /// </summary>
    private async Task PersistToggleAsync(Func<SettingsSnapshot, SettingsSnapshot> mutate)
    {
        if (_settings is null)
        {
            return;
        }

        // The mutation is applied to the current snapshot, so toggles flipped in quick succession
        // build on each other. Each persist sends the whole snapshot as it stood when that toggle
        // changed.
        var mutated = mutate(_settings);
        _settings = mutated;
        _toggleFailureMessage = null;
        // Created once and reused for every toggle, so one persister sees all pending attempts and
        // can mark an older one as superseded.
        _togglePersister ??= new SettingsTogglePersister(Settings);
        // The in-flight count is what BlocksNavigation reads. It is decremented in the finally
        // block so a throwing persist cannot leave navigation judged by the export folder alone
        // for good.
        _togglesInFlight++;
        TogglePersistOutcome outcome;
        try
        {
            // Persist what the control holds, with nothing folded in.
            outcome = await _togglePersister.PersistAsync(mutated);
        }
        finally
        {
            _togglesInFlight--;
        }

        switch (outcome)
        {
            case TogglePersistOutcome.Persisted:
                // The accepted snapshot becomes the new baseline.
                _savedSettings = mutated;
                // A stale "Settings saved." or failure line from the Save button would now
                // describe an older state, so it is cleared.
                _saveMessage = null;
                break;

            case TogglePersistOutcome.Failed:
                // Restore from the service's last accepted snapshot rather than
                // saving whatever happens to be newer: the stale copy would look
                // dirty and hand the refused value straight back to Save.
                _settings = _savedSettings ?? _settings;
                _toggleFailureMessage =
                    "Couldn't save that change. You may not have permission to change settings — the setting has been left as it was.";
                break;

            case TogglePersistOutcome.Superseded:
                // A newer edit of the same setting owns the outcome; neither its
                // value nor its failure should be attributed to this attempt.
                break;
        }

        // The await above returns control to the event callback early. This explicit render shows
        // the rolled-back value or the accepted one once the outcome is known.
        StateHasChanged();
    }

    private EventCallback<ChangeEventArgs> ToggleCallback(Func<SettingsSnapshot, bool, SettingsSnapshot> apply) =>
        EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => PersistToggleAsync(s => apply(s, e.Value is bool on && on)));

    // Handlers return Task so the event callback awaits the persist and
    // re-renders once it settles.
    private Task PersistUsbMuxAsync(ChangeEventArgs e)
    {
        // The option values are the UsbMuxMode members rendered as strings, so the posted value
        // parses back to the same member. It goes through the same persist-and-roll-back path as
        // the checkboxes.
        return PersistToggleAsync(s => s with { UsbMux = Enum.Parse<UsbMuxMode>((string)e.Value!) });
    }

    private void RequestTabSwitch(TabId tab)
    {
        // Clicking the active tab never raises the discard prompt.
        if (tab == _activeTab)
        {
            return;
        }

        // A refused switch is remembered rather than dropped, so confirming the dialog still lands
        // on the tab that was asked for.
        if (BlocksNavigation)
        {
            _pendingNavigation = PendingNavigation.ToTab(tab);
            return;
        }

        _activeTab = tab;
    }

    private bool CanLeaveSettings(AppSection destination)
    {
        if (!BlocksNavigation)
        {
            return true;
        }

        // A later refused departure replaces any navigation already held. Only the most recent
        // destination is retried.
        _pendingNavigation = PendingNavigation.ToSection(destination);

        // The guard runs outside this component's event handling, so re-render
        // explicitly to show the discard prompt.
        _ = InvokeAsync(StateHasChanged);
        // Returning false holds the navigation. ConfirmDiscard retries it later through the
        // navigator.
        return false;
    }

    private void ConfirmDiscard()
    {
        var pending = _pendingNavigation;
        // The pending move is cleared before acting on it. This closes the prompt, and a dialog
        // event fired twice finds nothing and returns.
        _pendingNavigation = null;
        if (pending is null)
        {
            return;
        }

        // Discard means the last accepted snapshot, not the last loaded one, so toggles that
        // persisted are kept.
        _settings = _savedSettings;
        _defaultExportFolder = _savedDefaultExportFolder;
        _saveMessage = null;
        _toggleFailureMessage = null;
        // The unsaved edits are abandoned, so the notice that withheld a
        // refresh has nothing left to protect.
        _changedElsewhere = false;

        if (pending.Tab is { } tab)
        {
            _activeTab = tab;
        }
        else if (pending.Section is { } section)
        {
            // Retry the held navigation; with the edits discarded the guard
            // now lets it through.
            _navigator?.Navigate(section);
        }
    }

    private void CancelDiscard()
    {
        _pendingNavigation = null;
    }

    private async Task ApplyThemeAsync(ThemeSettings.ThemePreference theme)
    {
        // The field is set before the awaits, so the picker keeps the new choice even if resolving
        // or applying the theme is slow.
        _theme = theme;

        // Drive the resolved theme via the shared service so every theme
        // reader on the page follows, then remember the preference.
        if (ServiceProvider.GetService(typeof(IThemeToggleService)) is IThemeToggleService themes)
        {
            // The preference may be System, so it is resolved to a concrete light or dark theme
            // before the shared service is told.
            await themes.SetAsync(await ResolveThemeAsync(theme));
        }

        if (ServiceProvider.GetService(typeof(IWebSessionPersistence)) is WebSessionPersistence persistence)
        {
            // The preference is recorded as chosen, including System, not as the resolved theme.
            // The next open seeds the picker with it.
            persistence.RecordThemePreference(theme);
        }
    }

    private async Task<AppTheme> ResolveThemeAsync(ThemeSettings.ThemePreference theme) => theme switch
    {
        ThemeSettings.ThemePreference.Light => AppTheme.Light,
        ThemeSettings.ThemePreference.Dark => AppTheme.Dark,
        _ => await PrefersDarkSchemeAsync() ? AppTheme.Dark : AppTheme.Light,
    };

    /// <summary>
    /// Reads the OS colour scheme through the page's
    /// <c>weltavioPrefersDarkScheme</c> helper. A JS failure, or a runtime
    /// that is not available, is treated as light.
    /// </summary>
    private async Task<bool> PrefersDarkSchemeAsync()
    {
        if (ServiceProvider.GetService(typeof(IJSRuntime)) is not IJSRuntime js)
        {
            return false;
        }

        try
        {
            return await js.InvokeAsync<bool>("weltavioPrefersDarkScheme");
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // If the helper throws in the page, the theme falls back to light.
            return false;
        }
        catch (InvalidOperationException)
        {
            // The runtime cannot run JS calls yet, for example while prerendering, so the theme
            // falls back to light.
            return false;
        }
    }

    /// <summary>
    /// Sends the in-progress <see cref="_settings"/> snapshot through
    /// <see cref="ISettingsClient.UpdateSettingsAsync"/>; an accepted save
    /// becomes the new last-saved baseline, a refused one keeps the panel dirty
    /// so the user can retry.
    /// </summary>
    private async Task SaveGeneralAsync()
    {
        if (_settings is null)
        {
            return;
        }

        _busy = true;
        _saveMessage = null;
        try
        {
            // The whole in-progress snapshot is sent. Any unsaved differences, including values
            // changed elsewhere since the notice appeared, are written over.
            var toSave = _settings with { DefaultExportFolder = _defaultExportFolder };
            var result = await Settings.UpdateSettingsAsync(toSave);
            if (result.Success)
            {
                // Both baselines move together only on success. A refusal leaves IsDirty true so
                // Save stays enabled for a retry.
                _savedSettings = _settings = toSave;
                _savedDefaultExportFolder = _defaultExportFolder;
                _saveSucceeded = true;
                _saveMessage = "Settings saved.";
                // The save overwrote the externally changed values with the
                // user's edits, so the notice no longer applies.
                _changedElsewhere = false;
            }
            else
            {
                _saveSucceeded = false;
                _saveMessage = "Couldn't save settings. You may not have permission to change them.";
            }
        }
        finally
        {
            // The busy flag is cleared even if the call throws, so the Save button is not left
            // disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Applies the typed storage location (the Storage Location section's
    /// explicit Set-location button) through
    /// <see cref="ISettingsClient.SetStorageRootAsync"/>. The new root does not
    /// take effect until the next launch, so an accepted apply asks for a
    /// restart; a refusal is either an error message or — when
    /// <paramref name="confirmNonEmpty"/> wasn't supplied for a populated
    /// location — a warning with an explicit "Use this folder anyway" confirm.
    /// </summary>
    private async Task SaveStorageRootAsync(bool confirmNonEmpty)
    {
        // Leading and trailing spaces are not part of the path sent. A whitespace-only input
        // returns before any flag changes.
        var target = _storageRootInput?.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        _storageRootBusy = true;
        // The prompt and the message are cleared before the call, so a retry never shows the
        // previous outcome alongside the new one.
        _storageRootNeedsConfirm = false;
        _storageRootMessage = null;
        try
        {
            var result = await Settings.SetStorageRootAsync(target, confirmNonEmpty);
            if (result.Success)
            {
                _storageRootSucceeded = true;
                _storageRootMessage =
                    $"Storage location set to {target}. Restart WeltaVio for it to take effect. "
                    + "Your existing backups and messages have not been moved.";
                // The field is cleared only on success. A refusal leaves the typed path in place
                // for correction.
                _storageRootInput = string.Empty;
                return;
            }

            // This code is the service's refusal for a populated folder. It switches the section
            // to the confirm prompt, whose "Use this folder anyway" button repeats the call with
            // confirmation.
            if (result.ErrorCode == "STORAGE_ROOT_NOT_EMPTY")
            {
                _storageRootSucceeded = false;
                _storageRootNeedsConfirm = true;
                _storageRootMessage = result.ErrorMessage;
                return;
            }

            _storageRootSucceeded = false;
            // The service's own message is preferred, and the generic text is used only when it
            // sends none.
            _storageRootMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "Couldn't change the storage location. You may not have permission to change it."
                : result.ErrorMessage;
        }
        finally
        {
            // Cleared in finally so the input and buttons are enabled again whatever the outcome.
            _storageRootBusy = false;
        }
    }

    /// <summary>
    /// Cancels a pending non-empty-location confirmation: leaves the stored
    /// location unchanged and discards the pending prompt.
    /// </summary>
    private void CancelStorageRootConfirm()
    {
        // Only local prompt state changes here. No call is made, so the configured location stays
        // as it was.
        _storageRootNeedsConfirm = false;
        _storageRootSucceeded = false;
        _storageRootMessage = "Storage location unchanged.";
    }

    public void Dispose()
    {
        // Releasing the guard lets the section be left freely. Releasing the subscription stops
        // broadcasts reaching a component that has been disposed.
        _departureGuard?.Dispose();
        _settingsSubscription?.Dispose();
    }

    /// <summary>
    /// What the dirty-guard is holding a move-away for: a tab switch within
    /// the shell or a section change from the host nav.
    /// </summary>
    private sealed record PendingNavigation(TabId? Tab, AppSection? Section)
    {
        /// <summary>
        /// Exactly one of the two fields is set, and ConfirmDiscard checks Tab first.
        /// </summary>
        internal static PendingNavigation ToTab(TabId tab) => new(tab, null);

        internal static PendingNavigation ToSection(AppSection section) => new(null, section);
    }
}
