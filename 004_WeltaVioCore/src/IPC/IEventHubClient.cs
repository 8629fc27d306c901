/*
 * Declares the notifications a client can receive: one Task-returning method per event type, each
 * taking that event's object. The events cover backup, device, extraction state and phases,
 * service status, errors, usbmuxd, redaction views and auto-redact lists, license, updates and
 * settings. UpdateChannel names the update channels and is declared here too.
 */
using System.Threading.Tasks;
using WeltaVio.Core.Events;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.IPC.Events.Redaction;
using WeltaVio.Core.Models;
using WeltaVio.Core.Licensing;
using WeltaVio.Devices.Contracts.IPC.Events;
namespace WeltaVio.Core.IPC;

/// <summary>
/// Numbering starts at 1, so default(UpdateChannel), which is 0, matches no named channel. Stable
/// has the same value as Store (2) and Prerelease the same as Direct (1), so either name stores and
/// compares as the same code.
/// </summary>
public enum UpdateChannel { Direct = 1, Store = 2, LocalInstall = 3, Stable = Store, Prerelease = Direct }

public interface IEventHubClient
{

    Task BackupProgress(BackupProgressEvent progressEvent);

    Task BackupCompleted(BackupCompletedEvent completedEvent);

    Task BackupSlowResponseWarning(BackupSlowResponseWarningEvent warningEvent);

    Task DeviceConnected(DeviceConnectedEvent connectedEvent);

    Task DeviceDisconnected(DeviceDisconnectedEvent disconnectedEvent);

    Task DeviceStateChanged(DeviceStateChangedEvent stateChangedEvent);

    Task ExtractionProgress(ExtractionProgressEvent progressEvent);

    Task StateChange(StateChangeEvent stateChangeEvent);

    Task PhaseCompleted(PhaseCompletedEvent phaseCompletedEvent);

    Task ServiceStatus(ServiceStatusEvent statusEvent);

    Task Error(ErrorEvent errorEvent);

    Task UsbmuxdStateChanged(UsbmuxdStateChangedEvent stateEvent);

    Task RedactionViewCreated(RedactionViewCreatedEvent createdEvent);

    Task RedactionViewUpdated(RedactionViewUpdatedEvent updatedEvent);

    Task RedactionViewDeleted(RedactionViewDeletedEvent deletedEvent);

    Task AutoRedactListChanged(AutoRedactListChangedEvent changedEvent);

    Task AutoRedactMatchesChanged(AutoRedactMatchesChangedEvent changedEvent);

    Task LicenseRefreshed(LicenseRefreshedEvent refreshedEvent);

    Task UpdateAvailable(UpdateAvailableEvent updateEvent);

    Task UpdateApplying(UpdateApplyingEvent applyingEvent);

    Task ServiceSettingsChanged(ServiceSettingsChangedEvent settingsChangedEvent);
}
