/*
 * Parses "key:value" text messages from the app and dispatches each known key to its callback.
 * Only the device-selection callback is required; the other callbacks may be null.
 */
using System;

namespace WeltaVio.App.Shell.TitleBar;

public sealed class ShellAppEventReceiver
{
    private readonly Action<string> _onDeviceSelected;
    private readonly Action? _onAppReady;
    private readonly Action? _onExitRequested;
    private readonly Action<string>? _onInstallLaunchRequested;
    private readonly Action? _onRestartRegistrationRequested;
    private readonly Action? _onStopServiceRequested;
    private readonly Action<string>? _onRevealSupportBundleRequested;
    private readonly Action<string>? _onEmailSupportRequested;

    public ShellAppEventReceiver(
        Action<string> onDeviceSelected,
        Action? onAppReady = null,
        Action? onExitRequested = null,
        Action<string>? onInstallLaunchRequested = null,
        Action? onRestartRegistrationRequested = null,
        Action? onStopServiceRequested = null,
        Action<string>? onRevealSupportBundleRequested = null,
        Action<string>? onEmailSupportRequested = null)
    {
        _onDeviceSelected = onDeviceSelected ?? throw new ArgumentNullException(nameof(onDeviceSelected));
        _onAppReady = onAppReady;
        _onExitRequested = onExitRequested;
        _onInstallLaunchRequested = onInstallLaunchRequested;
        _onRestartRegistrationRequested = onRestartRegistrationRequested;
        _onStopServiceRequested = onStopServiceRequested;
        _onRevealSupportBundleRequested = onRevealSupportBundleRequested;
        _onEmailSupportRequested = onEmailSupportRequested;
    }

    public void Receive(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return;

        // Splits only on the first colon, so "app.support.reveal:C:\b.zip" gives the value
        // "C:\b.zip". A message without a colon becomes a key with an empty value.
        var separator = message.IndexOf(':');
        var key = separator < 0 ? message : message[..separator];
        var value = separator < 0 ? string.Empty : message[(separator + 1)..];
        // Keys that take no payload fire whatever follows the colon, so "app.exit:x" still
        // requests exit.
        if (key == "app.ready")
        {
            _onAppReady?.Invoke();
            return;
        }

        if (key == "app.exit")
        {
            _onExitRequested?.Invoke();
            return;
        }

        if (key == "app.update.registerRestart")
        {
            _onRestartRegistrationRequested?.Invoke();
            return;
        }

        if (key == "app.debug.stopService")
        {
            _onStopServiceRequested?.Invoke();
            return;
        }

        // Keys that need a payload are ignored when it is empty, and unknown keys are ignored
        // silently.
        if (key == "app.device.selected" && !string.IsNullOrEmpty(value))
        {
            _onDeviceSelected(value);
            return;
        }

        if (key == "app.update.launchInstall" && !string.IsNullOrEmpty(value))
        {
            _onInstallLaunchRequested?.Invoke(value);
            return;
        }

        if (key == "app.support.reveal" && !string.IsNullOrEmpty(value))
        {
            _onRevealSupportBundleRequested?.Invoke(value);
            return;
        }

        if (key == "app.support.email" && !string.IsNullOrEmpty(value))
        {
            _onEmailSupportRequested?.Invoke(value);
        }
    }
}
