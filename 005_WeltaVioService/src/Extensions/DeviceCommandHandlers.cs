/*
 * Serves device command requests: starting and cancelling backups, enabling Wi-Fi sync, trusting,
 * untrusting and forgetting devices, extracting messages and repairing the device connection.
 * Every handler except RepairConnection validates the UDID first and passes the result to
 * HandlerInvoker.RunAsync along with the work lambda. The backup, Wi-Fi sync and extraction
 * lambdas resolve the caller, look up and authorize the device, and end the request early by
 * throwing PreBuiltResultException with a ready-made result. Trust, untrust and forget call the
 * trust operations directly and rebroadcast the device snapshot through the shared
 * BroadcastRefreshedSnapshotAsync helper. Backup and extraction start work that can outlive the
 * request, so their responses report that the work was dispatched, not that it finished.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop;
using WeltaVio.Devices.HostInterop.Interfaces;
using WeltaVio.Service.Demo;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Orchestration;
using Serilog;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

internal static class DeviceCommandHandlers
{
    /// <summary>
    /// How long StartBackup waits for the backup task before replying. A backup that finishes
    /// within 500 ms reports its real result, and one still running after that is answered as
    /// started.
    /// </summary>
    private static readonly TimeSpan StartDispatchSettleWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Attaches a continuation that runs only when the backup task faults and logs its exception at
    /// debug level. Reading t.Exception marks the fault as observed, so a backup that fails after
    /// the response was sent does not surface as an unobserved task exception.
    /// </summary>
    private static void ObserveBackupTaskFault(Task backupTask, ILogger<Program> logger, string udid)
    {
        backupTask.ContinueWith(
            t => logger.LogDebug(
                t.Exception,
                "Background backup task for {DeviceUdid} ended with an exception",
                udid),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    public static Task<IResult> StartBackup(StartBackupRequest request, IDeviceStateManager deviceStateManager,
        IDeviceIdleRecoveryCoordinator idleRecoveryCoordinator,
        IDeviceRegistry deviceRegistry, IDeviceDetector deviceDetector, HttpContext context,
        ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<StartBackupResponse>(logger, nameof(StartBackup), udidError, async () =>
        {
            var caller = HandlerHelpers.ResolveClientContextOrUnauthorized(context);
            var (device, authFailure) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.DeviceUdid, deviceDetector, deviceRegistry, caller.UserSid, caller.Username, cancellationToken);
            if (authFailure is not null)
            {
                throw new PreBuiltResultException(authFailure);
            }

            // EnsureIdleAsync is given the chance to bring the device to Idle, and the request is
            // refused only when CanProceed comes back false.
            var idleResult = await idleRecoveryCoordinator
                .EnsureIdleAsync(device, cancellationToken)
                .ConfigureAwait(false);

            if (!idleResult.CanProceed)
            {
                // Maps the recovery outcome and the observed state to the error code and message
                // that go back with the 409 Conflict response.
                var (code, message) = BackupRefusalReason.Describe(idleResult.Outcome, idleResult.ObservedState);
                logger.LogWarning(
                    "StartBackup refused for {DeviceUdid}: device is not Idle (state={ObservedState}, outcome={Outcome}, errorCode={ErrorCode})",
                    device.Udid,
                    idleResult.ObservedState,
                    idleResult.Outcome,
                    code);

                throw new PreBuiltResultException(Results.Json(
                    new StartBackupResponse { Success = false, ErrorCode = code, ErrorMessage = message },
                    statusCode: StatusCodes.Status409Conflict));
            }

            var options = new BackupOptions { FullBackup = request.FullBackup };
            // The task is not awaited directly. Instead it is raced against the settle delay, so
            // an early result reaches the caller in this same response.
            var backupTask = deviceStateManager.StartBackupAsync(device, options, cancellationToken);

            var settleDelay = Task.Delay(StartDispatchSettleWindow, cancellationToken);
            var first = await Task.WhenAny(backupTask, settleDelay).ConfigureAwait(false);
            // Example: a backup that returns an unsuccessful result after 100 ms wins the race,
            // and its Message and ErrorCode are copied into the response. On success both fields
            // stay null.
            if (ReferenceEquals(first, backupTask))
            {
                var result = await backupTask.ConfigureAwait(false);
                return new StartBackupResponse
                {
                    Success = result.Success,
                    ErrorMessage = result.Success ? null : result.Message,
                    BackupErrorCode = result.Success ? null : result.ErrorCode
                };
            }

            // Once the settle window has passed, the backup keeps running on its own, only its
            // faults are logged, and the caller is told it started.
            ObserveBackupTaskFault(backupTask, logger, device.Udid);
            return new StartBackupResponse { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Authorizes the caller for the device the same way StartBackup does, then asks the state
    /// manager to cancel. Success is reported once that call returns, echoing the requested UDID.
    /// </summary>
    public static Task<IResult> CancelBackup(CancelBackupRequest request, IDeviceStateManager deviceStateManager,
        IDeviceRegistry deviceRegistry, IDeviceDetector deviceDetector, HttpContext context,
        ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<CancelBackupResponse>(logger, nameof(CancelBackup), udidError, async () =>
        {
            var caller = HandlerHelpers.ResolveClientContextOrUnauthorized(context);
            var (device, authFailure) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.DeviceUdid, deviceDetector, deviceRegistry, caller.UserSid, caller.Username, cancellationToken);
            if (authFailure is not null)
            {
                throw new PreBuiltResultException(authFailure);
            }

            await deviceStateManager.CancelBackupAsync(device, cancellationToken);
            return new CancelBackupResponse { Success = true, DeviceUdid = request.DeviceUdid };
        }, cancellationToken);
    }

    public static Task<IResult> EnableWifiSync(EnableWifiSyncRequest request,
        IWirelessSyncService wirelessSyncService, IDeviceRegistry deviceRegistry,
        IDeviceDetector deviceDetector, HttpContext context, ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<EnableWifiSyncResponse>(logger, nameof(EnableWifiSync), udidError, async () =>
        {
            var caller = HandlerHelpers.ResolveClientContextOrUnauthorized(context);
            var (_, authFailure) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.DeviceUdid, deviceDetector, deviceRegistry, caller.UserSid, caller.Username, cancellationToken);
            if (authFailure is not null)
            {
                throw new PreBuiltResultException(authFailure);
            }

            var result = await wirelessSyncService.EnableWifiSyncAsync(request.DeviceUdid, cancellationToken)
                .ConfigureAwait(false);

            // Both a fresh enable and an already-enabled result invalidate the device detector.
            // Any other WirelessSyncResult leaves the detector untouched.
            if (result is WirelessSyncResult.Enabled or WirelessSyncResult.AlreadyEnabled)
            {
                await deviceDetector.InvalidateAsync(cancellationToken).ConfigureAwait(false);
            }

            // Success only says the request was handled; the actual sync outcome travels in
            // Result.
            return new EnableWifiSyncResponse
            {
                Success = true,
                DeviceUdid = request.DeviceUdid,
                Result = result
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Success is true whenever TrustAsync returns, and whether trusting worked is carried in
    /// Outcome and Message. Only a successful trust triggers a snapshot broadcast.
    /// </summary>
    public static Task<IResult> TrustDevice(TrustDeviceRequest request,
        IDeviceTrustOperations trustOperations, IDeviceStateView stateView,
        IStatusBroadcaster statusBroadcaster, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<TrustDeviceResponse>(logger, nameof(TrustDevice), udidError, async () =>
        {
            var result = await trustOperations.TrustAsync(request.DeviceUdid, cancellationToken)
                .ConfigureAwait(false);

            if (result.Succeeded)
            {
                await BroadcastRefreshedSnapshotAsync(stateView, statusBroadcaster,
                    request.DeviceUdid, cancellationToken).ConfigureAwait(false);
            }

            return new TrustDeviceResponse
            {
                Success = true,
                DeviceUdid = result.Udid,
                Outcome = result.Outcome,
                Message = result.Message
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Mirrors TrustDevice: Success is true whenever UntrustAsync returns, and Via additionally
    /// reports how the untrust was carried out. Only a successful untrust triggers a broadcast.
    /// </summary>
    public static Task<IResult> UntrustDevice(UntrustDeviceRequest request,
        IDeviceTrustOperations trustOperations, IDeviceStateView stateView,
        IStatusBroadcaster statusBroadcaster, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<UntrustDeviceResponse>(logger, nameof(UntrustDevice), udidError, async () =>
        {
            var result = await trustOperations.UntrustAsync(request.DeviceUdid, cancellationToken)
                .ConfigureAwait(false);

            if (result.Succeeded)
            {
                await BroadcastRefreshedSnapshotAsync(stateView, statusBroadcaster,
                    request.DeviceUdid, cancellationToken).ConfigureAwait(false);
            }

            return new UntrustDeviceResponse
            {
                Success = true,
                DeviceUdid = result.Udid,
                Outcome = result.Outcome,
                Via = result.Via,
                Message = result.Message
            };
        }, cancellationToken);
    }

    public static Task<IResult> ForgetDevice(ForgetDeviceRequest request,
        IDeviceTrustOperations trustOperations, IDeviceStateView stateView,
        IStatusBroadcaster statusBroadcaster, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<ForgetDeviceResponse>(logger, nameof(ForgetDevice), udidError, async () =>
        {
            var forget = await trustOperations.ForgetAsync(request.DeviceUdid, cancellationToken)
                .ConfigureAwait(false);

            // The snapshot is broadcast whatever the forget outcome was, unlike trust and untrust.
            await BroadcastRefreshedSnapshotAsync(stateView, statusBroadcaster,
                request.DeviceUdid, cancellationToken).ConfigureAwait(false);

            // A null or empty Via maps to NoHandleHeld, and any other value maps to Released.
            var forgottenVia = string.IsNullOrEmpty(forget.Via) ? UntrustOutcome.NoHandleHeld : UntrustOutcome.Released;

            return new ForgetDeviceResponse
            {
                Success = true,
                DeviceUdid = request.DeviceUdid,
                Forgotten = forget.Succeeded,
                UntrustOutcome = forgottenVia,
                Message = forget.Message
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Looks up the device's current snapshot and broadcasts it. When the state view has no entry
    /// for the UDID, nothing is sent and a completed task is returned.
    /// </summary>
    private static Task BroadcastRefreshedSnapshotAsync(IDeviceStateView stateView,
        IStatusBroadcaster statusBroadcaster, string udid, CancellationToken cancellationToken)
    {
        var snapshot = stateView.TryGetDevice(udid);
        return snapshot is null
            ? Task.CompletedTask
            : statusBroadcaster.BroadcastDeviceSnapshotChangedAsync(snapshot, cancellationToken);
    }

    public static Task<IResult> ExtractMessages(ExtractMessagesRequest request,
        IDeviceStateManager deviceStateManager, IDeviceRegistry deviceRegistry,
        IDeviceDetector deviceDetector, IBackupPresenceProbe backupPresenceProbe, HttpContext context,
        ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var udidError = HandlerHelpers.ValidateDeviceUdid(request.DeviceUdid);
        return HandlerInvoker.RunAsync<ExtractMessagesResponse>(logger, nameof(ExtractMessages), udidError, async () =>
        {
            var caller = HandlerHelpers.ResolveClientContextOrUnauthorized(context);
            var (device, authFailure) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.DeviceUdid, deviceDetector, deviceRegistry, caller.UserSid, caller.Username, cancellationToken);
            if (authFailure is not null)
            {
                throw new PreBuiltResultException(authFailure);
            }

            // Extraction may only start from Idle. The InvalidOperationException is thrown out of
            // the lambda for HandlerInvoker.RunAsync to handle.
            var status = await deviceStateManager.GetDeviceStatus(device);
            if (status.State != DeviceState.Idle)
            {
                throw new InvalidOperationException($"Cannot start extraction - device is in {status.State} state. Device must be in Idle state.");
            }

            // Backup-existence gate: refuse to extract when no backup exists on disk for this device.
            if (!backupPresenceProbe.BackupExists(device.Udid))
            {
                throw new InvalidOperationException(
                    "Cannot start extraction - no on-disk backup was found for this device. Run a backup first.");
            }

            // Runs the extraction in the background so the response returns at once. The inner
            // calls use CancellationToken.None, so they are not tied to the request's
            // cancellation.
            _ = Task.Run(async () =>
            {
                // A null lease means another demo baseline writer holds the interlock, so this
                // extraction is skipped. A non-null lease is released in the finally block.
                var demoLease = await DemoBaselineInterlock.EnterForExtractionAsync(
                    device.Udid, CancellationToken.None);
                try
                {
                    if (demoLease is null)
                    {
                        logger.LogInformation(
                            "Demo re-extraction skipped for {Udid}: another demo baseline writer holds the gate.",
                            device.Udid);
                        return;
                    }

                    try
                    {
                        // The state is checked again because the device may have left Idle between
                        // the request check and this background run. A device that is no longer
                        // Idle is skipped silently. EnsureStateMachineExists runs before the
                        // status read.
                        deviceStateManager.EnsureStateMachineExists(device);
                        var current = await deviceStateManager.GetDeviceStatus(device);
                        if (current.State != DeviceState.Idle)
                        {
                            return;
                        }

                        // The extraction database is prepared before the StartExtraction trigger
                        // fires.
                        await deviceStateManager.InitializeExtractionDatabaseAsync(
                            device, CancellationToken.None);

                        await deviceStateManager.FireTriggerAsync(
                            device, DeviceTrigger.StartExtraction, CancellationToken.None);
                    }
                    catch
                    {
                        // Never let a background extraction fault kill the host.
                    }
                }
                finally
                {
                    demoLease?.Dispose();
                }
            }, cancellationToken);

            return new ExtractMessagesResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> RepairConnection(RepairConnectionRequest request,
        IUsbmuxdHealthMonitor healthMonitor, RepairCommandExecutor repairExecutor,
        ILogger<Program> logger, CancellationToken cancellationToken)
    {
        // Only RepairOutcome.Failed becomes an error. Any other outcome counts as success, and
        // RequiresReboot is set only for RepairedRequiresReboot.
        return HandlerInvoker.RunAsync<RepairConnectionResponse>(logger, nameof(RepairConnection), async () =>
        {
            var outcome = await healthMonitor.TryRepairAsync(cancellationToken).ConfigureAwait(false);
            if (outcome == RepairOutcome.Failed)
            {
                throw new InvalidOperationException("Both iTunes AMDS and Apple Devices repair paths failed.");
            }

            // Fire-and-forget: the launcher wait and the toast run after the response has been
            // sent.
            _ = Task.Run(() => repairExecutor.WaitForLauncherThenToastAsync(cancellationToken));

            Log.Information("Repair completed with outcome {Outcome}", outcome);
            return new RepairConnectionResponse
            {
                Success = true,
                RequiresReconnect = false,
                RequiresReboot = outcome == RepairOutcome.RepairedRequiresReboot
            };
        }, cancellationToken);
    }
}
