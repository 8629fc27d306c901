using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.Power;

/// <summary>
/// Windows <see cref="ISleepBlocker"/> built on <c>SetThreadExecutionState</c>.
/// The flag is per-THREAD — this owns one dedicated
/// background thread per live lease, so the state is set and cleared on the thread that holds it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SleepBlocker : ISleepBlocker
{
    private readonly ILogger<SleepBlocker> _logger;

    /// <summary>Initializes a <see cref="SleepBlocker"/>.</summary>
    public SleepBlocker(ILogger<SleepBlocker> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public IDisposable Block(string reason) => new Handle(reason, _logger);

    private sealed class Handle : IDisposable
    {
        private readonly Thread _thread;
        private readonly ILogger _logger;
        private readonly string _reason;
        private readonly ManualResetEventSlim _release = new(false);
        private int _disposed;

        internal Handle(string reason, ILogger logger)
        {
            _reason = reason;
            _logger = logger;
            // A foreground thread keeps the process alive while a block is held, unless Dispose
            // releases it first.
            _thread = new Thread(Run) { IsBackground = false, Name = "WeltaVio.SleepBlocker" };
            _thread.Start();
        }

        private void Run()
        {
            // Continuous keeps the request in force until it is cleared; without it the flag would
            // only reset the idle timer once.
            var set = SetThreadExecutionState(
                ExecutionState.SystemRequired | ExecutionState.Continuous);
            // A zero return means the call failed, and the last Win32 error explains why.
            if (set is 0)
            {
                _logger.LogWarning(
                    "SetThreadExecutionState refused the sleep block for {Reason} (error {Error}). The machine may sleep mid-backup.",
                    _reason,
                    Marshal.GetLastWin32Error());
                return; // no thread-local state was set, so there is nothing to hold or release
            }

            _logger.LogInformation("Sleep blocked for {Reason}", _reason);
            try
            {
                // Blocks the dedicated thread so the execution state stays set on it until Dispose
                // signals.
                _release.Wait(); // hold the thread-local state until the lease is released
            }
            finally
            {
                // Passing Continuous alone clears SystemRequired, letting the machine sleep again.
                SetThreadExecutionState(ExecutionState.Continuous); // release on the thread that set it
                _logger.LogInformation("Sleep block released for {Reason}", _reason);
            }
        }

        public void Dispose()
        {
            // Only the first Dispose call does the release; later or concurrent calls return at
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) is not 0)
            {
                return;
            }

            _release.Set();
            // The wait is bounded at five seconds so Dispose cannot hang if the thread stalls.
            _thread.Join(TimeSpan.FromSeconds(5));
            _release.Dispose();
        }
    }

    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        Continuous = 0x80000000,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
}
