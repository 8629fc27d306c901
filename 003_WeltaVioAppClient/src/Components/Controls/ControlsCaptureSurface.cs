/*
 * Identifiers for the design-system controls: the toggle button, the segmented control and the
 * styled dropdown.
 */
namespace WeltaVio.App.Client.Components.Controls;

internal static class ControlsCaptureSurface
{
    internal const string ToggleButtonTestId = "control-toggle-button";
    internal const string SegmentedControlTestId = "control-segmented";
    internal const string StyledDropdownTestId = "control-styled-dropdown";
}
