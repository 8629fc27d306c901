using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// One row of the redaction audit panel: a single redaction mark with its
/// message, quote snippet and display date.
/// </summary>
public sealed record RedactionMarkRow(
    string MarkId,
    string MessageId,
    string Snippet,
    string FormattedDate)
{
    /// <summary>
    /// Projects effective-redaction results into per-mark rows: one row per
    /// `RedactionSpanDto` on every message with a ranged selection, plus one
    /// row per `(MessageId, WholeMarkId)` for whole-message selections.
    /// Both lists are emitted in the order the resolved results enumerate
    /// the messages.
    ///
    /// Rows without a mark id are skipped: a row with no usable id has
    /// nothing the panel can remove. When a message's body is missing the
    /// row is still emitted, with an empty snippet.
    /// </summary>
    /// <param name="resolved">MessageId → effective redaction service response.</param>
    /// <param name="messages">Current per-message body fetch results.</param>
    /// <param name="resolvedAt">
    ///   Open-moment timestamp for the `FormattedDate` field; injectable so
    ///   the projection stays deterministic under test without a clock seam.
    /// </param>
    internal static (List<RedactionMarkRow> Selections, List<RedactionMarkRow> Messages) Project(
        IReadOnlyDictionary<string, EffectiveRedactionSetDto> resolved,
        IReadOnlyList<RedactionMessageBody> messages,
        DateTime resolvedAt)
    {
        var bodiesById = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var body in messages)
        {
            // A later body with the same id replaces an earlier one, so duplicate ids keep the
            // last text.
            bodiesById[body.MessageId] = body.BodyText;
        }

        // Every row gets the same date, the moment the panel resolved, not when each mark was
        // made.
        var formattedDate = RedactionPanelLabels.FormatDate(resolvedAt);
        var selections = new List<RedactionMarkRow>();
        var messageRows = new List<RedactionMarkRow>();

        foreach (var entry in resolved.Values)
        {
            // A missing body leaves body null, which Snippet turns into an empty snippet rather
            // than dropping the row.
            bodiesById.TryGetValue(entry.MessageId, out var body);

            foreach (var span in entry.Spans)
            {
                // Null or empty mark ids are skipped because the panel has nothing to pass to
                // removal.
                if (span.MarkId is not { Length: > 0 } markId)
                {
                    continue;
                }

                selections.Add(new RedactionMarkRow(
                    markId,
                    entry.MessageId,
                    RedactionPanelLabels.Snippet(body, span.Start, span.End),
                    formattedDate));
            }

            // Both checks are needed: a whole-message flag without an id, or an id without the
            // flag, yields no message row.
            if (entry.WholeMessageRedacted &&
                entry.WholeMarkId is { Length: > 0 } wholeMarkId)
            {
                messageRows.Add(new RedactionMarkRow(
                    wholeMarkId,
                    entry.MessageId,
                    RedactionPanelLabels.Snippet(body, null, null),
                    formattedDate));
            }
        }

        return (selections, messageRows);
    }
}

/// <summary>
/// Source state for the panel's two sections: per-range selections and
/// whole-message selections.
/// </summary>
internal sealed class RedactionMarkRowSource
{
    private readonly IRedactionClient _client;

    /// <summary>
    /// Wires the source over the shared <see cref="IRedactionClient"/>. The
    /// constructor does no I/O — `RefreshAsync` is the first call that
    /// touches the network.
    /// </summary>
    internal RedactionMarkRowSource(IRedactionClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>Per-range rows from the service-resolved effective redaction set.</summary>
    internal IReadOnlyList<RedactionMarkRow> Selections { get; private set; } = [];

    /// <summary>One row per whole-message selection.</summary>
    internal IReadOnlyList<RedactionMarkRow> Messages { get; private set; } = [];

    /// <summary>
    /// The last `RefreshAsync` fault, or `null` after a successful one. A
    /// failed refresh leaves the previous rows in place — the user keeps
    /// seeing the last known good list.
    /// </summary>
    internal string? Error { get; private set; }

    /// <summary>
    /// Re-resolves the effective redaction set for the current `viewId` and
    /// projects the service spans into rows. Empty inputs clear the sections
    /// without a service call. Service faults are surfaced through `Error`
    /// instead of an exception so the panel can leave its previous rows in
    /// place.
    /// </summary>
    internal async Task RefreshAsync(
        string? viewId,
        IReadOnlyList<RedactionMessageBody> bodies,
        CancellationToken ct = default)
    {
        // An empty view or no bodies clears both sections and Error is left untouched.
        if (string.IsNullOrEmpty(viewId) || bodies.Count == 0)
        {
            Selections = [];
            Messages = [];
            return;
        }

        try
        {
            var resolved = await _client.ResolveEffectiveRedactionsAsync(
                viewId,
                bodies.Select(b => b.MessageId).ToList(),
                ct);

            // Rows are built only after the call succeeds, so a fault leaves both sections as they
            // were.
            var (selections, messages) = RedactionMarkRow.Project(resolved, bodies, DateTime.UtcNow);

            Selections = selections;
            Messages = messages;
            Error = null;
        }
        catch (Exception ex)
        {
            // Only the message text is kept; the exception itself is dropped, and cancellation
            // lands here too.
            Error = ex.Message;
            // Keep the previous snapshot — partial list is more useful than empty.
        }
    }

    /// <summary>
    /// Removes the named mark and re-resolves the effective set. A removal
    /// fault takes precedence in `Error`; otherwise the refresh's fault, if
    /// any, is reported.
    /// </summary>
    internal async Task RemoveAsync(
        string markId,
        string? viewId,
        IReadOnlyList<RedactionMessageBody> bodies,
        CancellationToken ct = default)
    {
        try
        {
            await _client.RemoveMarkAsync(markId, ct);

            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }

        // The removal error is saved first because a successful refresh resets Error to null.
        var removalError = Error;
        await RefreshAsync(viewId, bodies, ct);
        // A refresh fault wins over a removal fault here, since ??= only fills Error when the
        // refresh left it null.
        Error ??= removalError;
    }
}

/// <summary>
/// The panel's label conventions: the per-rule count chip wording, the
/// toggle labels, the section-heading `Title ( n )` wording, the quote
/// snippet, and the date format.
/// </summary>
internal static class RedactionPanelLabels
{
    /// <summary>
    /// Example: a 55-char slice shows its first 40 chars followed by an ellipsis, 41 chars in
    /// total.
    /// </summary>
    private const int MaxSnippetLength = 40;

