namespace WeltaVio.Core.Models;

/// <summary>
/// Device state comparison configuration for smart backup retry
/// </summary>
public class DeviceStateConfiguration
{
	/// <summary>
	/// Hard floor for the toast threshold.
	/// </summary>
	public static readonly TimeSpan MinUnreachableToastThreshold = TimeSpan.FromMinutes(1);

	/// <summary>
	/// Hard ceiling for the toast threshold.
	/// </summary>
	public static readonly TimeSpan MaxUnreachableToastThreshold = TimeSpan.FromHours(2);

	/// <summary>
	/// How long a device must be continuously unreachable before a toast is shown about it.
	/// Clamped to <see cref="MinUnreachableToastThreshold"/>..<see cref="MaxUnreachableToastThreshold"/>
	/// via <see cref="ClampUnreachableToastThreshold"/>; the stored value is not modified.
	/// </summary>
	public TimeSpan UnreachableToastThreshold { get; set; } = TimeSpan.FromMinutes(10);

	/// <summary>
	/// Clamps <see cref="UnreachableToastThreshold"/> to the allowed range.
	/// </summary>
	public TimeSpan ClampUnreachableToastThreshold()
	{
		// The floor is checked first; since the range has min below max, at most one bound can
		// apply.
		if (UnreachableToastThreshold < MinUnreachableToastThreshold)
			return MinUnreachableToastThreshold;
		// Example: a configured 5 hours returns 2 hours, and 30 seconds returns 1 minute; the
		// stored value is left as configured.
		if (UnreachableToastThreshold > MaxUnreachableToastThreshold)
			return MaxUnreachableToastThreshold;
		// Values already within 1 minute to 2 hours, including exactly either bound, are returned
		// unchanged.
		return UnreachableToastThreshold;
	}
}
