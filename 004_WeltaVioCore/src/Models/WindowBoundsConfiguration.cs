namespace WeltaVio.Core.Models;

/// <summary>
/// GUI window geometry and state.
/// </summary>
public class WindowBoundsConfiguration
{
	/// <summary>
	/// Null means no saved geometry for that value, as distinct from a stored zero.
	/// </summary>
	public double? X { get; set; }
	public double? Y { get; set; }
	public double? Width { get; set; }
	public double? Height { get; set; }
	public bool? Maximized { get; set; }
}
