namespace WeltaVio.App.Client.Services;

/// <summary>
/// The user-visible "live device updates are down" notice a device-facing surface keeps
/// so the notice renders. Shown while the live-update channel is known dead, so the
/// operator is never left with stale status and no indication the surface had gone
/// blind to it. Surfaced rather than logged; re-entry replaces it rather than
/// leaving it frozen.
/// </summary>
internal sealed class LiveUpdateNotice
{
    /// <summary>Fixed notice prefix rendered for operators.</summary>
    internal const string Headline = "Not receiving live device updates — status shown here may be delayed.";

    /// <summary>Notice detail when the hub connection could not be established.</summary>
    internal const string ConnectionDownDetail = "The event connection could not be established.";

    /// <summary>Notice detail when connected but the updates could not be registered.</summary>
    internal const string SubscriptionsFailedDetail = "Connected, but the updates could not be registered.";

    /// <summary>Suffix marking that a retry was attempted last and failed.</summary>
    internal const string RetryFailedSuffix = "Retry failed.";

    /// <summary>True while the notice should render.</summary>
    internal bool IsVisible { get; private set; }

    /// <summary>Why the most recent (re)connect attempt failed; None while healthy.</summary>
    internal LiveUpdateFailureKind FailureKind { get; private set; }

    /// <summary>True once a retry was performed and failed, so the notice says so.</summary>
    internal bool LastRetryFailed { get; private set; }

    /// <summary>The complete notice text for the current state.</summary>
    internal string Text
    {
        get
        {
            // Any kind other than SubscribeFailed, including None, shows the connection-down
            // detail.
            var detail = FailureKind == LiveUpdateFailureKind.SubscribeFailed
                ? SubscriptionsFailedDetail
                : ConnectionDownDetail;
            // Parts are joined by single spaces: headline, detail, then "Retry failed." only after
            // a failed retry.
            return LastRetryFailed
                ? $"{Headline} {detail} {RetryFailedSuffix}"
                : $"{Headline} {detail}";
        }
    }

    /// <summary>Records the live channel's newly known state; a healthy outcome clears the notice.</summary>
    internal void Record(LiveUpdateOutcome outcome, bool wasRetry)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Success resets all three fields through Clear, so a later failure never inherits an old
        // retry flag.
        if (outcome.Succeeded)
        {
            Clear();
            return;
        }

        IsVisible = true;
        FailureKind = outcome.FailureKind;
        // This is overwritten on every failure, so a first-attempt failure after a failed retry
        // drops the suffix.
        LastRetryFailed = wasRetry;
    }

    /// <summary>Clears the notice — the live channel is known healthy, or no longer watched.</summary>
    internal void Clear()
    {
        IsVisible = false;
        FailureKind = LiveUpdateFailureKind.None;
        LastRetryFailed = false;
    }
}
