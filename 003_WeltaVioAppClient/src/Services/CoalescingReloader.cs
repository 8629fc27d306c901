using System;
using System.Threading.Tasks;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Single-flight coalescer for chat-list reloads. A request that arrives while
/// a reload is running does not start a second one; instead the running loop
/// reloads once more after the current pass, so a burst of requests collapses
/// into a single extra reload on the fresh state.
///
/// Single-threaded by contract — every caller runs on the shared
/// synchronization context, which is why the flags below need no lock.
/// </summary>
internal sealed class CoalescingReloader
{
    private readonly Func<Task> _reload;
    private bool _running;
    private bool _requested;

    internal CoalescingReloader(Func<Task> reload)
    {
        _reload = reload ?? throw new ArgumentNullException(nameof(reload));
    }

    /// <summary>
    /// True once a reload loop has finished.
    /// </summary>
    internal bool HasCompletedFirstRun { get; private set; }

    internal async Task RequestAsync()
    {
        // A re-entrant request only marks a rerun, and its task finishes at once without waiting
        // for the reload.
        if (_running)
        {
            _requested = true;
            return;
        }

        _running = true;
        try
        {
            do
            {
                // Cleared before each pass, so requests that arrive during this pass cause exactly
                // one more pass.
                _requested = false;
                await _reload();
            }
            while (_requested);
        }
        finally
        {
            _running = false;
            // Also set when the loop failed. It marks that a loop ended, not that one succeeded.
            HasCompletedFirstRun = true;
        }
    }
}
