/*
 * Renders one device as a Blazor card whose contents are computed from the parent-supplied Device,
 * Readiness and NowLocal parameters on each render, mostly through DeviceCardPresentation helpers.
 * The card never acts on the device itself: the menu and action handlers raise EventCallbacks,
 * passing the device's Udid where the parent needs it. The only state the component owns is the
 * two flags that keep the overflow menu's open state in step with its disclosure toggle events.
 */
using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Transfers;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Transfers;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.App.Client.Components.Device;

public partial class DeviceCard : ComponentBase
{
    /// <summary>
    /// Open state of the overflow menu; flipped only by OnMenuToggled and cleared by CloseMenu.
    /// </summary>
    private bool _menuOpen;
    /// <summary>
    /// Set by CloseMenu so the next toggle event is swallowed instead of reopening the menu.
    /// </summary>
    private bool _dismissing;

    [Parameter, EditorRequired]
    public IDeviceClient Client { get; set; } = default!;

    [Parameter, EditorRequired]
    public DeviceInfo Device { get; set; } = default!;

    [Parameter]
    public DeviceProgressView? LiveProgress { get; set; }

    [Parameter]
    public DeviceReadinessView? Readiness { get; set; }

    [Parameter]
    public DateTime? NowLocal { get; set; }

    [Parameter]
    public EtrDisplayMode EtrMode { get; set; }

    [Parameter]
    public EventCallback EtrModeToggled { get; set; }

    /// <summary>
    /// Falls back to the machine clock when the parent gives no time; the value is converted from
    /// local to UTC before being used for card state.
    /// </summary>
    private DateTime NowUtc => (NowLocal ?? DateTime.Now).ToUniversalTime();

    [Parameter]
    public EventCallback CommandCompleted { get; set; }

    [Parameter]
    public EventCallback<string> BrowseMessages { get; set; }

    [Parameter]
    public EventCallback<string> ViewLog { get; set; }

    [Parameter]
    public EventCallback<string> BackupDetails { get; set; }

    [Parameter]
    public bool NetworkBackupEnabled { get; set; }

    private DeviceCardState CardState => DeviceCardPresentation.Derive(Device, NowUtc);

    /// <summary>
    /// A transport-blocked network backup overrides the readiness-based accent.
    /// </summary>
    private string AccentClass
        => NetworkBackupBlocked ? "accent-syncing" : DeviceCardPresentation.AccentCssClass(CardState, Readiness?.Readiness);

    private bool IsDimmed => DeviceCardPresentation.IsDimmed(CardState);

    private string ConnectivityLabel
        => DeviceStatePresentation.ConnectivityLabel(Device.Connectivity, NetworkBackupEnabled);

    private bool NetworkBackupBlocked => DeviceCardPresentation.IsBackupBlockedByTransport(Device, NetworkBackupEnabled);

    private bool BackupRefusedByService => DeviceCardPresentation.IsBackupRefusedByService(Device.DeviceState);

    /// <summary>
    /// Every state except Unauthorized counts as trusted.
    /// </summary>
    private bool IsTrusted => Device.DeviceState != DeviceState.Unauthorized;

    private string DeviceGlyph => Device.DeviceModel.Contains("iPad", StringComparison.OrdinalIgnoreCase) ? "▭" : "▯";

    /// <summary>Apple model code → marketing name (single source: DeviceModelNames).</summary>
    private string FriendlyModel => DeviceModelNames.GetMarketingName(Device.DeviceModel);

    private bool IsWifiHeld => Device.Connectivity == DeviceConnectivity.WifiHeld;

    private string LastBackupText => DeviceCardPresentation.LastBackupText(Device);

    private string LastSeenText => DeviceCardPresentation.LastSeenText(Device);

    private string BackupTypeSuffix => DeviceCardPresentation.BackupTypeSuffix(Device);

    // ⋯ overflow menu — details/summary disclosure. A click inside the menu closes it; the toggle
    // event that follows the closing re-render is consumed through _dismissing so that it does not
    // flip the menu open again.
    private void OnMenuToggled()
    {
        // Example: CloseMenu sets _dismissing, the toggle event then arrives, and this branch
        // clears the flag and leaves _menuOpen false.
        if (_dismissing)
        {
            _dismissing = false;
            return;
        }

        _menuOpen = !_menuOpen;
    }

    private void CloseMenu()
    {
        // Leaves _dismissing unset when the menu is already closed, so the next real toggle is not
        // consumed.
        if (!_menuOpen)
        {
            return;
        }

        _dismissing = true;
        _menuOpen = false;
    }

    private Task OnCommandCompleted() => CommandCompleted.InvokeAsync();
    /// <summary>
    /// Each action hands the parent this device's Udid so it can identify which card was used.
    /// </summary>
    private Task OnBrowseMessages() => BrowseMessages.InvokeAsync(Device.Udid);
    private Task OnViewLog() => ViewLog.InvokeAsync(Device.Udid);
    private Task OnBackupDetails() => BackupDetails.InvokeAsync(Device.Udid);

    private static string DurationText(TimeSpan duration) => DeviceCardPresentation.DurationText(duration);
}
