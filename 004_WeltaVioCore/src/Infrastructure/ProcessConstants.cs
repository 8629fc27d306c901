namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Process-level constants shared by the launchers; none is defined yet.
/// </summary>
public static class ProcessConstants
{
}
