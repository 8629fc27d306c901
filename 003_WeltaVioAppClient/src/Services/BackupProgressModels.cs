using System.Globalization;
using WeltaVio.Core;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.IPC.Events;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Client-side progress projection for one device. Deliberately the client's own lightweight
/// record: the backup engine library must never reach WebAssembly, so the fields
/// mirror what a backup cycle reports without transporting the engine types. Populated from
/// the <see cref="BackupProgressEvent"/> (and <see cref="ExtractionProgressEvent"/>) SignalR
/// notifications the server forwards.
/// </summary>
/// <param name="DeviceUdid">UDID of the device this progress belongs to.</param>
/// <param name="State">Current backup lifecycle state.</param>
/// <param name="StepIndex">1-based ordinal of <paramref name="State"/> within the pipeline.</param>
/// <param name="TotalSteps">Total states in the pipeline.</param>
/// <param name="StepLabel">Human-readable label for the current state.</param>
/// <param name="PercentComplete">Overall cycle progress, 0–100.</param>
/// <param name="EstimatedTimeRemaining">Smoothed ETR; <c>null</c> until there is a trend to project.</param>
/// <param name="ItemsProcessed">Interior-loop done-count; <c>0</c> when not measured.</param>
/// <param name="TotalItems">Interior-loop total; <c>0</c> when not measured.</param>
/// <param name="OperationType">Operation within the current state, e.g. "message extraction".</param>
/// <param name="CompletedStateCount">Distinct states finished this cycle (pill completions).</param>
/// <param name="CurrentItem">Per-item detail while reading, e.g. "Async conversation 123"; <c>null</c> when not reported.</param>
public sealed record DeviceProgressView(
    string DeviceUdid,
    DeviceState State,
    int StepIndex,
    int TotalSteps,
    string StepLabel,
    double PercentComplete,
    TimeSpan? EstimatedTimeRemaining,
    long ItemsProcessed = 0,
    long TotalItems = 0,
    string? OperationType = null,
    int CompletedStateCount = 0,
    string? CurrentItem = null,
    long TransferredBytes = 0)
{
    /// <summary>
    /// This is the threshold for IsDevicePercentUntrustworthy. A value of 99 or more during
    /// ExtractingMessages is treated as no percentage at all.
    /// </summary>
    private const double DeviceSaturationPercent = 99d;

    private const string ShortTimePattern = "h:mm tt";

    /// <summary>
    /// This is the minimum remaining time that CompletionClockText projects.
    /// </summary>
    private static readonly TimeSpan EtrFloor = TimeSpan.FromSeconds(5);

    /// <summary>
    /// True when the cycle measured an interior item count worth surfacing beside the bar.
    /// A loop state reporting one item at a time ("1 / 1") says nothing; the
    /// client renders the sub-label only when more than one item was seen.
    /// </summary>
    public bool HasItemCounts => TotalItems > 1;

    /// <summary>
    /// True when the device is mid-read and has produced a real running byte count:
    /// a fresh device with no messages yet reports <c>0</c>, which is not worth a
    /// "0 B transferred" line, and a completed cycle has no live copy either.
    /// </summary>
    public bool HasTransferredBytes =>
        TransferredBytes > 0 && State == DeviceState.ExtractingMessages;

    /// <summary>
    /// The running SMS+MMS payload copy as the same humanized byte string the device detail's
    /// Last Backup size uses.
    /// </summary>
    public string TransferredBytesLabel => $"{ByteSizeFormatter.Format(TransferredBytes)} transferred";

    /// <summary>
    /// Reconciles this accumulated view against the device's live, server-authoritative state
    /// (defense in depth). Progress and state-change events arrive over SignalR in
    /// order but are not error-free — across a reconnect boundary, or under load, a stale
    /// <see cref="DeviceState.ExtractingMessages"/> event can land after the engine has already
    /// moved on. A stale read stuck on the tray chip forever is worse than a slightly-delayed
    /// one, so an event-merged view is healed against <paramref name="liveState"/> (the last
    /// state pushed for this udid) at read time.
    /// </summary>
    /// <remarks>
    /// Only the extraction tail is healed, and only when the live state lies further along
    /// the pipeline than the view. Comparing blindly against any live state that differs
    /// would also wipe a <em>genuinely live</em> view whose last state-change event happened
    /// to be dropped.
    /// </remarks>
    /// <param name="liveState">
    /// The device's current <see cref="DeviceState"/> from the latest device snapshot.
    /// </param>
    /// <returns>
    /// This instance unchanged when there is nothing to heal; otherwise a copy projected at
    /// <paramref name="liveState"/> with the step position, label and completed-state count
    /// corrected.
    /// </returns>
    internal DeviceProgressView ReconciledWith(DeviceState liveState)
    {
        // Healing is one-way. Only a view parked at ExtractingMessages is moved, and only to a
        // live state later in the sequence, so a live state at or before the read never rewrites
        // the view.
        if (!IsStaleBackupTail(State, liveState))
        {
            return this;
        }

        // The with-copy keeps percent, ETR, counts, current item and bytes from the stale event.
        // Only the position, label and completed count are re-derived from the live state.
        return this with
        {
            State = liveState,
            StepLabel = BackupStateSequence.LabelFor(liveState),
            StepIndex = BackupStateSequence.IndexFor(liveState),
            CompletedStateCount = BackupStateSequence.CompletedCountFor(liveState)
        };
    }

    /// <summary>
    /// The stale-tail indictment: this view is parked mid-read while the device's live state
    /// is elsewhere — only meaningful <em>past</em> the read. Before the read
    /// there is no running byte copy to keep, so a later state-change event is authoritative
    /// and healing there would destroy a live view rather than correct a stale one.
    /// </summary>
    private static bool IsStaleBackupTail(DeviceState viewState, DeviceState liveState) =>
        viewState == DeviceState.ExtractingMessages &&
        BackupStateSequence.IndexFor(liveState) > BackupStateSequence.IndexFor(viewState);

    /// <summary>
    /// The product wording for the current moment. Handoff and save states describe backup
    /// completion; extraction states describe the read; everything else keeps its
    /// step label — a failure/cancel keeps its typed status copy.
    /// </summary>
    public string StageLabel =>
        IsBackupHandoff switch
        {
            true => "Backup complete — preparing your messages",
            _ when State == DeviceState.Saving => "Backup is finishing up",
            _ when ExtractionLabels.IsExtractionState(State)
                && State != DeviceState.DeltaMatchingCompleted => ExtractionLabels.ReadingLabelFor(State),
            _ => StepLabel
        };

    /// <summary>
    /// True while the backup engine is still bringing the data over:
    /// scanning/enumerating the device. These drive the pre-read facts ("from your
    /// last backup"), distinct from <see cref="IsIndeterminate"/>, which also covers Save — a
    /// different operation that carries no transfer data.
    /// </summary>
    public bool IsPreparing => State is DeviceState.Scanning or DeviceState.Enumerated;

    /// <summary>
    /// True while the engine has produced data worth keeping but is still alive: the message
    /// read done, parsing deltas next. These states carry no count and no
    /// completion; the view renders them indeterminate with an explicit "you can unplug your
    /// device" facts row — not-safe-yet and safe-to-unplug must not look the same
    /// from across the room.
    /// </summary>
    public bool IsBackupHandoff => State is DeviceState.MessagesExtracted or DeviceState.ComputingDeltas;

    /// <summary>
    /// True while the current moment has no trustworthy device-wide percentage:
    /// every state in the preparing set, the backup handoff states
    /// (no count — the unplug message matters, not a number), Save (its relative percentage
    /// is self-declared meaningless), or an extraction stage whose reported percentage is
    /// pinned at the device-wide ceiling (≥ 99%). The client renders the step label and a
    /// ticking clock, never a number.
    /// </summary>
    public bool IsIndeterminate =>
        IsPreparing || IsBackupHandoff || State == DeviceState.Saving || IsDevicePercentUntrustworthy;

    /// <summary>
    /// True when the extraction stage reports a device-wide percentage that is pinned at the
    /// 99% ceiling (≥ 99%). The view treats such values as indeterminate rather than
    /// projecting them onto a bar the user could not trust.
    /// </summary>
    internal bool IsDevicePercentUntrustworthy =>
        State == DeviceState.ExtractingMessages && PercentComplete >= DeviceSaturationPercent;

    /// <summary>
    /// Render detail under the stage label. The preparing states carry "from your last
    /// backup"; handoff states carry the affirmative safe-to-unplug
    /// fact. Every other state carries nothing here — its secondary line is the
    /// <see cref="ItemSubLabel"/>.
    /// </summary>
    public string BodyDetail
    {
        get
        {
            // The handoff is checked before the preparing states. Because the two sets of states
            // do not overlap, the order only decides which line wins first.
            if (IsBackupHandoff)
            {
                // The person's contract during the handoff is "wait", and the
                // honest end of that wait comes as its own event.
                return "You can unplug your device now.";
            }

            // All other states return an empty string, not null. The caller gets text either way.
            return IsPreparing
                ? "from your last backup"
                : string.Empty;
        }
    }

    /// <summary>
    /// Showcase secondary label: the current operation plus the item count beside
    /// the bar, with the thousands separated — the person watching reads "354,280 / 450,015",
    /// not an unformatted count. Without a measured count only the operation is shown;
    /// <c>null</c> when no operation is known.
    /// </summary>
    public string? ItemSubLabel
    {
        get
        {
            var operation = SubStageLabel;
            if (operation is null)
            {
                return null;
            }

            // Counts are shown only when TotalItems is above 1. A total of exactly 1 shows the
            // operation alone.
            if (HasItemCounts)
            {
                // N0 with the invariant culture always groups with commas, for example 450015
                // becomes "450,015", whatever the viewer's locale.
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                return $"{operation} — {ItemsProcessed.ToString("N0", invariant)} / {TotalItems.ToString("N0", invariant)}";
            }

            return operation;
        }
    }

    /// <summary>
    /// The current sub-stage's item detail: the per-item line while reading —
    /// the conversation being parsed — falling back to the reported operation, then to
    /// the state's own operation label, once an item total was measured. <c>null</c> when
    /// neither an item nor a total is known.
    /// </summary>
    private string? SubStageLabel
    {
        get
        {
            // A reported per-item line wins even when no total was measured. Only the operation
            // fallbacks need TotalItems above zero.
            if (!string.IsNullOrWhiteSpace(CurrentItem))
            {
                return CurrentItem;
            }

            // When no total was measured, there is no sub-label at all, even if OperationType was
            // reported.
            if (TotalItems <= 0)
            {
                return null;
            }

            // A blank operation falls back to the state's own operation label.
            return string.IsNullOrWhiteSpace(OperationType)
                ? ExtractionLabels.OperationLabelFor(State)
                : OperationType;
        }
    }

    /// <summary>
    /// Projects a backup-cycle progress event into the client record. The parse is defensive:
    /// an unrecognized phase collapses to the default state so a new server
    /// revision's output still renders. Backup events carry no interior item counts.
    /// </summary>
    internal static DeviceProgressView From(string deviceUdid, BackupProgressEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // An unknown phase parses to default(DeviceState). The label fallback below then uses the
        // default state's label, not the server's unknown one.
        var state = ParseState(e.Phase);
        return new DeviceProgressView(
            deviceUdid,
            state,
            e.CurrentStateIndex,
            e.TotalStateCount > 0 ? e.TotalStateCount : BackupStateSequence.TotalStateCount,
            string.IsNullOrWhiteSpace(e.CurrentStateLabel) ? BackupStateSequence.LabelFor(state) : e.CurrentStateLabel!,
            e.PercentComplete,
            ToEtr(e.EstimatedTimeRemainingSeconds),
            ItemsProcessed: 0,
            TotalItems: 0,
            OperationType: e.CurrentOperation,
            CompletedStateCount: e.CompletedStateCount,
            CurrentItem: null,
            TransferredBytes: e.TransferredBytes ?? 0);
    }

    /// <summary>
    /// Projects an extraction-cycle progress event into the client record. The parse is
    /// defensive: an unrecognized state collapses to the default state so a new
    /// server revision's output still renders.
    /// </summary>
    internal static DeviceProgressView From(string deviceUdid, ExtractionProgressEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // This uses the same strict parse and the same fallbacks as the backup overload.
        // TransferredBytes is left at its default of 0 here.
        var state = ParseState(e.State);
        return new DeviceProgressView(
            deviceUdid,
            state,
            e.CurrentStateIndex,
            e.TotalStateCount > 0 ? e.TotalStateCount : BackupStateSequence.TotalStateCount,
            string.IsNullOrWhiteSpace(e.CurrentStateLabel) ? BackupStateSequence.LabelFor(state) : e.CurrentStateLabel!,
            e.PercentComplete,
            ToEtr(e.EstimatedTimeRemainingSeconds),
            e.ItemsProcessed,
            e.TotalItems,
            e.OperationType,
            e.CompletedStateCount,
            e.CurrentItem);
    }

    /// <summary>
    /// The completion clock: "Done ~{time}" computed from this view's own
    /// <see cref="EstimatedTimeRemaining"/> at render-time, or <c>null</c> when there is no
    /// ETR to project. Reads "Done ~4:35 PM" for today; "Done ~Fri 4:35 PM" for any other
    /// day — the weekday prefix pre-empts the person's own arithmetic about whether the read
    /// spans midnight. The interim floor applies here too — between events the
    /// shown clock advances with the viewer's own minute ticker, and the floor keeps each
    /// re-projection from sliding backwards toward a tail that has lost its data.
    /// </summary>
    /// <param name="nowLocal">The current time on the viewer's clock.</param>
    public string? CompletionClockText(DateTime nowLocal)
    {
        if (EstimatedTimeRemaining is not { } remaining)
        {
            return null;
        }

        // A small or zero remaining time is lifted to five seconds. For example, 2 s at 4:35:00 PM
        // still projects 4:35:05 PM, so the clock never shows the current minute as already past.
        if (remaining < EtrFloor)
        {
            remaining = EtrFloor;
        }

        var completion = nowLocal + remaining;
        var invariant = CultureInfo.InvariantCulture;
        // The invariant culture pins "h:mm tt" to AM/PM and the "ddd" below to English weekday
        // names, whatever the browser's culture is.
        var time = completion.ToString(ShortTimePattern, invariant);
        // The dates are compared on the viewer's local day. An ETR that crosses midnight, such as
        // 11:50 PM plus 20 minutes, prints "Done ~Sat 12:10 AM" rather than an earlier-looking
        // time with no day.
        return completion.Date == nowLocal.Date
            ? $"Done ~{time}"
            : $"Done ~{completion.ToString("ddd", invariant)} {time}";
    }

    /// <summary>
    /// A null or negative seconds value gives no ETR, so the clock hides. Zero is kept and then
    /// raised to the floor when it is rendered.
    /// </summary>
    private static TimeSpan? ToEtr(double? seconds) =>
        seconds is { } s && s >= 0 ? TimeSpan.FromSeconds(s) : null;

    // Render parse: uses the strict wire-name parse, collapsing unrecognized values to the
    // default state.
    private static DeviceState ParseState(string phase) =>
        DeviceStateChange.TryParseState(phase, out var state) ? state : default;
}

