namespace WeltaVio.App.Shell;

/// <summary>
/// A navigation that a handler may veto by setting Cancel for the given Uri.
/// </summary>
interface INavigationCancellation
{
    string Uri { get; }
    bool Cancel { get; set; }
}
