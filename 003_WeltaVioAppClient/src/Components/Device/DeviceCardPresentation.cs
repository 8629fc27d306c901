namespace WeltaVio.App.Client.Components.Device;

using System.Net.Http;
using System.Text.Json;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;
using WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Pure presentation helpers for the Devices page device cards. Kept free of Blazor and browser
/// dependencies so the component's decision logic — which action a card offers in which state, and
/// which supporting content it shows — is unit-testable.
/// </summary>
internal static class DeviceCardPresentation
{
    /// <summary>The message shown when the WeltaVio service cannot be reached.</summary>
    internal const string ServiceUnreachableMessage = "Can't reach the WeltaVio service. Make sure it's running, then try again.";

    /// <summary>The release instruction for the <c>Syncing</c> state.</summary>
    internal const string InProgressReleaseText = "You can use your phone normally. Just leave it plugged in.";

    /// <summary>
    /// The <see cref="DeviceCardState.NeverSynced"/> headline when a backup was already started but
    /// never finished.
    /// </summary>
    internal const string FirstBackupInterruptedHeadline = "Backup stopped — this backup didn't finish.";

    /// <summary>The body that accompanies <see cref="FirstBackupInterruptedHeadline"/>.</summary>
    internal const string FirstBackupInterruptedDetail =
        "The next one starts from the beginning — your iPhone only lets us pick up where we left "
        + "off once a backup has completed at least one time. Nothing was lost. Your existing messages "
        + "are still here.";

    /// <summary>Label for blocked backup readiness.</summary>
    internal const string BlockedReadinessLabel = "Wi-Fi backup off";

    /// <summary>CSS accent class for blocked readiness (informational, not error).</summary>
    internal const string BlockedAccentCssClass = "accent-syncing";

    /// <summary>Inline guidance for blocked backup readiness.</summary>
    internal const string BlockedReadinessExplanation =
        "Backup needs USB. Connect this device with a cable, or turn on network backup in Settings.";

    /// <summary>
    /// Distinguishes a failure to reach the WeltaVio service — a transport fault — from one the
    /// service answered with.
    /// </summary>
    /// <param name="exception">The exception caught while calling the service.</param>
    internal static bool IsTransportFault(Exception exception) =>
        exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException;

    /// <summary>
    /// Derives the card state from a device snapshot.
    /// </summary>
    /// <param name="device">The snapshot to derive from.</param>
    /// <param name="nowUtc">The current time, injected for determinism.</param>
    /// <exception cref="ArgumentNullException"><paramref name="device"/> is <see langword="null"/>.</exception>
    internal static DeviceCardState Derive(DeviceInfo device, DateTime nowUtc)
    {
        // Throws before any state is read, so callers get an ArgumentNullException naming the
        // parameter rather than a NullReferenceException.
        ArgumentNullException.ThrowIfNull(device);

        // A disconnected device still in an extraction phase stays Syncing, because extraction
        // runs on the stored backup after the cable is gone; without this check it would drop to a
        // disconnected state mid-work.
        if (!device.IsConnected && IsActiveExtractionPhase(device.DeviceState))
        {
            return DeviceCardState.Syncing;
        }

        // Disconnected devices split on LastBackupDate age: none gives NeverSynced, 7 days or more
        // gives DisconnectedHistorical, less gives DisconnectedRecent. The date is re-tagged as
        // UTC without conversion, so it must already hold UTC; for example a backup 6 days 23
        // hours ago is Recent and exactly 7 days ago is Historical. Connected devices map by
        // DeviceState, and states outside the listed arms fall back to ConnectedSynced or
        // NeverSynced by whether a backup date exists.
        return !device.IsConnected
            ? device.LastBackupDate is not { } lastSeen
                ? DeviceCardState.NeverSynced
                : nowUtc - DateTime.SpecifyKind(lastSeen, DateTimeKind.Utc) >= HistoricalAfter
                    ? DeviceCardState.DisconnectedHistorical
                    : DeviceCardState.DisconnectedRecent
            : device.DeviceState switch
            {
                DeviceState.AwaitingPasscode => DeviceCardState.AwaitingPasscode,
                DeviceState.DetectingDevice or DeviceState.RequestingPairing
                    or DeviceState.StartingBackup or DeviceState.BackupInProgress
                    or DeviceState.BackupComplete => DeviceCardState.Syncing,
                DeviceState.BackupCancelling => DeviceCardState.Syncing,
                DeviceState.ConnectedReady => DeviceCardState.ConnectedSynced,
                DeviceState.Error => DeviceCardState.Error,
                DeviceState.Idle when device.LastBackupDate is not null => DeviceCardState.ConnectedSynced,
                DeviceState.Idle => DeviceCardState.NeverSynced,
                _ when IsActiveExtractionPhase(device.DeviceState) => DeviceCardState.Syncing,
                    _ => device.LastBackupDate is not null
                        ? DeviceCardState.ConnectedSynced
                        : DeviceCardState.NeverSynced,
            };
    }