/// <summary>
/// Client-side readiness projection for one needs-attention device stamped from a
/// state-change event: which readiness the engine determined and when the hold
/// began (the two-hour escalation reads this home). Shaped like
/// <see cref="DeviceProgressView"/>: the facts a state-change event transports, none of the
/// engine.
/// </summary>
public sealed record DeviceReadinessView(
    string DeviceUdid,
    BackupReadiness Readiness,
    DateTime SinceUtc)
{
    /// <summary>
    /// The humanized readiness for the device card's byline — the same
    /// phrasing the tray's device chip uses, centralized in the core's
    /// <see cref="ExtractionLabels.ReadinessLabelFor"/> (one catalog for hold
    /// wording, the callers differ only in preamble and interpolated elapsed time).
    /// </summary>
    public string Label => ExtractionLabels.ReadinessLabelFor(Readiness);

    /// <summary>
    /// The card byline — "Held — iTunes is syncing over Wi-Fi (for 5m)" — via the core's
    /// <see cref="ExtractionLabels.FormatHeldFor"/>.
    /// </summary>
    public string HeldForText(DateTime nowUtc) => ExtractionLabels.FormatHeldFor(SinceUtc, nowUtc);

    /// <summary>
    /// Projects a state-change event's readiness snapshot into the client record. Returns
    /// <c>null</c> when no readiness snapshot accompanied the event or the udid is empty —
    /// callers preserve the prior picture on anything they couldn't prove.
    /// </summary>
    internal static DeviceReadinessView? From(DeviceStateChangedEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // An empty udid is an event that never named a device — projecting it would land
        // the verdict in no card.
        BackupReadinessVerdict? verdict = e.Snapshot?.Readiness;
        // Both a missing snapshot and a missing verdict give null, as does an empty udid, so the
        // caller's earlier readiness stays in place.
        return verdict is null || string.IsNullOrEmpty(e.Udid)
            ? null
            : new DeviceReadinessView(e.Udid, verdict.Readiness, verdict.SinceUtc);
    }
}

