/*
 * Accumulates wall-clock seconds, visit counts and first-start/last-end instants for coarse device
 * states and for named extraction sub-phases, then turns them into BackupStateTiming rows. At most
 * one state and one sub-phase are open at a time, and entering a new one first closes the
 * previous, adding its elapsed seconds to that name's bucket. Every public member takes one lock,
 * so concurrent callers share a consistent view. Callers supply the clock: BuildTimings closes
 * whatever is still open at its nowUtc, and Reset clears all totals, spans and the finalizing-tail
 * flag.
 */
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Accumulates backup and extraction phase wall-time locally, then produces server-facing
/// <see cref="BackupStateTiming"/> rows once before teardown.
/// </summary>
public sealed class BackupStateTimingAccumulator
{
    /// <summary>
    /// Every public member locks this object; the private Close/Open helpers assume the caller
    /// already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A state gets a key once it is closed, even with zero elapsed time, so a phase entered and
    /// left in the same instant is still emitted.
    /// </summary>
    private readonly Dictionary<DeviceState, double> _secondsByState = new();
    private readonly Dictionary<string, double> _secondsBySubPhase = new();
    /// <summary>
    /// Row totals are kept apart from timing, so a sub-phase that only ever received rows still
    /// gets a row from BuildTimings.
    /// </summary>
    private readonly Dictionary<string, long> _rowsBySubPhase = new();
    private readonly Dictionary<DeviceState, PhaseSpan> _spanByState = new();
    private readonly Dictionary<string, PhaseSpan> _spanBySubPhase = new();

    private DeviceState? _openState;
    private DateTime _openStateEnteredUtc;
    /// <summary>
    /// Set by the first Finalizing entry through either OnStateEntered or MarkFinalizingTailStart,
    /// so later Finalizing entries reuse the span instead of adding visits.
    /// </summary>
    private bool _finalizingTailStarted;
    private string? _openSubPhase;
    private DateTime _openSubPhaseEnteredUtc;

    /// <summary>Span bookkeeping for one phase or extraction sub-phase (UTC).</summary>
    private sealed class PhaseSpan
    {
        public DateTime StartedUtc { get; init; }
        public DateTime EndedUtc { get; set; }
        /// <summary>
        /// Number of openings of the same key; reopening increments this and leaves StartedUtc at
        /// the first entry.
        /// </summary>
        public long Visits { get; set; }
    }

    /// <summary>
    /// Marks entry into a named extraction sub-phase and closes the previous sub-phase span.
    /// Sub-phases partition extraction wall-time inside the coarse <see cref="DeviceState"/> buckets.
    /// </summary>
    public void OnSubPhaseEntered(string subPhaseName, DateTime nowUtc)
    {
        // Blank names are ignored, and whatever sub-phase is open stays open.
        if (string.IsNullOrWhiteSpace(subPhaseName))
            return;

        lock (_gate)
        {
            // Closing first charges the elapsed time to the previous name; re-entering the same
            // name still closes it and counts another visit.
            CloseOpenSubPhase(nowUtc);
            _openSubPhase = subPhaseName;
            _openSubPhaseEnteredUtc = nowUtc;
            OpenSpan(_spanBySubPhase, subPhaseName, nowUtc);
        }
    }

    /// <summary>
    /// Adds processed-row volume attributed to an extraction sub-phase.
    /// </summary>
    public void RecordSubPhaseRows(string subPhaseName, long rows)
    {
        // Zero or negative counts are dropped, so per-name totals never decrease.
        if (string.IsNullOrWhiteSpace(subPhaseName) || rows <= 0)
            return;

        lock (_gate)
        {
            _rowsBySubPhase[subPhaseName] =
                _rowsBySubPhase.GetValueOrDefault(subPhaseName) + rows;
        }
    }

