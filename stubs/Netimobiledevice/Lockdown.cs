// Stand-in for the device library's lockdown layer (see StandInDevices.cs): connections to a
// described stand-in device, answering from its description.
using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Lockdown.Pairing;
using Netimobiledevice.Plist;
using Netimobiledevice.Usbmuxd;

namespace Netimobiledevice
{
    /// <summary>Opens lockdown connections. Only usbmux-attached stand-in devices answer; a device
    /// over TCP is never reachable.</summary>
    public static class MobileDevice
    {
        public static LockdownClient CreateUsingUsbmux(
            string udid,
            string pairRecord = "",
            string label = "Netimobiledevice",
            bool modernPairing = false,
            UsbmuxdConnectionType? usbmuxdConnectionType = null,
            float? timeout = null,
            string hostId = "",
            DictionaryNode? options = null,
            string systemBuid = "",
            int port = 62078,
            string identifier = "",
            ILogger? loggingInterface = null,
            bool loggingEnabled = true,
            ILogger? logger = null)
        {
            var device = StandInDevice.Find(udid);
            // Stand-in devices are attached over USB only, so the network relay finds none.
            if (device is null || usbmuxdConnectionType is not (null or UsbmuxdConnectionType.Usb))
                throw new ConnectionFailedException();
            return new LockdownClient(device);
        }

        public static Task<LockdownClient> CreateUsingTcpAsync(
            string hostname,
            string udid,
            string label = "Netimobiledevice",
            bool modernPairing = false,
            float? timeout = null,
            string pairRecord = "",
            DictionaryNode? options = null,
            string systemBuid = "",
            int port = 62078,
            int connectTimeoutMilliseconds = 3000,
            ILogger? loggerFactory = null,
            ILogger? logger = null) =>
            Task.FromException<LockdownClient>(new ConnectionFailedException());
    }
}

namespace Netimobiledevice.Lockdown
{
    public abstract class LockdownServiceProvider
    {
        private protected LockdownServiceProvider(StandInDevice device) => Device = device;

        internal StandInDevice Device { get; }

        public string Udid => Device.Udid;

        /// <summary>A value of the global domain.</summary>
        public PropertyNode? GetValue(string? key) => GetValue(null, key);

        /// <summary>A value of <paramref name="domain"/>; the whole domain when <paramref name="key"/>
        /// is null. Values outside the global domain need a paired session.</summary>
        public PropertyNode? GetValue(string? domain, string? key)
        {
            if (!string.IsNullOrEmpty(domain))
                RequirePairedSession();
            return Device.GetLockdownValue(domain, key);
        }

        internal void RequirePairedSession()
        {
            if (!Device.Paired)
                throw new InvalidOperationException("lockdown session could not be authenticated: the device is not paired with this host");
        }
    }

    public class LockdownClient : LockdownServiceProvider, IDisposable
    {
        internal LockdownClient(StandInDevice device) : base(device) { }

        public bool IsPaired => Device.Paired;

        /// <summary>The host holds a pair record the device accepts.</summary>
        public bool PairRecordValidated => Device.Paired;

        public TransportTimeoutPolicy? TimeoutPolicy { get; set; }

        public Task<bool> PairAsync(CancellationToken cancellationToken) => PairAsync(null, cancellationToken);

        /// <summary>Pairs: the stand-in user taps "Trust" at once, and the pair state is saved.</summary>
        public Task<bool> PairAsync(IProgress<PairingState>? progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Device.Paired)
            {
                progress?.Report(PairingState.WaitingForPermission);
                Device.SetPaired(true);
            }
            return Task.FromResult(true);
        }

        public Task UnpairAsync()
        {
            if (!Device.Paired)
                throw new LockdownException(LockdownError.InvalidHostID);
            Device.SetPaired(false);
            return Task.CompletedTask;
        }

        public Task SetValueAsync(string domain, string key, PropertyNode value)
        {
            RequirePairedSession();
            Device.SetLockdownValue(domain, key, value);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }

    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException() : base("No device is connected with the requested identifier") { }
    }

    public enum LockdownError
    {
        InvalidHostID = -21,
    }

    public class LockdownException(LockdownError error)
        : Exception($"Lockdown error {error}")
    {
        public LockdownError LockdownError { get; } = error;
    }

    /// <summary>Transport bounds a session is given. The stand-in moves no bytes, so they are
    /// only kept for the caller.</summary>
    public sealed class TransportTimeoutPolicy
    {
        public int SslHandshakeWatchdogSec { get; private init; }
        public int InterMessageSilenceBoundSec { get; private init; }
        public int PreparingSilenceBoundSec { get; private init; }
        public int PreparingHardCapSec { get; private init; }
        public int InTransferHardCapSec { get; private init; }
        public int VersionExchangeBoundSec { get; private init; }
        public int WriteBoundSec { get; private init; }
        public int ReadTimeoutMs => InterMessageSilenceBoundSec * 1000;
        public int KeepAliveTimeSec { get; private init; } = 30;
        public int KeepAliveIntervalSec { get; private init; } = 5;
        public int KeepAliveRetryCount { get; private init; } = 6;
        public int KeepAliveBudgetSec => KeepAliveTimeSec + KeepAliveIntervalSec * KeepAliveRetryCount;

        public static TransportTimeoutPolicy ForUsb(int sslHandshakeWatchdogSec, int interMessageSilenceBoundSec,
            int preparingStallThresholdSec, int versionExchangeBoundSec, int preparingHardCapSec, int writeBoundSec,
            int inTransferHardCapSec) => new()
            {
                SslHandshakeWatchdogSec = sslHandshakeWatchdogSec,
                InterMessageSilenceBoundSec = interMessageSilenceBoundSec,
                PreparingSilenceBoundSec = preparingStallThresholdSec,
                VersionExchangeBoundSec = versionExchangeBoundSec,
                PreparingHardCapSec = preparingHardCapSec,
                WriteBoundSec = writeBoundSec,
                InTransferHardCapSec = inTransferHardCapSec,
            };

        /// <summary>Wide bounds for a Wi-Fi session.</summary>
        public static TransportTimeoutPolicy WiFiLoose { get; } = new()
        {
            SslHandshakeWatchdogSec = 60,
            InterMessageSilenceBoundSec = 300,
            PreparingSilenceBoundSec = 600,
            VersionExchangeBoundSec = 60,
            PreparingHardCapSec = 3600,
            WriteBoundSec = 300,
            InTransferHardCapSec = 86400,
            KeepAliveTimeSec = 60,
            KeepAliveIntervalSec = 10,
        };
    }
}

namespace Netimobiledevice.Lockdown.Pairing
{
    public enum PairingState
    {
        WaitingForPermission,
        WaitingForPasscode,
    }

    /// <summary>A host pair record naming a device's Wi-Fi MAC.</summary>
    public sealed record PairedDeviceMac(string Udid, string WifiMac);
}
