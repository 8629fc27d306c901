using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Receives device-selection commands the shell pushes into the Blazor surface. Used when running under the
/// shell-hosted build, where the shell owns the navigation menu and routes user clicks back to Blazor by calling
/// <c>targetDotNet.invokeMethodAsync("Receive", {command})</c> where <c>command</c> is carried over from the shell.
/// <para>
/// The dispatcher only acts when the command originates from the shell; under the standard hosting model nothing in the
/// shell side calls this instance and the dispatcher is dormant. Subscribers register against <see cref="IActiveDeviceProvider"/>
/// and observe the change via the same <c>ActiveDeviceChanged</c> event the rest of the client already uses.
/// </para>
/// </summary>
internal sealed class ShellCommandReceiver
{
    /// <summary>Shell pushes this command when the user selects a device from its sidebar dropdown.</summary>
    public const string SelectDeviceToken = "shell.device.select";

    /// <summary>Shell pushes this command when the user clicks Sync now in its sidebar.</summary>
    public const string ForceSyncToken = "shell.device.forceSync";

    /// <summary>Shell pushes this command when the user clicks a device entry in its menu.</summary>
    public const string ManageDeviceToken = "shell.device.manage";

    /// <summary>The shell reports that it could not launch the downloaded update installer.</summary>
    public const string InstallLaunchFailedToken = "shell.update.installFailed";

    /// <summary>
    /// The shell acknowledges that it has taken the staged-restart registration, so the service may apply the
    /// update. Sent only after the registration has been taken: wiring it by host navigation instead fires once
    /// the webview has already browsed away, and the close can land before navigation begins.
    /// </summary>
    public const string RestartRegisteredToken = "shell.update.restartRegistered";

    /// <summary>Shell pushes <c>shell.nav.section:&lt;section&gt;</c> when the user selects an item in the shell menu.</summary>
    public const string NavigateToSectionToken = "shell.nav.section";

    /// <summary>Shell pushes this command when the user picks Help → Integrity report in its menu.</summary>
    public const string IntegrityReportToken = "shell.help.integrityReport";

    private readonly IActiveDeviceProvider _activeDeviceProvider;
    private readonly Func<string, Task>? _confirmToShell;
    private readonly INotificationService? _notifications;
    private readonly Func<Task>? _onRestartRegistered;
    private readonly ISectionNavigator? _navigator;

    /// <param name="activeDeviceProvider">The provider whose selection a shell command updates.</param>
    /// <param name="confirmToShell">
    /// Posts a message back to the hosting shell, used to echo a selection onward. Optional so non-shell hosts and the
    /// standalone endpoints carry on unchanged.
    /// </param>
    /// <param name="notifications">The toast surface a reported install-launch failure is shown on; optional so existing callers stand.</param>
    /// <param name="onRestartRegistered">
    /// Acknowledges the shell's restart registration once received. Optional so non-shell hosts are unaffected.
    /// </param>
    public ShellCommandReceiver(
        IActiveDeviceProvider activeDeviceProvider,
        Func<string, Task>? confirmToShell = null,
        INotificationService? notifications = null,
        Func<Task>? onRestartRegistered = null,
        ISectionNavigator? navigator = null)
    {
        _activeDeviceProvider = activeDeviceProvider;
        _confirmToShell = confirmToShell;
        _notifications = notifications;
        _onRestartRegistered = onRestartRegistered;
        _navigator = navigator;
    }

    /// <summary>Raised on <see cref="IntegrityReportToken"/>; the page's layout opens the active device's integrity report.</summary>
    public event Func<Task>? IntegrityReportRequested;

    [JSInvokable]
    public async Task Receive(string command)
    {
        if (string.IsNullOrEmpty(command))
        {
            return;
        }

        // A command may carry a parameter after the first colon (e.g. "shell.device.select:<udid>").
        int colonIndex = command.IndexOf(':');
        // Only the first colon splits the command, so a parameter that itself contains colons
        // passes through whole. For example "shell.nav.section:a:b" gives the token
        // "shell.nav.section" and the parameter "a:b".
        string token = colonIndex < 0 ? command : command.Substring(0, colonIndex);
        string parameter = colonIndex < 0 ? string.Empty : command.Substring(colonIndex + 1);

        // Unknown tokens fall through with no effect. ForceSyncToken and ManageDeviceToken have no
        // case here, so those commands are also ignored.
        switch (token)
        {
            case SelectDeviceToken:
                // A bare "shell.device.select" with no udid leaves the selection unchanged and
                // sends no echo.
                if (!string.IsNullOrEmpty(parameter))
                {
                    _activeDeviceProvider.SetActiveDevice(parameter);

                    // Echo the selection back to the shell so it learns the change came from the app itself — through the
                    // navigation link or the shell's hello replay — rather than from its own picker. Without this the shell
                    // re-renders its devices from a stale picker value and moves the selection away.
                    await ConfirmToShellAsync(parameter);
                }

                break;

            // This text matches ShellInstallLauncher.LaunchFailedMessage, so the two strings have
            // to be changed together.
            case InstallLaunchFailedToken:

                // Neither the shell host nor this receiver reports the failure back to the server: the update banner would
                // then show "awaiting restart" while the staged update sits unapplied until exit. The failure stays a
                // message the person can act on — the same shell that could not launch the installer can launch its retry.
                _notifications?.Show(
                    "Couldn't start the update installer. Try again, or download the latest version from downloads.example.",
                    ToastSeverity.Error);
                break;

            case RestartRegisteredToken:
                // Without a restart callback the acknowledgement is dropped, so the relay's
                // pending apply stays unacknowledged.
                if (_onRestartRegistered is not null)
                {
                    await _onRestartRegistered();
                }

                break;

            case NavigateToSectionToken:
                // Parsing ignores case, and a section name that does not parse is ignored. An
                // empty parameter never parses, so it never navigates.
                if (_navigator is not null && Enum.TryParse<AppSection>(parameter, ignoreCase: true, out var target))
                {
                    _navigator.Navigate(target);
                }

                break;

            case IntegrityReportToken:
                if (IntegrityReportRequested is not null)
                {
                    await IntegrityReportRequested();
                }

                break;
        }
    }

    /// <summary>
    /// Errors from a missing shell receiver or an uninitialised JS runtime are swallowed here, so
    /// an echo failure never undoes the selection that was already applied.
    /// </summary>
    private async Task ConfirmToShellAsync(string udid)
    {
        if (_confirmToShell is null)
        {
            return;
        }

        try
        {
            await _confirmToShell("app.device.selected:" + udid);
        }
        catch (JSException)
        {
            // Shell does not expose a receiver callback; harmless.
        }
        catch (System.InvalidOperationException)
        {
            // The JS runtime is not yet initialized for an interactive circuit; best effort.
        }
    }
}
