namespace WeltaVio.App.Client.Components.Device;

using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Human-readable labels and CSS classes for the wire backup state, the communication transport,
/// and message integrity verdicts. Centralised so the Devices cards and the Dashboard's device and
/// activity rows render the same words and the same colours.
/// </summary>
internal static class DeviceStatePresentation
{
    /// <summary>
    /// The label for a backup state — delegated to the shared mapping in Core.
    /// </summary>
    internal static string StateLabel(DeviceState state) => BackupStateSequence.LabelFor(state);

    /// <summary>The state-pill colour class for a backup state.</summary>
    internal static string StateCssClass(DeviceState state) => state switch
    {
        DeviceState.Idle => "state-idle",
        DeviceState.BackupComplete or DeviceState.ConnectedReady => "state-complete",
        DeviceState.Error => "state-error",
        DeviceState.BackupCancelled => "state-cancelled",
        DeviceState.DetectingDevice or DeviceState.AwaitingPasscode or DeviceState.RequestingPairing
            or DeviceState.StartingBackup or DeviceState.BackupInProgress
            or DeviceState.BackupCancelling => "state-backing-up",
        >= DeviceState.Extracting and <= DeviceState.IndexWrite => "state-extracting",
        _ => "state-idle",
    };

    /// <summary>
    /// Whether the state means work is genuinely in flight.
    /// </summary>
    internal static bool IsBusy(DeviceState state) => state is not (
        DeviceState.Idle or DeviceState.BackupComplete or DeviceState.ConnectedReady
        or DeviceState.Error or DeviceState.BackupCancelled);

    /// <summary>The human-readable label for how an iPhone is connected.</summary>
    internal static string ConnectivityLabel(DeviceConnectivity? connectivity) => connectivity switch
    {
        DeviceConnectivity.Usb => "USB",
        DeviceConnectivity.Network => "Wi-Fi",
        DeviceConnectivity.Both => "USB + Wi-Fi",
        DeviceConnectivity.Disconnected => "Disconnected",
        _ => "Unknown",
    };

    /// <summary>
    /// Connectivity label with the app-side network-backup toggle applied.
    /// </summary>
    /// <param name="connectivity">The backup path's connectivity signal.</param>
    /// <param name="networkBackupEnabled">Whether the user has enabled network backup in settings.</param>
    /// <returns>The label shown in device and settings panels.</returns>
    internal static string ConnectivityLabel(DeviceConnectivity? connectivity, bool networkBackupEnabled)
    {
        // With network backup off, Both is shown as USB because the Wi-Fi path cannot be used for
        // backup; a Network-only device still reads Wi-Fi, and its blocked state is shown through
        // readiness instead.
        return !networkBackupEnabled && connectivity == DeviceConnectivity.Both
            ? ConnectivityLabel(DeviceConnectivity.Usb)
            : ConnectivityLabel(connectivity);
    }

    /// <summary>The human-readable label for the host's Wi-Fi-sync preference.</summary>
    internal static string WirelessSyncLabel(WirelessSyncStatus status) => status switch
    {
        WirelessSyncStatus.Disabled => "Wi-Fi sync off",
        WirelessSyncStatus.Enabled => "Wi-Fi sync on",
        _ => "Wi-Fi sync unknown",
    };

    /// <summary>The CSS class and label for the timeline integrity column.</summary>
    internal static (string Class, string Label) Integrity(IntegrityStatus status) => status switch
    {
        IntegrityStatus.Pass => ("integrity-pass", "Verified"),
        IntegrityStatus.Info => ("integrity-info", "Info"),
        IntegrityStatus.Warn => ("integrity-warn", "Warning"),
        IntegrityStatus.Fail => ("integrity-fail", "Failed"),
        _ => ("integrity-info", "Info"),
    };
}
