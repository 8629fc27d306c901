using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The USB capture sweep of a reconcile round: for every connected
/// iPhone/iPad (usbmux transport), read its Bonjour service name over the
/// device's own lockdown and upsert it as the device identity — but ONLY when
/// that name is actually new (never stored, or the firmware rotated it). A
/// device whose stored name is unchanged is left as it is.
/// <para>
/// Each freshly captured device also gets "WiFi sync" switched on while it is
/// cabled, gated to stores/rotations like the name. A device that can't be
/// read is hinted and skipped, so the rest of the sweep goes on.
/// </para>
/// </summary>
internal sealed class UsbCapturePhase
{
    private readonly IDeviceRecordStore _store;
    private readonly Func<DateTime> _utcNow;
    private readonly ILogger _log;
    // UDIDs already hinted this process lifetime: the actionable "trust it /
    // unlock it" hint fires once when a cabled device first can't be captured,
    // not on every sweep.
    private readonly HashSet<string> _captureHinted = new(StringComparer.OrdinalIgnoreCase);

    public UsbCapturePhase(IDeviceRecordStore store, Func<DateTime> utcNow, ILogger log)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Sweeps the supplied destinations: any device carrying a usbmux
    /// transport gets its Bonjour name read, and captured when it is new or rotated.</summary>
    public async Task RunAsync(IReadOnlyList<DeviceWatcher.DeviceView> devices, CancellationToken cancellationToken)
    {
        foreach (DeviceWatcher.DeviceView device in devices)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only cabled devices are swept; a device seen only over WiFi has no USB lockdown to
            // read the name from, so it is skipped silently with no hint.
            if (!device.Transports.Contains(DeviceTransport.Usb))
            {
                continue;
            }

            UsbBonjourNameReader.Result captured = await UsbBonjourNameReader.ReadAsync(
                device.Udid, cancellationToken).ConfigureAwait(false);
            // A Success status with an empty name counts as a failure too, so an empty name is
            // never stored as an identity.
            if (captured.Status != UsbBonjourNameReader.ReadStatus.Success || string.IsNullOrEmpty(captured.Name))
            {
                HintCaptureFailure(device.Udid, captured.Status);
                continue;
            }

            // Captured: drop the once-per-process hint so a later failure
            // (e.g. the next firmware update locks it again) can hint again.
            _captureHinted.Remove(device.Udid);

            DeviceRecord? existing = _store.TryGet(device.Udid);
            // A null record and a record with a null or empty name both count as new; only a
            // non-empty stored name can be compared for rotation.
            bool nameIsNew = string.IsNullOrEmpty(existing?.BonjourName);
            // The firmware rotates the name across a restore / full firmware
            // update: capturing a new name for a device whose old name we
            // already hold means it was rotated out from under any recorded
            // last-seen IP, which is now blind — drop the IP lead.
            bool rotated = !nameIsNew
                        && !string.Equals(existing!.BonjourName, captured.Name, StringComparison.Ordinal);
            // Unchanged name: no enable call and no write, so a steadily cabled device costs one
            // name read per round.
            if (!nameIsNew && !rotated)
            {
                continue;
            }

            // Switch WiFi sync on while the device is cabled; the name is
            // stored once the enable has answered.
            bool syncEnabled = await UsbWifiSyncEnabler.EnableAsync(
                device.Udid, cancellationToken).ConfigureAwait(false);

            // Upsert the raw name; the last-seen IP is kept unless the name
            // was rotated.
            DateTime nowUtc = _utcNow();
            // A first capture builds a bare record holding only the UDID; the with-expression then
            // fills in the name and timestamp.
            DeviceRecord record = existing ?? new DeviceRecord { Udid = device.Udid };
            // WifiSyncEnabledAtUtc is stamped even when the enable did not confirm; the log line
            // below is the only place that tells the two apart.
            _store.UpsertSilent(record with
            {
                BonjourName = captured.Name,
                LastIp = rotated ? null : record.LastIp,
                WifiSyncEnabledAtUtc = nowUtc
            });

            _log.LogInformation(
                "capture: {Udid} {Action} (bonjour={Instance}, wifi-sync={State})",
                device.Udid,
                rotated ? "refreshed (Bonjour name rotated)" : "stored",
                MdnsResolver.InstanceNameFromFullServiceName(captured.Name),
                syncEnabled ? "enabled" : "enable-unconfirmed");
        }
    }

    /// <summary>Once per device per process lifetime: tells the user, with the
    /// real reason and the remedy, why a cabled device couldn't be captured.</summary>
    private void HintCaptureFailure(string udid, UsbBonjourNameReader.ReadStatus status)
    {
        // Add returns false when the UDID is already present, so only the first failure since the
        // last success is logged.
        if (!_captureHinted.Add(udid))
        {
            return;
        }

        // Any status other than NeedsTrust and Unreadable falls to the generic message, so new
        // statuses still produce a hint.
        string hint = status switch
        {
            UsbBonjourNameReader.ReadStatus.NeedsTrust
                => $"can't read {udid} over USB -- TAP 'Trust This Computer?' on the device (then it will be captured).",
            UsbBonjourNameReader.ReadStatus.Unreadable
                => $"{udid} connected over USB but returned no Bonjour name -- is it unlocked/trusted?",
            _ => $"{udid} could not be read over USB (no usable USB lockdown session)."
        };
        _log.LogWarning("capture: {Hint}", hint);
    }
}
