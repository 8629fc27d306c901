/*
 * Five states the title-bar chip can show, from synced to error.
 */
namespace WeltaVio.App.Shell.TitleBar;

public enum ShellChipStatus
{
    ConnectedSynced,
    Syncing,
    Idle,
    Disconnected,
    Error
}
