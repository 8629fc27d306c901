using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Orchestration;
using Netimobiledevice.DeviceLink;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Bundles the delegates used to re-enter a backup attempt after a Wi-Fi drop.
/// </summary>
internal sealed record BackupResumeReentry(
    Func<BackupAttemptContext, BackupAttemptState, CancellationTokenSource,
        CancellationTokenSource, CancellationToken, bool, bool, Task> RunResumeAsync,
    Action<string> ClearWifiVersionExchangePin,
    Action<string> MarkWifiVersionExchangeCapable,
    Func<Device, BackupAttemptState, DateTime, int, string, bool, DeviceLinkException, BackupResult> BuildCompletedAfterFinishedTail);
