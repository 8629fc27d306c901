namespace WeltaVio.App.Client.Shell;

/// <summary>
/// The result of a navigation-guard callback.
/// </summary>
public enum NavigationDecision
{
    /// <summary>Allow the navigation to proceed.</summary>
    Allow,

    /// <summary>Cancel the navigation.</summary>
    Cancel
}