/// <summary>
/// Client-side device-state transition projection for one device: the new
/// authoritative mode plus, for pause stamps, the moment that mode began. A missed event
/// re-derives from the next snapshot exactly like <see cref="DeviceReadinessView"/>.
/// </summary>
public sealed record DeviceStateChange(
    string DeviceUdid,
    DeviceState NewState,
    DateTime? StateEntryTime)
{
    /// <summary>
    /// Projects a <see cref="StateChangeEvent"/> into the client record. Returns <c>null</c>
    /// when the udid is empty (an event that never named a device — the same guard
    /// <see cref="DeviceReadinessView.From"/> applies) or the state doesn't parse.
    /// </summary>
    internal static DeviceStateChange? From(string deviceUdid, StateChangeEvent e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // The udid check comes first, so the state text is never parsed for an unnamed device.
        // Here an unparseable state drops the event, unlike the progress parse, which falls back
        // to the default state.
        return string.IsNullOrEmpty(deviceUdid) || !TryParseState(e.NewState, out var state)
            ? null
            : new DeviceStateChange(deviceUdid, state, e.StateEntryTime);
    }

    /// <summary>
    /// Strict wire-name projection for lifecycle events: numeric strings, whitespace and
    /// separator-fused values are treated as drift, not as enum spelling variants.
    /// </summary>
    internal static bool TryParseState(string? value, out DeviceState state)
    {
        // The out value is reset before each early return, so a false result always leaves state
        // at the enum default rather than a partial parse.
        state = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Enum.TryParse would read "3" as a numeric value and "A, B" or "A+B"-style text as a
        // flags combination. Refusing any digit, whitespace or separator first makes only a plain
        // member name succeed.
        foreach (var character in value)
        {
            var isAsciiDigit = character is >= '0' and <= '9';
            var isLifecycleSeparator = character is '+' or ',' or '-';
            if (isAsciiDigit || char.IsWhiteSpace(character) || isLifecycleSeparator)
            {
                return false;
            }
        }

        // Enum.TryParse alone accepts any name-shaped text that matches a member
        // case-insensitively, and IsDefined then rejects values that parsed but name no member.
        // The loop above has already refused digits, so a bare number never reaches here to be
        // taken as an underlying value.
        return Enum.TryParse(value, ignoreCase: true, out state)
               && Enum.IsDefined(state);
    }
}
