using WeltaVio.Core.Api;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// A fixed-window ceiling on <c>POST /api/web-diagnostics/client-log</c>, kept separate from
/// <see cref="ClientLogEndpoints"/> so the counting rule can be exercised on its own.
/// </summary>
internal sealed class ClientLogRateLimiter
{
    /// <summary>
    /// Fixed window: counts reset all at once when a line arrives a minute or more after
    /// _windowStart, not on a sliding basis.
    /// </summary>
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Ceiling per window for <c>debug</c> lines.
    /// </summary>
    internal const int MaxDiagnosticPerWindow = 120;

    /// <summary>
    /// Ceiling per window for <c>info</c>-or-worse lines, counted in a separate bucket so a
    /// flood at one level cannot silence the other.
    /// </summary>
    internal const int MaxProblemPerWindow = 120;

    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private DateTimeOffset _windowStart;
    private int _admittedDiagnostic;
    private int _admittedProblem;
    private int _droppedInWindow;

    internal ClientLogRateLimiter(Func<DateTimeOffset>? now = null)
    {
        // The clock can be injected so the window rollover can be tested without waiting.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _windowStart = _now();
    }

    /// <summary>
    /// Admits or drops one line. When admitted, <paramref name="droppedLastWindow"/> is the count
    /// of lines the previous window shed, so <see cref="ClientLogEndpoints"/> can report it on
    /// one warning.
    /// </summary>
    internal bool TryAdmit(ClientLogLevel level, out int droppedLastWindow)
    {
        lock (_gate)
        {
            var now = _now();
            // The window only rolls over when a request comes in; after a long idle gap the new
            // window starts at that request, not on the minute boundary.
            if (now - _windowStart >= Window)
            {
                _windowStart = now;
                _admittedDiagnostic = 0;
                _admittedProblem = 0;
                // The drop count is reported even if this very line is then dropped, since the
                // reset runs before the ceiling check.
                droppedLastWindow = _droppedInWindow;
                _droppedInWindow = 0;
            }
            else
            {
                droppedLastWindow = 0;
            }

            // Any level other than Debug lands in the problem bucket, Info included.
            ref var bucket = ref level == ClientLogLevel.Debug ? ref _admittedDiagnostic : ref _admittedProblem;
            var ceiling = level == ClientLogLevel.Debug ? MaxDiagnosticPerWindow : MaxProblemPerWindow;
            // Worked number: with a ceiling of 120, the 121st debug line in one window is dropped,
            // but info lines still go through until they reach their own 120.
            if (bucket >= ceiling)
            {
                // Drops from both buckets add up into one shared count.
                _droppedInWindow++;
                return false;
            }

            bucket++;
            return true;
        }
    }
}