    /// <summary>Whether the state is one of the extraction phases that follow a backup.</summary>
    private static bool IsActiveExtractionPhase(DeviceState state) =>
        state is >= DeviceState.Extracting and <= DeviceState.IndexWrite;

    /// <summary>
    /// Whether the authoritative device state is one in which the service refuses a new backup.
    /// </summary>
    internal static bool IsBackupRefusedByService(DeviceState state) => state is
        DeviceState.BackupComplete or DeviceState.BackupCancelling or DeviceState.BackupCancelled
        or (>= DeviceState.Extracting and <= DeviceState.ConnectedReady);

    /// <summary>
    /// Whether a connected device cannot back up because it is reachable only over the network
    /// while network backup is off.
    /// </summary>
    internal static bool IsBackupBlockedByTransport(DeviceInfo device, bool networkBackupEnabled) =>
        !networkBackupEnabled && device.Connectivity == DeviceConnectivity.Network;

    /// <summary>Whether the last-backup statistics panel applies to the state.</summary>
    internal static bool ShowStats(DeviceCardState state) => state switch
    {
        DeviceCardState.Syncing or DeviceCardState.AwaitingPasscode or DeviceCardState.Error => false,
        _ => true,
    };

    /// <summary>Whether the live backup progress panel applies to the state.</summary>
    internal static bool ShowProgress(DeviceCardState state) => state == DeviceCardState.Syncing;

    /// <summary>Whether the passcode instruction applies to the state.</summary>
    internal static bool ShowPasscodeInstruction(DeviceCardState state) => state == DeviceCardState.AwaitingPasscode;

    /// <summary>Whether the error details panel applies to the state.</summary>
    internal static bool ShowErrorDetails(DeviceCardState state) => state == DeviceCardState.Error;

    /// <summary>
    /// Whether the <see cref="DeviceCardState.NeverSynced"/> headline should be the specific
    /// first-backup-interrupted variant: a disconnected device with no recorded backup whose backup
    /// store already exists.
    /// </summary>
    internal static bool ShowFirstBackupInterrupted(DeviceCardState state, DeviceInfo device)
    {
        // Interrupted first backup: no completed backup date, but a backup store exists, and the
        // device is disconnected. A connected device with the same data keeps the generic
        // NeverSynced headline.
        ArgumentNullException.ThrowIfNull(device);
        return state == DeviceCardState.NeverSynced && !device.IsConnected
               && device.LastBackupDate is null && device.BackupExists;
    }

    /// <summary>Whether the last-seen tile applies to the state.</summary>
    internal static bool ShowLastSeen(DeviceCardState state) => state is DeviceCardState.DisconnectedRecent or DeviceCardState.DisconnectedHistorical;

