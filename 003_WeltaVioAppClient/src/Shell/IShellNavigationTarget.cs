namespace WeltaVio.App.Client.Shell;

/// <summary>
/// Internal contract for the shell component to receive navigation cancellation.
/// </summary>
internal interface IShellNavigationTarget
{
    /// <summary>Cancel the pending navigation to <paramref name="targetUri"/>.</summary>
    void CancelNavigation(string targetUri);
}
