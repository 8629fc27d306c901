using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// The Direct-USB path: when nothing Apple owns the phone's USB interfaces —
/// neither Apple Mobile Device Service, nor one of its processes, nor an
/// AppleDevices installation is present — take the interfaces over and serve
/// usbmuxd locally. As soon as Apple's stack is detected and no tunnel is open,
/// the interfaces are handed back and no device is offered.
/// </summary>
public sealed class AppleMuxDirectHost : BackgroundService, IDirectMuxStatus
{
    internal const string QueryMuxReadyEvent = @"Global\com.apple.MobileDeviceProcess.QueryMuxReady";
    internal const int MaxConsecutiveAttachFailures = 5;

    // The engine contract's dial point, regardless of whether this process or
    // Apple's holds it — the mode flag means the same thing either way.
    private const int UsbmuxdPort = 27015;

    private static readonly string[] AppleStackProcesses =
        ["AMPDevicesAgent", "AppleMobileDeviceProcess"];

    private readonly UsbMuxMode _mode;
    private readonly IServiceControllerProvider _serviceController;
    private readonly IAppleDevicesInstallProbe _installProbe;
    private readonly Func<string, bool> _isProcessRunning;
    private readonly Func<IReadOnlyList<string>> _enumerateInterfacePaths;
    private readonly Func<string, (IMuxPipe Pipe, string Serial, int ProductId)> _openInterface;
    private readonly IPEndPoint _endpoint;
    private readonly string _queryMuxReadyEvent;
    private readonly string _pairRecordDirectory;
    private readonly TimeSpan _scanInterval;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, (UsbMuxSession Session, string Udid)> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    private volatile bool _serving;
    private string _reportedScanProblem;

    public AppleMuxDirectHost(
        ServiceConfiguration config,
        IServiceControllerProvider serviceController,
        IAppleDevicesInstallProbe installProbe,
        ILogger<AppleMuxDirectHost> logger)
        : this(
            config.UsbMux,
            serviceController,
            installProbe,
            IsProcessRunning,
            AppleMuxDevice.EnumerateInterfacePaths,
            OpenInterface,
            new IPEndPoint(IPAddress.Loopback, UsbmuxdPort),
            QueryMuxReadyEvent,
            PairRecordDirectory.DefaultDirectory,
            TimeSpan.FromSeconds(2),
            logger)
    {
    }

    /// <summary>Test constructor: startup probes injected instead of touching the OS.</summary>
    internal AppleMuxDirectHost(
        UsbMuxMode mode,
        IServiceControllerProvider serviceController,
        IAppleDevicesInstallProbe installProbe,
        Func<string, bool> isProcessRunning,
        Func<IReadOnlyList<string>> enumerateInterfacePaths,
        Func<string, (IMuxPipe Pipe, string Serial, int ProductId)> openInterface,
        IPEndPoint endpoint,
        string queryMuxReadyEvent,
        string pairRecordDirectory,
        TimeSpan scanInterval,
        ILogger logger)
    {
        _mode = mode;
        _serviceController = serviceController;
        _installProbe = installProbe;
        _isProcessRunning = isProcessRunning;
        _enumerateInterfacePaths = enumerateInterfacePaths;
        _openInterface = openInterface;
        _endpoint = endpoint;
        _queryMuxReadyEvent = queryMuxReadyEvent;
        _pairRecordDirectory = pairRecordDirectory;
        _scanInterval = scanInterval;
        _logger = logger;
    }

    /// <summary>True while this host owns the Apple mux interfaces and offers devices.</summary>
    public bool IsServing => _serving;

