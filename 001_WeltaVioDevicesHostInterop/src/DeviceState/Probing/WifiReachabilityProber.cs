using System.Net.Sockets;
using Netimobiledevice;
using Netimobiledevice.Lockdown;

namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
/// Probes a candidate device address for its lockdown TCP service (port 62078). When the device
/// advertises a LAN address but its Bonjour service instance cannot be matched (or Bonjour never
/// surfaces), a plain TCP connect to port 62078 is the same lockdown transport Netimobiledevice uses,
/// with no mDNS dependency.
/// </summary>
internal sealed class WifiReachabilityProber
{
    private const ushort LockdowndPort = 62078;

    /// <summary>
    /// Outcome of a single TCP connect attempt. Distinguishing the failure mode is what gives the retry
    /// policy a signal that "nothing listening" is retryable (the lockdown restart race) while "refused"
    /// is definitive (no lockdown service at this address).
    /// </summary>
    public enum TcpProbeOutcome
    {
        Open,
        Refused,
        Timeout,
        Error,
    }

    /// <summary>
    /// True when a TCP connect to <paramref name="ip"/>:62078 succeeds within <paramref name="timeoutMs"/>.
    /// A refused/unreachable/timed-out connection returns false. Boolean wrapper over
    /// <see cref="ProbePortAsync"/> kept for callers that do not need the failure mode.
    /// </summary>
    public async Task<bool> IsPortOpenAsync(string ip, int timeoutMs = 1000, CancellationToken cancellationToken = default)
    {
        var outcome = await ProbePortAsync(ip, timeoutMs, cancellationToken).ConfigureAwait(false);
        return outcome == TcpProbeOutcome.Open;
    }

    /// <summary>
    /// Attempts a TCP connect to <paramref name="ip"/>:62078 and classifies the result. Each attempt uses
    /// its own connection and timeout, so calling this repeatedly is the retry mechanism — there is no
    /// in-flight state to rollback because every attempt tears down its own client on exit.
    /// </summary>
    public async Task<TcpProbeOutcome> ProbePortAsync(string ip, int timeoutMs = 1000, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires on either the caller's token or the timeout, so both surface
            // below as Timeout and cannot be told apart.
            cts.CancelAfter(timeoutMs);

            // Disable lingering so closing the probe socket does not wait on unsent data.
            client.LingerState = new LingerOption(false, 0);

            await client.ConnectAsync(ip, LockdowndPort, cts.Token).ConfigureAwait(false);

            // The ConnectAsync overload that takes a token throws on failure, so the Error branch
            // here is only a defensive fallback.
            var connected = client.Connected;

            if (connected)
            {
                try
                {
                    // The probe sends no data; shutting down both directions ends the session
                    // straight away instead of leaving lockdownd waiting.
                    client.Client.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                    // Already torn down; the using block closes the client regardless.
                }
            }

            return connected ? TcpProbeOutcome.Open : TcpProbeOutcome.Error;
        }
        catch (OperationCanceledException)
        {
            return TcpProbeOutcome.Timeout;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // Refused is the only definitive negative; unreachable hosts and other socket errors
            // fall through to Error.
            return TcpProbeOutcome.Refused;
        }
        catch (Exception)
        {
            return TcpProbeOutcome.Error;
        }
    }

    /// <summary>
    /// Asks Netimobiledevice to open a TCP lockdown session at the address and report which device it
    /// belongs to. This is the Bonjour-free identity check.
    /// Returns null on any failure (no lockdownd, timeout, parse error) so callers can skip cleanly.
    /// </summary>
    public async Task<WifiProbeResult?> ProbeIdentityAndTrustAsync(string ip, string expectedUdid, CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(false) is explicit so this method is clearly SynchronizationContext-agnostic.
            using var lockdown = await MobileDevice.CreateUsingTcpAsync(ip, expectedUdid, "Netimobiledevice", false, null, "", null, "", LockdowndPort, 2000).ConfigureAwait(false);

            // ClaimedUdid comes from the device; callers compare it with expectedUdid because a
            // different phone may answer at this address.
            return new WifiProbeResult(lockdown.Udid, lockdown.PairRecordValidated);
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Identity and trust derived from a successful TCP lockdown handshake. <see cref="Trusted"/> is the
/// library's pair-record validation: true means the host holds a valid pair record for the device.
/// </summary>
internal sealed record WifiProbeResult(string ClaimedUdid, bool Trusted);
