using Netimobiledevice;
using Netimobiledevice.Lockdown;

namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
/// Reads the Bonjour service-instance name from the lockdown wireless_lockdown domain over usbmux.
/// Returns the recovered name plus a classification of failure mode so the caller can distinguish
/// pairing pending from read failures.
/// </summary>
internal static class UsbBonjourNameReader
{
    private const string WirelessLockdownDomain = "com.apple.mobile.wireless_lockdown";
    private const string BonjourFullServiceNameKey = "BonjourFullServiceName";

    /// <summary>
    /// Outcome of a Bonjour-name read attempt.
    /// </summary>
    public readonly record struct Result(ReadStatus Status, string? Name);

    /// <summary>
    /// Failure-mode classification. <see cref="Ok"/> means the read succeeded; <see cref="NeedsTrust"/>
    /// covers the device-locked / not-yet-trusted path; <see cref="Unreadable"/> means the device returned
    /// no value (read succeeded with empty result); <see cref="Failed"/> covers transport errors.
    /// </summary>
    public enum ReadStatus
    {
        Ok,
        NeedsTrust,
        Unreadable,
        Failed,
        Success = Ok,
    }

    /// <summary>
    /// Reads the Bonjour service-instance name from the device's lockdown wireless-lockdown domain
    /// over usbmux. Runs the synchronous Netimobiledevice call on a background thread.
    /// </summary>
    public static async Task<Result> ReadAsync(string udid, CancellationToken cancellationToken)
    {
        // Every exception ends in one of the Result statuses, so callers never need their own
        // try/catch around this call.
        try
        {
            // Netimobiledevice's CreateUsingUsbmux is synchronous and may block on the usbmux socket;
            // run on the thread pool so the caller stays responsive. ConfigureAwait(false)
            // is safe here because the caller awaits the whole chain (no SynchronizationContext needed).
            using var lockdown = await Task.Run(
                () => MobileDevice.CreateUsingUsbmux(udid),
                cancellationToken).ConfigureAwait(false);

            // A null node from GetValue falls through as a null name and is reported as
            // Unreadable, not Failed.
            string? name = lockdown.GetValue(WirelessLockdownDomain, BonjourFullServiceNameKey)
                ?.AsStringNode().Value;

            // Whitespace-only names are treated the same as a missing value, so Ok always carries
            // a non-blank name.
            if (string.IsNullOrWhiteSpace(name))
            {
                return new Result(ReadStatus.Unreadable, null);
            }

            return new Result(ReadStatus.Ok, name);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("authenticat", StringComparison.OrdinalIgnoreCase))
        {
            // An InvalidOperationException mentioning authentication means the device
            // isn't lockdown-authenticated yet.
            return new Result(ReadStatus.NeedsTrust, null);
        }
        catch (Exception)
        {
            // Cancellation also lands here, so a cancelled read reports Failed rather than
            // throwing.
            return new Result(ReadStatus.Failed, null);
        }
    }
}
