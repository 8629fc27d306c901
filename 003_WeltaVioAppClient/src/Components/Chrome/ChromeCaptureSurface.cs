/*
 * Collects the identifiers for the surrounding chrome: the sync status bar, the viewport date
 * pill, thread navigation, the find strip and the collapsed-run spacer.
 */
namespace WeltaVio.App.Client.Components.Chrome;

internal static class ChromeCaptureSurface
{
    internal const string SyncStatusBarTestId = "sync-status-bar";
    internal const string SyncStatusSpinnerTestId = "sync-status-spinner";
    internal const string SyncStatusTextTestId = "sync-status-text";

    internal const string ViewportDatePillTestId = "viewport-date-pill";

    internal const string EmptyStateTestId = "browse-empty-state";
    internal const string ChatInfoBarTestId = "chat-info-bar";
    internal const string GoToLatestTestId = "chat-go-to-latest";
    internal const string GoToEarliestTestId = "chat-go-to-earliest";

    /// <summary>
    /// The FindNavStrip wrapper carries the strip value, and each of its Prev, Next and Done
    /// buttons carries its own.
    /// </summary>
    internal const string FindNavStripTestId = "find-nav-strip";
    internal const string FindNavPrevTestId = "find-nav-prev";
    internal const string FindNavNextTestId = "find-nav-next";
    internal const string FindNavDoneTestId = "find-nav-done";

    /// <summary>
    /// CollapsedRunSpacer's wrapper carries this exact value, so the two must change together.
    /// </summary>
    internal const string CollapsedRunSpacerTestId = "collapsed-run-spacer";
}
