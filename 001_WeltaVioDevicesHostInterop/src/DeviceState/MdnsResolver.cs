using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Bonjour browser for the devices' Wi-Fi sync service (<c>_apple-mobdev2._tcp</c>), driving
/// short-lived <c>dns-sd</c> subprocesses. Every subprocess joins the process job object, so none
/// outlives the service. Without <c>dns-sd</c> (no Bonjour installed) nothing is advertised and
/// nothing resolves.
/// </summary>
internal sealed class MdnsResolver : IMdnsDiscovery
{
    internal const string ServiceType = "_apple-mobdev2._tcp";
    private const int BrowseWindowMs = 1500;
    private const int ResolveWindowMs = 2000;

    private readonly ILogger<MdnsResolver> _log;
    private readonly IProcessJobObject _jobObject;
    private readonly HashSet<Process> _running = [];
    private HashSet<string> _advertised = new(StringComparer.OrdinalIgnoreCase);
    private bool _unavailableLogged;
    private bool _disposed;

    public MdnsResolver(ILogger<MdnsResolver> log, IProcessJobObject jobObject)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _jobObject = jobObject ?? throw new ArgumentNullException(nameof(jobObject));
    }

    public event EventHandler<MdnsServiceChange>? ServiceChanged;

    /// <summary>The instance name of a lockdown <c>BonjourFullServiceName</c>
    /// ("name._apple-mobdev2._tcp.local." gives "name").</summary>
    public static string InstanceNameFromFullServiceName(string fullServiceName)
    {
        var at = fullServiceName.IndexOf("." + ServiceType, StringComparison.OrdinalIgnoreCase);
        return at >= 0 ? fullServiceName[..at] : fullServiceName.TrimEnd('.');
    }

    public Task StartBrowseAsync(CancellationToken cancellationToken) =>
        ReenumerateAdvertisedAsync(BrowseWindowMs, cancellationToken);

    /// <summary>
    /// Browses for <paramref name="windowMs"/> and replaces the advertised set with what answered,
    /// raising <see cref="ServiceChanged"/> for every instance that appeared or went.
    /// </summary>
    public async Task ReenumerateAdvertisedAsync(int windowMs, CancellationToken cancellationToken)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await RunDnsSdAsync(["-B", ServiceType, "local"], windowMs, line =>
        {
            // "<time> Add <flags> <if> local. _apple-mobdev2._tcp. <instance name>"
            var parts = line.Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 7 && parts[1] is "Add")
                seen.Add(parts[6].Trim());
            else if (parts.Length == 7 && parts[1] is "Rmv")
                seen.Remove(parts[6].Trim());
        }, cancellationToken).ConfigureAwait(false);

        var previous = Interlocked.Exchange(ref _advertised, seen);
        foreach (var name in seen.Where(n => !previous.Contains(n)))
            ServiceChanged?.Invoke(this, new MdnsServiceChange(name, Removed: false));
        foreach (var name in previous.Where(n => !seen.Contains(n)))
            ServiceChanged?.Invoke(this, new MdnsServiceChange(name, Removed: true));
    }

    /// <summary>Resolves the instance to its host, then the host to its addresses.</summary>
    public async Task<IReadOnlyList<string>> ResolveAsync(string bonjourServiceName, CancellationToken cancellationToken)
    {
        string? host = null;
        await RunDnsSdAsync(["-L", bonjourServiceName, ServiceType, "local"], ResolveWindowMs, line =>
        {
            // "... can be reached at <host>:<port> (interface <n>)"
            const string marker = "can be reached at ";
            var at = line.IndexOf(marker, StringComparison.Ordinal);
            if (host is null && at >= 0)
            {
                var target = line[(at + marker.Length)..].Split(' ')[0];
                host = target[..target.LastIndexOf(':')];
            }
        }, cancellationToken).ConfigureAwait(false);
        if (host is null)
            return [];
        var addresses = await Dns.GetHostAddressesAsync(host.TrimEnd('.'), cancellationToken).ConfigureAwait(false);
        return addresses.Select(a => a.ToString()).ToArray();
    }

    /// <summary>Runs dns-sd for at most <paramref name="windowMs"/> (it never exits by itself),
    /// handing each output line over, then kills it.</summary>
    private async Task RunDnsSdAsync(string[] arguments, int windowMs, Action<string> onLine, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("dns-sd") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new Win32Exception("dns-sd did not start");
        }
        catch (Win32Exception ex)
        {
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                _log.LogWarning("mDNS unavailable: dns-sd could not be started ({Message}); Wi-Fi devices are found by their last address only", ex.Message);
            }
            return;
        }
        using var disposeProcess = process;
        lock (_running)
        {
            if (_disposed)
            {
                process.Kill();
                return;
            }
            _running.Add(process);
        }
        _jobObject.AddProcess(process);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(windowMs);
        try
        {
            while (await process.StandardOutput.ReadLineAsync(window.Token).ConfigureAwait(false) is { } line)
                onLine(line);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The window closed: what was read is the answer.
        }
        finally
        {
            lock (_running)
                _running.Remove(process);
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // Already exited.
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_running)
        {
            _disposed = true;
            foreach (var process in _running)
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
            _running.Clear();
        }
        return ValueTask.CompletedTask;
    }
}