    /// <summary>
    /// Display label for one rule row's count chip:
    ///   `"word" · whole word · 1 message`
    ///   `"word" · whole word · case-insensitive · 12 messages`
    /// </summary>
    /// <param name="rule">Rule whose pattern / flags summarize the chip.</param>
    /// <param name="hitCount">matched-message count (clamped at 0 by caller).</param>
    internal static string RuleDisplayLabel(RedactionRuleDto rule, int hitCount)
    {
        var parts = new List<string> { $"\"{rule.Pattern}\"" };

        if (rule.WholeWord)
        {
            parts.Add("whole word");
        }

        if (rule.CaseInsensitive)
        {
            parts.Add("case-insensitive");
        }

        // Singular special-cased — "1 messages" reads awkwardly.
        parts.Add(hitCount == 1 ? "1 message" : $"{hitCount} messages");

        return string.Join(" · ", parts);
    }

    /// <summary>The panel's toggle convention: "On"/"Off".</summary>
    /// <param name="enabled">Toggle state.</param>
    internal static string ToggleLabel(bool enabled) => enabled ? "On" : "Off";

    /// <summary>Section heading in the `Title ( n )` wording.</summary>
    /// <param name="title">Section title.</param>
    /// <param name="count">Rows in the section.</param>
    internal static string SectionHeading(string title, int count) => $"{title} ( {count} )";

    /// <summary>
    /// Quote snippet for a row. Per-range rows show the matched substring
    /// sliced from the on-disk body (truncated to 40 chars + "…");
    /// whole-message rows show the first 40 chars of the body. Empty when the
    /// caller couldn't resolve the body.
    /// </summary>
    /// <param name="body">On-disk body text for the row's message.</param>
    /// <param name="spanStart">Ranged rows: span start offset; `null` for whole-message rows.</param>
    /// <param name="spanEnd">Ranged rows: span end offset; `null` for whole-message rows.</param>
    internal static string Snippet(string? body, int? spanStart, int? spanEnd)
    {
        if (string.IsNullOrEmpty(body))
        {
            return string.Empty;
        }

        var slice = body;
        // The range is used only when it is non-empty and starts inside the body; otherwise the
        // whole body is shown. Example: start 5, end 100 on a 20-char body gives body[5..20].
        if (spanStart is { } start && spanEnd is { } end &&
            start >= 0 && end > start && start < body.Length)
        {
            slice = body[start..Math.Min(end, body.Length)];
        }

        // Slicing by UTF-16 units can split a surrogate pair at the 40-char cut.
        return slice.Length > MaxSnippetLength
            ? string.Concat(slice.AsSpan(0, MaxSnippetLength), "…")
            : slice;
    }

    /// <summary>`MMM d, yyyy` in the user's local zone — "May 21, 2026".</summary>
    /// <param name="timestamp">UTC instant (the panel's `resolvedAt` open-moment is UTC).</param>
    internal static string FormatDate(DateTime timestamp) => timestamp.ToLocalTime()
        .ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Lifecycle wrapper for the adapter's mouseup-watch registration. Pure
/// subscription logic — this class only flips registration between the two
/// JS functions on demand.
/// </summary>
internal sealed class SelectionWatchSubscription : IAsyncDisposable
{
    /// <summary>Adapter JS that registers the mouseup watch.</summary>
    internal const string WatchJsFunction = "weltavioWatchRedactionSelection";

    /// <summary>Adapter JS that cancels the registration.</summary>
    internal const string StopJsFunction = "weltavioStopRedactionSelectionWatch";

