/*
 * Identifiers for the dialog cluster. The two debug entries carry a "settings-debug" prefix rather
 * than a dialog one.
 */
namespace WeltaVio.App.Client.Components.Dialogs;

internal static class DialogClusterCaptureSurface
{
    internal const string AttachmentPropertiesDialogTestId = "attachment-properties-dialog";
    internal const string DebugGateOverridesTestId = "settings-debug-gate-overrides";
    internal const string DebugFloatingWindowTestId = "settings-debug-floating-window";
}