    /// <summary>Closes any open extraction sub-phase without opening the next one.</summary>
    public void CloseSubPhases(DateTime nowUtc)
    {
        lock (_gate)
            CloseOpenSubPhase(nowUtc);
    }
    /// <summary>
    /// Marks entry into <paramref name="state"/> and closes the previously open phase.
    /// Entering <see cref="DeviceState.Finalizing"/> after the finalizing tail has started
    /// keeps the existing span instead of counting another visit.
    /// </summary>
    public void OnStateEntered(DeviceState state, DateTime nowUtc)
    {
        lock (_gate)
        {
            CloseOpenSubPhase(nowUtc);
            // A state change also ends the open sub-phase, so no sub-phase interval crosses a
            // state boundary.
            CloseOpenState(nowUtc);
            // An untracked state closes the previous phase but opens nothing, so time spent in it
            // is not charged to any bucket.
            if (IsTrackedPhase(state))
            {
                _openState = state;
                _openStateEnteredUtc = nowUtc;
                // Example: MarkFinalizingTailStart at t=100 opens the Finalizing span with one
                // visit. OnStateEntered(Finalizing) at t=130 adds 30 seconds and keeps timing the
                // same key without OpenSpan, so the visit count stays 1.
                if (state != DeviceState.Finalizing || !_finalizingTailStarted)
                    OpenSpan(_spanByState, state, nowUtc);
                if (state == DeviceState.Finalizing)
                    _finalizingTailStarted = true;
            }
            else
            {
                _openState = null;
            }
        }
    }

