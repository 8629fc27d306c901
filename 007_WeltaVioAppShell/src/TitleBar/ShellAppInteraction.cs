/*
 * String identifiers in two fixed sets: command names all start with "shell." and event names all
 * start with "app.". Each is a const, so code that uses them compiles in the literal value.
 */
namespace WeltaVio.App.Shell.TitleBar;

/// <summary>
/// Strict v1 command/event identifiers — no wildcard, no extensibility namespace.
/// </summary>
public static class ShellAppCommands
{
    public const string SelectDevice = "shell.device.select";
    public const string ForceSync = "shell.device.forceSync";
    public const string ManageDevice = "shell.device.manage";
    public const string InstallLaunchFailed = "shell.update.installFailed";
    public const string RestartRegistered = "shell.update.restartRegistered";
    public const string NavigateToSection = "shell.nav.section";
}

/// <summary>
/// Event names are grouped by area: device, lifecycle, update, debug and support.
/// </summary>
public static class ShellAppEvents
{
    public const string DeviceSelected = "app.device.selected";
    public const string Ready = "app.ready";
    public const string Exit = "app.exit";
    public const string LaunchInstall = "app.update.launchInstall";
    public const string RegisterRestart = "app.update.registerRestart";
    public const string StopService = "app.debug.stopService";
    public const string RevealSupportBundle = "app.support.reveal";
    public const string EmailSupport = "app.support.email";
}