    /// <summary>Whether the backup diagnostics log link applies to the state.</summary>
    internal static bool ShowViewLog(DeviceCardState state) => state is DeviceCardState.ConnectedSynced or DeviceCardState.Error;

    /// <summary>Whether the backup details (finished time and type) surface is shown.</summary>
    internal static bool ShowBackupDetails(DeviceCardState state, DeviceInfo device)
    {
        // Requires a recorded date even outside NeverSynced, so an Error or Syncing card with no
        // prior backup shows no details.
        ArgumentNullException.ThrowIfNull(device);
        return state != DeviceCardState.NeverSynced && device.LastBackupDate is not null;
    }

    /// <summary>Whether the in-place Cancel action applies to the state.</summary>
    internal static bool ShowCancelBackup(DeviceCardState state) => state == DeviceCardState.Syncing;

    /// <summary>Whether the Extract command applies.</summary>
    internal static bool ShowExtract(DeviceCardState state, DeviceInfo device)
    {
        // Extract is hidden while syncing and in any state the service refuses, and needs an
        // existing backup store to read from.
        ArgumentNullException.ThrowIfNull(device);
        return state != DeviceCardState.Syncing && !IsBackupRefusedByService(device.DeviceState)
               && device.BackupExists;
    }

    /// <summary>The primary (single enabled) command for the state.</summary>
    internal static DeviceCardAction Primary(
        DeviceCardState state,
        bool networkBackupBlocked = false,
        bool backupRefusedByService = false,
        bool isDemoDevice = false) => state switch
    {
        DeviceCardState.AwaitingPasscode => DeviceCardAction.None,
        DeviceCardState.NeverSynced when !isDemoDevice && !networkBackupBlocked && !backupRefusedByService => DeviceCardAction.Backup,
        DeviceCardState.NeverSynced => DeviceCardAction.None,
        DeviceCardState.Error when !isDemoDevice => DeviceCardAction.Retry,
        DeviceCardState.Error => DeviceCardAction.None,
        _ => DeviceCardAction.BrowseMessages,
    };

    /// <summary>The secondary (styled as a secondary button) command for the state.</summary>
    internal static DeviceCardAction Secondary(
        DeviceCardState state,
        bool networkBackupBlocked = false,
        bool isDemoDevice = false,
        bool backupRefusedByService = false) => state switch
    {
        DeviceCardState.AwaitingPasscode => DeviceCardAction.None,
        DeviceCardState.ConnectedSynced
            when !isDemoDevice && !networkBackupBlocked && !backupRefusedByService => DeviceCardAction.Backup,
        DeviceCardState.Error => DeviceCardAction.BrowseMessages,
        DeviceCardState.Syncing when !isDemoDevice => DeviceCardAction.Cancel,
        _ => DeviceCardAction.None,
    };

    /// <summary>The visible button label for a command.</summary>
    internal static string ActionLabel(DeviceCardAction action) => action switch
    {
        DeviceCardAction.BrowseMessages => "Browse Messages",
        DeviceCardAction.Backup => "Back Up Now",
        DeviceCardAction.Retry => "Retry",
        DeviceCardAction.Cancel => "Cancel",
        _ => string.Empty,
    };

    /// <summary>The screen-reader accessible name for a command.</summary>
    internal static string ActionAccessibleName(DeviceCardAction action) => action switch
    {
        DeviceCardAction.BrowseMessages => "Browse messages for this device",
        DeviceCardAction.Backup => "Start backup now",
        DeviceCardAction.Retry => "Retry backup",
        DeviceCardAction.Cancel => "Cancel the running backup",
        _ => string.Empty,
    };

    /// <summary>The command's CSS class, which identifies it to styling and automation.</summary>
    internal static string ActionCssClass(DeviceCardAction action) => action switch
    {
        DeviceCardAction.BrowseMessages => "device-cmd-browse",
        DeviceCardAction.Backup => "device-cmd-backup",
        DeviceCardAction.Retry => "device-cmd-retry",
        DeviceCardAction.Cancel => "device-cmd-cancel",
        _ => string.Empty,
    };