    /// <summary>
    /// Marks the beginning of finalization, once until <see cref="Reset"/>.
    /// The first call switches the open timing bucket to <see cref="DeviceState.Finalizing"/>.
    /// </summary>
    public void MarkFinalizingTailStart(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Later calls are no-ops until Reset clears the flag.
            if (_finalizingTailStarted)
                return;

            // Unlike OnStateEntered, this leaves any open sub-phase running.
            CloseOpenState(nowUtc);
            _openState = DeviceState.Finalizing;
            _openStateEnteredUtc = nowUtc;
            OpenSpan(_spanByState, DeviceState.Finalizing, nowUtc);
            _finalizingTailStarted = true;
        }
    }

    /// <summary>
    /// Builds per-phase rows: coarse backup/extraction states plus extraction sub-phases.
    /// Open spans are closed at <paramref name="nowUtc"/> before emit.
    /// </summary>
    public IReadOnlyList<BackupStateTiming> BuildTimings(
        string backupId,
        DeviceTransport medium,
        BackupType backupType,
        DateTime nowUtc)
    {
        lock (_gate)
        {
            // Closing mutates the accumulator, so nothing is open afterwards. A later transition
            // starts new timing, while the totals already summed remain.
            CloseOpenState(nowUtc);
            CloseOpenSubPhase(nowUtc);
            var rows = new List<BackupStateTiming>(
                _secondsByState.Count + _secondsBySubPhase.Count);

            foreach (var (state, seconds) in _secondsByState)
            {
                // VisitCount falls back to 1 when the state has no recorded span.
                rows.Add(new BackupStateTiming
                {
                    BackupId = backupId,
                    StateName = state.ToString(),
                    OperationKind = OperationKindFor(state),
                    DurationSeconds = ToWholeSeconds(seconds),
                    StartedAtUtc = _spanByState.TryGetValue(state, out var stateSpan)
                        ? stateSpan.StartedUtc
                        : null,
                    EndedAtUtc = stateSpan?.EndedUtc,
                    VisitCount = stateSpan?.Visits ?? 1L,
                    Medium = medium,
                    BackupType = backupType
                });
            }

            // The union also emits names that only have rows, with DurationSeconds 0 and null
            // start and end.
            foreach (var name in _secondsBySubPhase.Keys.Union(_rowsBySubPhase.Keys))
            {
                rows.Add(new BackupStateTiming
                {
                    BackupId = backupId,
                    StateName = name,
                    OperationKind = "extraction-subphase",
                    DurationSeconds = ToWholeSeconds(_secondsBySubPhase.GetValueOrDefault(name)),
                    RowsProcessed = _rowsBySubPhase.TryGetValue(name, out var r) ? r : null,
                    StartedAtUtc = _spanBySubPhase.TryGetValue(name, out var subSpan)
                        ? subSpan.StartedUtc
                        : null,
                    EndedAtUtc = subSpan?.EndedUtc,
                    VisitCount = subSpan?.Visits ?? 1L,
                    Medium = medium,
                    BackupType = backupType
                });
            }

            return rows;
        }
    }

    /// <summary>
    /// True once any state or sub-phase has been timed or opened, or any rows have been recorded.
    /// </summary>
    public bool HasObservedStates
    {
        get
        {
            lock (_gate)
            {
                return _secondsByState.Count > 0
                       || _openState is not null
                       || _secondsBySubPhase.Count > 0
                       || _openSubPhase is not null
                       || _rowsBySubPhase.Count > 0;
            }
        }
    }

    /// <summary>
    /// The entry timestamps are left alone; they are only read while a state or sub-phase is open,
    /// and Reset clears both.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            _secondsByState.Clear();
            _secondsBySubPhase.Clear();
            _rowsBySubPhase.Clear();
            _spanByState.Clear();
            _spanBySubPhase.Clear();
            _openState = null;
            _openSubPhase = null;
            _finalizingTailStarted = false;
        }
    }

    /// <summary>
    /// Rounding is applied to each summed total, so visits of 1.3 s and 1.3 s give 3, not 2; 2.5
    /// rounds to 3.
    /// </summary>
    private static long ToWholeSeconds(double seconds) =>
        (long)Math.Round(seconds, MidpointRounding.AwayFromZero);

    private void CloseOpenSubPhase(DateTime nowUtc)
    {
        if (_openSubPhase is null)
            return;

        // If the clock did not advance or went backwards, nothing is added, but the key is still
        // created with 0.
        var elapsed = (nowUtc - _openSubPhaseEnteredUtc).TotalSeconds;
        if (elapsed > 0)
        {
            _secondsBySubPhase[_openSubPhase] =
                _secondsBySubPhase.GetValueOrDefault(_openSubPhase) + elapsed;
        }
        else if (!_secondsBySubPhase.ContainsKey(_openSubPhase))
        {
            _secondsBySubPhase[_openSubPhase] = 0;
        }

        CloseSpan(_spanBySubPhase, _openSubPhase, nowUtc);
        _openSubPhase = null;
    }

    private void CloseOpenState(DateTime nowUtc)
    {
        if (_openState is not { } state)
            return;

        var elapsed = (nowUtc - _openStateEnteredUtc).TotalSeconds;
        if (elapsed > 0)
        {
            _secondsByState[state] =
                _secondsByState.GetValueOrDefault(state) + elapsed;
        }
        else if (!_secondsByState.ContainsKey(state))
        {
            _secondsByState[state] = 0;
        }

        CloseSpan(_spanByState, state, nowUtc);
        _openState = null;
    }

    private static void OpenSpan<TKey>(
        Dictionary<TKey, PhaseSpan> spans,
        TKey key,
        DateTime nowUtc)
        where TKey : notnull
    {
        // Reopening keeps the original StartedUtc and moves EndedUtc, so a span covers first entry
        // to last close.
        if (spans.TryGetValue(key, out var span))
        {
            span.Visits++;
            span.EndedUtc = nowUtc;
            return;
        }

        spans[key] = new PhaseSpan
        {
            StartedUtc = nowUtc,
            EndedUtc = nowUtc,
            Visits = 1
        };
    }

    private static void CloseSpan<TKey>(
        Dictionary<TKey, PhaseSpan> spans,
        TKey key,
        DateTime nowUtc)
        where TKey : notnull
    {
        if (spans.TryGetValue(key, out var span))
            span.EndedUtc = nowUtc;
    }

    /// <summary>
    /// States not listed here end the previous phase in OnStateEntered but are never timed
    /// themselves.
    /// </summary>
    private static bool IsTrackedPhase(DeviceState state) => state is
        DeviceState.Preflight or
        DeviceState.Backingup or
        DeviceState.AwaitingPasscode or
        DeviceState.Verifying or
        DeviceState.Finalizing or
        DeviceState.Resuming or
        DeviceState.AwaitingExport or
        DeviceState.Exporting or
        DeviceState.Exported or
        DeviceState.Extracting or
        DeviceState.ExtractingMessages or
        DeviceState.ExtractingContacts or
        DeviceState.ExtractingAttachments or
        DeviceState.ExtractingRecovery or
        DeviceState.ExtractingCleanup or
        DeviceState.Extracted;

    /// <summary>
    /// Uses the numeric order of DeviceState: every value below AwaitingExport counts as backup,
    /// including AwaitingPasscode and Finalizing.
    /// </summary>
    private static string OperationKindFor(DeviceState state) =>
        state < DeviceState.AwaitingExport ? "backup" : "extraction";
}
