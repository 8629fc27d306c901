/*
 * Opens a lockdown client for each request, over usbmux by UDID or over TCP by hostname, reads a
 * few values and disposes the client before returning. Each result is a report record, and
 * failures other than cancellation become error text inside the report. The exception is the pair
 * check, where only a failed connect is reported that way. Identity, Text and Render turn the
 * lockdown values into the strings the reports carry.
 */
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.InstallationProxy;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Diagnostics;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Diagnostic lockdown reads: identity over USB or Wi-Fi, the wireless-lockdown surface, and a
/// pairing test that opens a session and starts one service with the host's pair record. A read
/// that cannot reach the device reports its error instead of throwing.
/// </summary>
internal sealed class DeviceDiagnostics : IDeviceDiagnostics
{
    private const string WirelessLockdownDomain = "com.apple.mobile.wireless_lockdown";
    /// <summary>
    /// A 3-second limit for the Wi-Fi lockdown connect.
    /// </summary>
    private const int WifiConnectTimeoutMs = 3000;
    /// <summary>
    /// Each of these domains is read whole and flattened into entries.
    /// </summary>
    private static readonly string[] DumpedDomains = [WirelessLockdownDomain, "com.apple.mobile.backup", "com.apple.mobile.lockdown"];

    private readonly ILogger<DeviceDiagnostics> _log;

    public DeviceDiagnostics(ILogger<DeviceDiagnostics> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// The usbmux open is a synchronous call, so it runs on the thread pool; the token only stops
    /// it from starting.
    /// </summary>
    public Task<DeviceIdentityReport> ReadIdentityUsbAsync(string udid, CancellationToken cancellationToken) =>
        ReadIdentityAsync(() => Task.Run(() => MobileDevice.CreateUsingUsbmux(udid, logger: _log), cancellationToken));

    public Task<DeviceIdentityReport> ReadIdentityWifiAsync(string hostname, string identifier, CancellationToken cancellationToken) =>
        ReadIdentityAsync(() => MobileDevice.CreateUsingTcpAsync(hostname, identifier, "Netimobiledevice", false,
            port: 62078, connectTimeoutMilliseconds: WifiConnectTimeoutMs, logger: _log));

    public async Task<WirelessLockdownDump> DumpWirelessLockdownAsync(string udid, CancellationToken cancellationToken)
    {
        try
        {
            using var lockdown = await Task.Run(() => MobileDevice.CreateUsingUsbmux(udid, logger: _log), cancellationToken).ConfigureAwait(false);
            var domainEntries = new List<DiagnosticEntry>();
            foreach (var domain in DumpedDomains)
            {
                // A null key reads a whole domain; a domain that is missing or not a dictionary
                // adds no entries.
                if (lockdown.GetValue(domain, null) is DictionaryNode values)
                    domainEntries.AddRange(values.Select(kv => new DiagnosticEntry(domain + "/" + kv.Key, Render(kv.Value))));
            }
            var singles = new List<DiagnosticEntry>
            {
                new("WiFiAddress", Render(lockdown.GetValue("WiFiAddress"))),
                new("EnableWifiConnections", Render(lockdown.GetValue(WirelessLockdownDomain, "EnableWifiConnections"))),
            };
            return new WirelessLockdownDump(Text(lockdown, "DeviceName"), Text(lockdown, "ProductVersion"), domainEntries, singles);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure, the name, version and both lists are empty and the error holds the
            // exception type and message.
            return new WirelessLockdownDump(string.Empty, string.Empty, [], [], $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    public async Task<PairValidationReport> ValidatePairAndEscrowAsync(string udid, CancellationToken cancellationToken)
    {
        LockdownClient lockdown;
        try
        {
            // Only ConnectionFailedException is mapped to DeviceNotConnected; any other failure to
            // open propagates to the caller.
            lockdown = await Task.Run(() => MobileDevice.CreateUsingUsbmux(udid, logger: _log), cancellationToken).ConfigureAwait(false);
        }
        catch (ConnectionFailedException ex)
        {
            return new PairValidationReport(new DeviceIdentityReport(string.Empty, string.Empty, "unknown", "unknown", ex.Message),
                null, null, PairValidationOutcome.DeviceNotConnected);
        }
        using (lockdown)
        {
            var identity = Identity(lockdown);
            try
            {
                // Starting a lockdown service needs the session the pair record opens.
                using var service = new InstallationProxyService(lockdown, _log);
                // Starting the service at all records true; the outcome is authoritative only when
                // the library also validated the pair record.
                return new PairValidationReport(identity, true, null,
                    lockdown.PairRecordValidated ? PairValidationOutcome.PairingAuthoritative : PairValidationOutcome.PairingUnconfirmed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogInformation("pair validation: {Udid} service start failed: {Message}", udid, ex.Message);
                // A service that fails to start still returns the identity already read, with
                // false and the error message.
                return new PairValidationReport(identity, false, ex.Message, PairValidationOutcome.PairingUnconfirmed);
            }
        }
    }

    /// <summary>
    /// Taking a factory rather than a task keeps the open inside the try, so a synchronous throw
    /// from it is reported too.
    /// </summary>
    private static async Task<DeviceIdentityReport> ReadIdentityAsync(Func<Task<LockdownClient>> open)
    {
        try
        {
            using var lockdown = await open().ConfigureAwait(false);
            return Identity(lockdown);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new DeviceIdentityReport(string.Empty, string.Empty, "unknown", "unknown", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static DeviceIdentityReport Identity(LockdownClient lockdown) => new(
        Text(lockdown, "DeviceName"),
        Text(lockdown, "ProductVersion"),
        lockdown.IsPaired ? "yes" : "no",
        lockdown.PairRecordValidated ? "yes" : "no");

    /// <summary>
    /// A missing or non-string value gives an empty string.
    /// </summary>
    private static string Text(LockdownServiceProvider lockdown, string key) =>
        lockdown.GetValue(key) is StringNode s ? s.Value : string.Empty;

    /// <summary>
    /// Dictionaries render only their key names, and types not listed here render as their node
    /// type name.
    /// </summary>
    private static string Render(PropertyNode? node) => node switch
    {
        null => "(absent)",
        StringNode s => s.Value,
        BooleanNode b => b.Value ? "true" : "false",
        IntegerNode i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        DictionaryNode d => "{" + string.Join(", ", d.Select(kv => kv.Key)) + "}",
        _ => node.GetType().Name,
    };
}
