using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Demo;

/// <summary>
/// No-op interlock: entering completes immediately and returns a lease whose disposal does nothing.
/// </summary>
internal static class DemoBaselineInterlock
{
    /// <summary>
    /// Both arguments are ignored; the returned task is always already completed, so callers never
    /// wait and cancellation is never observed.
    /// </summary>
    public static async Task<IDisposable> EnterForExtractionAsync(string deviceUdid, CancellationToken ct)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        return NoOpLease.Instance;
    }

    private sealed class NoOpLease : IDisposable
    {
        /// <summary>
        /// One shared instance is handed out for every call, so disposing it any number of times is
        /// harmless.
        /// </summary>
        public static readonly NoOpLease Instance = new NoOpLease();

        public void Dispose()
        {
        }
    }
}
