namespace WeltaVio.App.Shell.Placement;

/// <summary>
/// The Shell window geometry as persisted — a plain value with no WPF dependency, so the store
/// that serialises it can be tested apart from a live window.
/// </summary>
/// <param name="X">Left edge, in device-independent pixels.</param>
/// <param name="Y">Top edge, in device-independent pixels.</param>
/// <param name="Width">Window width, in device-independent pixels.</param>
/// <param name="Height">Window height, in device-independent pixels.</param>
/// <param name="Maximized">
/// Whether the window was maximized. The bounds are then the <b>restore</b> bounds — where the
/// window returns to when un-maximized — so a maximized window still keeps a sensible size if
/// it is later restored.
/// </param>
public sealed record ShellWindowBounds(double X, double Y, double Width, double Height, bool Maximized);
