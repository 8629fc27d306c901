namespace WeltaVio.Core.Models;

/// <summary>
/// Persisted across web UI sessions: theme, toggle states, image scale.
/// </summary>
public class WebSessionConfiguration
{
	/// <summary>
	/// All string preferences stay null until a session has saved one.
	/// </summary>
	public string? ThemePreference { get; set; }
	public string? ActiveSection { get; set; }
	public string? SelectedDeviceUdid { get; set; }
	public string? ImageScale { get; set; }
	public bool ShowDeletedMessages { get; set; }
	/// <summary>
	/// The three toggles default to shown; only ShowDeletedMessages defaults off.
	/// </summary>
	public bool ShowDateTimeToggle { get; set; } = true;
	public bool ShowTapbacksToggle { get; set; } = true;
	public bool ShowDeletedToggle { get; set; } = true;
	public bool ShowUnknownToggle { get; set; } = true;
}