    public IReadOnlyCollection<string> AttachedUdids =>
        _sessions.Values.Select(s => s.Udid).ToArray();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_mode == UsbMuxMode.Apple)
        {
            _logger.LogInformation("Direct Apple mux disabled: UsbMux is Apple");
            return;
        }

        using var tick = new PeriodicTimer(_scanInterval);
        string stoodDownBy = null;
        while (true)
        {
            // Apple's stack is the live owner whenever any of its parties is
            // around; poll for it and serve only while none is.
            var stack = DetectAppleStack();
            if (stack is null)
            {
                // A non-null return means the host handed back to Apple. It then waits here until
                // the stack is gone and serves again. A null return ends the whole host for this
                // run.
                stoodDownBy = await ServeAsync(stoppingToken).ConfigureAwait(false);
                if (stoodDownBy is null) break;
            }
            else if (stoodDownBy is null)
            {
                stoodDownBy = stack;
                _logger.LogInformation(
                    "Direct Apple mux yielding to Apple's stack: {Trigger} detected", stack);
            }
            if (!await tick.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false)) break;
        }
    }

    /// <summary>
    /// Take the interfaces and serve until Apple's stack is detected while no
    /// tunnel is open (returns its trigger), or the run stands down: the named
    /// event cannot be created, the endpoint is already served, five consecutive
    /// mux attaches fail while no tunnel is open, or the host stops (returns
    /// null). Every exit disposes the sessions and the server.
    /// </summary>
    private async Task<string> ServeAsync(CancellationToken stoppingToken)
    {
        EventWaitHandle queryMuxReady;
        try
        {
            // The event is named and global. Creating it fails when another party owns it with
            // other access rights, which is treated as Apple's stack being present. The event is
            // held open for as long as this run serves.
            queryMuxReady = new EventWaitHandle(false, EventResetMode.ManualReset, _queryMuxReadyEvent);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or WaitHandleCannotBeOpenedException or IOException or PlatformNotSupportedException)
        {
            _logger.LogWarning(ex, "Direct Apple mux standing down: cannot create {Event}", _queryMuxReadyEvent);
            return null;
        }
        using var heldQueryMuxReady = queryMuxReady;

        var server = new UsbmuxdServer(
            new PairRecordDirectory(_pairRecordDirectory), _logger);
        try
        {
            try
            {
                // Binding the loopback usbmuxd port fails when another process already listens
                // there.
                server.Start(_endpoint);
            }
            catch (SocketException ex)
            {
                _logger.LogWarning(ex, "Direct Apple mux standing down: {Endpoint} is already served (Apple usbmuxd running?)", _endpoint);
                return null;
            }

            _logger.LogInformation(
                "Direct Apple mux serving usbmuxd on {Endpoint}", server.LocalEndpoint);
            _serving = true;
            int consecutiveAttachFailures = 0;
            // This is a separate timer from the outer loop. When the host stops,
            // WaitForNextTickAsync throws on cancellation instead of returning false, and the
            // finally block still cleans up.
            using var tick = new PeriodicTimer(_scanInterval);
            do
            {
                var stack = DetectAppleStack();
                if (stack is not null)
                {
                    // While a tunnel is open the host keeps serving even though Apple's stack is
                    // present, but it stops attaching new phones. The hand-back is retried on the
                    // next tick.
                    if (!server.HasOpenTunnels)
                    {
                        // No tunnel rides a mux session right now, so the
                        // hand-back interrupts no transfer in flight.
                        _logger.LogInformation(
                            "Direct Apple mux handing back to Apple's stack: {Trigger} detected", stack);
                        return stack;
                    }
                }
                else
                {
                    var paths = _enumerateInterfacePaths();
                    // Scanning every two seconds with no phone would otherwise write a warning
                    // each tick.
                    if (paths.Count == 0) ReportScanProblem("no Apple mux interfaces present");
                    foreach (var path in paths)
                    {
                        // Paths that already have a live session are skipped. A path frees up once
                        // its session terminates and is removed.
                        if (_sessions.ContainsKey(path)) continue;
                        var attachFailure = await TryAttachAsync(server, path, stoppingToken).ConfigureAwait(false);
                        if (attachFailure is null)
                        {
                            consecutiveAttachFailures = 0;
                            continue;
                        }
                        // Only failures counted back to back trip the limit, and any success
                        // resets the count. Five failures in a row end this run only while no
                        // tunnel is open.
                        if (++consecutiveAttachFailures >= MaxConsecutiveAttachFailures &&
                            !server.HasOpenTunnels)
                        {
                            // The phone is not bringing its mux up; stop
                            // serving for this run. A live tunnel keeps the
                            // run going.
                            _logger.LogWarning(
                                attachFailure,
                                "Direct Apple mux standing down for this Service run after {Count} consecutive mux attach failures: {Cause}",
                                consecutiveAttachFailures, attachFailure.Message);
                            return null;
                        }
                    }
                }
            }
            while (await tick.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));

            return null;
        }
        finally
        {
            // Sessions are disposed before the server and the flag is cleared last, so IsServing
            // is true only while the interfaces are actually held.
            DisposeSessions();
            server.Dispose();
            _serving = false;
        }
    }

    /// <summary>The Apple part that is in charge, or null when nothing Apple-shipped is.</summary>
    private string DetectAppleStack()
    {
        // Apple's stack is only looked for in this mode.
        if (_mode != UsbMuxMode.Direct) return null;
        if (_serviceController.GetServiceStatus("Apple Mobile Device Service") is not null)
            return "Apple Mobile Device Service";
        // Checking stops at the first process found, so the reported trigger is the earliest one
        // in the list.
        var process = AppleStackProcesses.FirstOrDefault(_isProcessRunning);
        if (process is not null) return process;
        return _installProbe.IsAppleDevicesInstalled() ? "AppleDevices" : null;
    }

    /// <summary>
    /// Open one mux-class USB interface, run the usbmux handshake and register
    /// the phone with the server. Returns the failure when the interface will
    /// not open or the handshake fails, or null once the phone is attached.
    /// </summary>
    private async Task<Exception> TryAttachAsync(
        UsbmuxdServer server, string path, CancellationToken stoppingToken)
    {
        (IMuxPipe Pipe, string Serial, int ProductId) device;
        try
        {
            device = _openInterface(path);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or TimeoutException)
        {
            ReportScanProblem($"mux interface {path} not openable: {ex.Message}");
            return ex;
        }

        var session = new UsbMuxSession(device.Pipe, _logger);
        try
        {
            await session.StartAsync(stoppingToken).ConfigureAwait(false);
        }
        // An unplug mid-handshake surfaces as IOException or TimeoutException —
        // teardown, not host failure.
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            _logger.LogWarning(ex, "usbmux handshake failed for {Udid}", device.Serial);
            // The session never reached the server, so it is disposed here and the interface stays
            // unclaimed. The next scan retries it.
            session.Dispose();
            return ex;
        }
        catch (OperationCanceledException)
        {
            session.Dispose();
            throw;
        }

        var deviceId = server.AddDevice(device.Serial, device.ProductId, session);
        var entry = (session, device.Serial);
        _sessions[path] = entry;
        // A successful attach clears the episode, so the same problem appearing later is logged
        // again.
        ReportScanProblem(null);
        _logger.LogInformation("Direct Apple mux attached {Udid} as device {DeviceId}", device.Serial, deviceId);
        // Detach removes the session only when the entry still equals this one. A fresh attach on
        // the same path that has already replaced it is left in the dictionary.
        _ = session.Terminated.ContinueWith(terminated =>
        {
            server.RemoveDevice(deviceId);
            session.Dispose();
            // This is a compare-and-remove on both the key and the value, not a plain key removal.
            _sessions.TryRemove(new KeyValuePair<string, (UsbMuxSession Session, string Udid)>(path, entry));
            _logger.LogInformation("Direct Apple mux detached {Udid}", device.Serial);
        }, TaskScheduler.Default);
        return null;
    }

    /// <summary>One line per problem episode, not per scan: a claimed interface that never attaches is a steady state.</summary>
    private void ReportScanProblem(string problem)
    {
        // String equality means the identical message is logged once per episode. A different
        // message, such as another path failing, starts a new episode.
        if (problem == _reportedScanProblem) return;
        _reportedScanProblem = problem;
        if (problem is not null) _logger.LogWarning("Direct Apple mux: {Problem}", problem);
    }

    private void DisposeSessions()
    {
        foreach (var session in _sessions.Values) session.Session.Dispose();
        _sessions.Clear();
    }

    private static bool IsProcessRunning(string name)
    {
        var processes = Process.GetProcessesByName(name);
        // The handles are only needed for the count, so they are released at once to avoid leaking
        // one per poll.
        Array.ForEach(processes, process => process.Dispose());
        return processes.Length != 0;
    }

    private static (IMuxPipe Pipe, string Serial, int ProductId) OpenInterface(string path)
    {
        var device = AppleMuxDevice.Open(path);
        return (device, device.Serial, device.ProductId);
    }

    public override void Dispose()
    {
        DisposeSessions();
        base.Dispose();
    }
}
