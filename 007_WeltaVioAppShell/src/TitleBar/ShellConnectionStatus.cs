/*
 * Three connection states, ordered from disconnected to connected.
 */
namespace WeltaVio.App.Shell.TitleBar;

public enum ShellConnectionStatus
{
    Disconnected,
    Connecting,
    Connected
}
