namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Whether a storage surface is isolated or shared.
/// </summary>
public enum SurfaceKind
{
    /// <summary>
    /// Isolated is zero, so an unset kind is treated as isolated.
    /// </summary>
    Isolated = 0,
    Shared = 1,
    Database = Shared
}