    /// <summary>
    /// Backoff between register attempts when the adapter's mouseup-watch
    /// path is not yet usable. Short enough to register soon after a missed
    /// registration; long enough not to spin on a persistent JS-runtime
    /// failure.
    /// </summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(250);

    private readonly IJSRuntime _js;
    private readonly Func<bool> _shouldWatch;
    private readonly Func<Func<Task>, Task> _dispatch;
    private readonly Func<object> _callbackTarget;
    private readonly string _callbackMethod;

    private object? _handle;
    private bool _rendered;
    private bool _retryQueued;
    private bool _disposed;

    /// <summary>Wires the subscription over its owning component's JS runtime.</summary>
    /// <param name="js">The owning component's <see cref="IJSRuntime"/>.</param>
    /// <param name="shouldWatch">Desired-state predicate evaluated at sync time.</param>
    /// <param name="dispatch">Owner's dispatcher — routes retries through the owner's sync context.</param>
    /// <param name="callbackTarget">
    ///   Factory for the JS callback handle (`DotNetObjectReference.Create(...)`,
    ///   disposed with the subscription); invoked only while no handle is held.
    /// </param>
    /// <param name="callbackMethod">Name of the handle's selection-changed callback method.</param>
    internal SelectionWatchSubscription(
        IJSRuntime js,
        Func<bool> shouldWatch,
        Func<Func<Task>, Task> dispatch,
        Func<object> callbackTarget,
        string callbackMethod)
    {
        _js = js;
        _shouldWatch = shouldWatch;
        _dispatch = dispatch;
        _callbackTarget = callbackTarget;
        _callbackMethod = callbackMethod;
    }

    /// <summary>True when the current registration IS registered.</summary>
    internal bool IsWatching { get; private set; }

    /// <summary>
    /// Record the owner's first-render gate. Nothing registers before the
    /// first render. The owner calls this from its `OnAfterRenderAsync`
    /// BEFORE invoking the first <see cref="SyncAsync"/>.
    /// </summary>
    internal void MarkRendered() => _rendered = true;

    /// <summary>
    /// Drive registration toward the desired state.
    ///
    /// Idempotent:
    /// - No change between current and desired → returns immediately, no JS.
    /// - Desired becomes <c>true</c> while not watching → invokes the watch
    ///   function once via <c>JSInterop.InvokeVoidAsync</c>.
    /// - Desired becomes <c>false</c> while watching → invokes the stop
    ///   function once.
    ///
    /// On a <see cref="JSException"/> from <c>InvokeVoidAsync</c> the flag is
    /// LEFT at its pre-attempt value and the attempt RE-QUEUED, so
    /// `IsWatching` never disagrees with what the runner last saw.
    /// </summary>
    /// <remarks>
    /// Faults other than <see cref="JSException"/> are not retried and
    /// propagate to the caller. Nothing runs before the owner has rendered
    /// or after the subscription is disposed.
    /// </remarks>
    internal async Task SyncAsync()
    {
        // The predicate is read before the guards, so it runs on every call even when nothing will
        // change.
        var desired = _shouldWatch();
        if (_disposed || !_rendered || desired == IsWatching)
        {
            return;
        }

        try
        {
            if (desired)
            {
                // The callback handle is created once and reused on every later watch registration
                // until dispose.
                _handle ??= _callbackTarget();
                await _js.InvokeVoidAsync(WatchJsFunction, _handle, _callbackMethod);
            }
            else
            {
                await _js.InvokeVoidAsync(StopJsFunction);
            }

            // The state flips only after the JS call returns, so a throw leaves IsWatching at its
            // old value.
            IsWatching = desired;
        }
        catch (JSException)
        {
            QueueRetry();
        }
    }

    private void QueueRetry()
    {
        // At most one retry is pending at a time; repeated failures fold into it.
        if (_retryQueued || _disposed)
        {
            return;
        }

        _retryQueued = true;
        // The delay runs off the owner's context, then hops back through the dispatcher so
        // SyncAsync runs where the component's state is touched.
        _ = Task.Delay(RetryDelay).ContinueWith(_ => _dispatch(async () =>
        {
            // Cleared before syncing so a failure during this retry can queue the next one.
            _retryQueued = false;
            if (!_disposed)
            {
                await SyncAsync();
            }
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Stops the adapter watch if currently registered, then disposes the
    /// JS callback handle.
    /// </summary>
    /// <remarks>
    /// JS-side failures are swallowed. The owning component is being torn
    /// down; a dispose-time JSInterop exception adds no useful signal to a
    /// close that is already in flight.
    /// </remarks>
    public async ValueTask DisposeAsync()
    {
        // Set first so a retry firing during teardown sees it and does nothing.
        _disposed = true;

        if (IsWatching)
        {
            try
            {
                await _js.InvokeVoidAsync(StopJsFunction);
            }
            catch (Exception)
            {
            }

            // Cleared even when the stop call failed, so the flag always reads false after
            // dispose.
            IsWatching = false;
        }

        (_handle as IDisposable)?.Dispose();
        // Cleared after disposing so any later use cannot reach a disposed handle.
        _handle = null;
    }
}