    /// <summary>The accent CSS class for the state (the left-edge status stripe).</summary>
    internal static string StateAccentCssClass(DeviceCardState state) => state switch
    {
        DeviceCardState.ConnectedSynced => "accent-synced",
        DeviceCardState.Syncing => BlockedAccentCssClass,
        DeviceCardState.AwaitingPasscode => BlockedAccentCssClass,
        DeviceCardState.Error => "accent-error",
        DeviceCardState.DisconnectedRecent => "accent-disconnected",
        DeviceCardState.DisconnectedHistorical => "accent-disconnected",
        DeviceCardState.NeverSynced => "accent-never-synced",
        _ => "accent-disconnected",
    };

    /// <summary>
    /// Readiness drives the accent when it has a known value; otherwise
    /// <see cref="StateAccentCssClass"/>.
    /// </summary>
    internal static string AccentCssClass(DeviceCardState state, BackupReadiness? readiness) => readiness is not { } value
        ? StateAccentCssClass(state)
        : value switch
        {
            BackupReadiness.Ready or BackupReadiness.RecentlyBackedUp => "accent-synced",
            BackupReadiness.Blocked => BlockedAccentCssClass,
            BackupReadiness.Disconnected => "accent-disconnected",
            _ => StateAccentCssClass(state),
        };

    /// <summary>Whether the card is rendered at reduced visual weight.</summary>
    internal static bool IsDimmed(DeviceCardState state) => state == DeviceCardState.DisconnectedHistorical;

    /// <summary>The formatted last-backup tile text, or <c>"Never"</c>.</summary>
    internal static string LastBackupText(DeviceInfo device)
    {
        // LastBackupDate is converted with ToLocalTime, so its Kind decides the result: a Utc
        // value shifts to local time, a Local value is unchanged. Invariant culture keeps month
        // names and AM/PM fixed, as in "Mar 5, 2024 3:07 PM".
        ArgumentNullException.ThrowIfNull(device);
        return device.LastBackupDate is not { } when
            ? "Never"
            : when.ToLocalTime().ToString("MMM d, yyyy h:mm tt", Invariant);
    }

    /// <summary>The formatted last-seen tile text, or <c>"Never"</c>.</summary>
    internal static string LastSeenText(DeviceInfo device)
    {
        // A connected device always reads "Connected" whatever LastSeenUtc holds; "Never" appears
        // only when disconnected with no last-seen time.
        ArgumentNullException.ThrowIfNull(device);
        return device.IsConnected
            ? "Connected"
            : device.LastSeenUtc is not { } when
                ? "Never"
                : when.ToLocalTime().ToString("MMM d, yyyy h:mm tt", Invariant);
    }

    /// <summary>The backup-type suffix for the completed banner, or empty when no type was recorded.</summary>
    internal static string BackupTypeSuffix(DeviceInfo device)
    {
        // Null and empty both yield no suffix, so the banner never ends in a dangling separator.
        ArgumentNullException.ThrowIfNull(device);
        return string.IsNullOrEmpty(device.LastBackupType) ? string.Empty : $" · {device.LastBackupType}";
    }

    /// <summary>Formats a backup duration as compact elapsed time.</summary>
    internal static string DurationText(TimeSpan duration) => duration.TotalHours >= 1
        ? $"{(int)duration.TotalHours}h {duration.Minutes}m"
        : duration.TotalMinutes >= 1
            ? $"{duration.Minutes}m {duration.Seconds}s"
            : $"{duration.Seconds}s";

    /// <summary>
    /// Age threshold at or beyond which a disconnected device counts as historical and its card is
    /// dimmed.
    /// </summary>
    private static readonly TimeSpan HistoricalAfter = TimeSpan.FromDays(7);
    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
}
