namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Process-level constants, imported statically by the updater launcher; it reads none yet.
/// </summary>
public static class ProcessConstants
{
}
