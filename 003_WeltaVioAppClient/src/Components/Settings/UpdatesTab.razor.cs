using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>
/// Settings → Updates panel. Reads the cached
/// <see cref="UpdateStatusSnapshot"/> on first paint; the user can re-check
/// with "Check now", defer the next prompt by seven days, or install a
/// newly-discovered build right from this panel on direct installs. Store
/// installs get a button that opens the Store listing instead.
/// </summary>
public partial class UpdatesTab
{
    /// <summary>
    /// Length of a "Remind me later" deferral.
    /// </summary>
    private static readonly TimeSpan DeferWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Relays a launch URI to the shell for a Store install — Store installs
    /// get a launch-only button here (the Store checks for updates itself
    /// and installs once launched).
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>Facade for the update status + action RPCs.</summary>
    [Inject] private ISettingsClient Settings { get; set; } = null!;

    /// <summary>
    /// The most recent update-status snapshot from the service. Null until
    /// first paint completes — the panel renders a loading state in the
    /// interim so the user never sees a stale "up to date" line that the
    /// next refresh would visibly flip.
    /// </summary>
    private UpdateStatusSnapshot? _status;

    /// <summary>True while an action RPC (check/defer/install) is in flight.</summary>
    private bool _busy;

    /// <summary>Last service error surfaced inline under the action row.</summary>
    private string? _error;

    /// <summary>
    /// Reads the cached status row on first paint.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The loading line shows until this returns; a fault here surfaces through the component's
        // default error handling, not through _error.
        _status = await Settings.GetUpdateStatusAsync();
    }

    /// <summary>
    /// Runs a live update check and refreshes the panel from the service
    /// snapshot only when the service reports RPC success. The `_busy` flag
    /// disables the action buttons while the check is in flight.
    /// </summary>
    private async Task CheckNowAsync()
    {
        // Set before the first await so the buttons render disabled while the call is pending; the
        // finally always clears it, even if the call throws.
        _busy = true;
        _error = null;
        try
        {
            // "Check now" is an explicit, live contact with the update server — the
            // one update action that is "check on demand" rather than automatic.
            var result = await Settings.CheckForUpdatesAsync();
            // The check result replaces the whole snapshot; on failure the old snapshot stays on
            // screen with the error under it.
            if (result.Success)
            {
                _status = result;
            }
            else
            {
                _error = "Couldn't check for updates. You may not have permission to run an update check.";
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks the service to defer until the shared seven-day window and refreshes
    /// the panel from the updated snapshot when the service records it.
    /// </summary>
    private async Task DeferAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // The deadline is computed from the client clock in UTC, so a deferral made now pauses
            // reminders until this moment plus seven days.
            var until = DateTime.UtcNow.Add(DeferWindow);
            if ((await Settings.DeferUpdateAsync(until)).Success)
            {
                // The defer call only returns success, so the snapshot is read again to show the
                // recorded pause time.
                _status = await Settings.GetUpdateStatusAsync();
            }
            else
            {
                _error = "Couldn't defer the update. You may not have permission to change update settings.";
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Relays a Store launch URI to the shell and reports a failed hand-off
    /// inline.
    /// </summary>
    private async Task LaunchStoreAsync(string uri)
    {
        // Unlike the other actions this does not set _busy, so the Store button can be pressed
        // again while a launch is pending.
        var launched = await ShellInstallLauncher.RequestLaunchAsync(Js, uri);
        _error = launched
            ? null
            : "Couldn't start the update installer. Try again, or download the latest version from weltavio.example.";
    }

    /// <summary>
    /// Asks the service to apply the available update through the in-app
    /// installer path. Reports the result inline: on success the error line
    /// is cleared; on failure the service's display message is shown.
    /// </summary>
    private async Task InstallAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // A null version is passed through when no snapshot has loaded; the service decides
            // what that means.
            var result = await Settings.ApplyUpdateAsync(_status?.AvailableVersion);
            _error = result.WasLaunched ? null : result.DisplayMessage;
        }
        catch (Exception)
        {
            // Any transport / service fault on the install request: show a
            // calm reachability message instead of letting the panel throw.
            _error = "Couldn't reach the WeltaVio service to install the update. Try again in a moment.";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Short UTC-rendered timestamp string.
    /// </summary>
    private static string FormatUtc(DateTime value)
    {
        // Kind matters here: Unspecified values are treated as local time and shifted, and the
        // format uses the current culture's month names.
        return value.ToUniversalTime().ToString("MMM d, yyyy HH:mm 'UTC'");
    }
}
