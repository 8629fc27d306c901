namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Presentation surface the startup verifier drives. Waiting/failure/content map
/// onto the waiting surface and content states; ShowFatal only covers pre-owner
/// failures that cannot display the hosted UI.
/// </summary>
internal interface IShellStartupSurface
{
    // Owner waiting surface.
    void ShowWaiting();

    // Owner raises the shell-failure window.
    void ShowFailure(string message);

    // Pre-owner failure only: separate minimal fatal window.
    void ShowFatal(string message);

    // Owner shows the hosted content.
    void ShowContent();

    // Owner navigates to the application origin.
    void Navigate(string appOrigin);
}
