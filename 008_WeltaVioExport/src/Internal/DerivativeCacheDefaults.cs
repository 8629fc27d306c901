namespace WeltaVio.Export.Internal;

/// <summary>
/// Shared empty cache default for all entry points that don't build their own
/// derivative cache. Parameter-defaults, API adapters, and CLI adapters all
/// reference this singleton instead of defining private readonlys.
/// </summary>
internal static class DerivativeCacheDefaults
{
    /// <summary>
    /// Capacity zero and a case-insensitive comparer, matching the comparer of the caches that
    /// BuildDerivativeCache builds.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, byte[]> Empty =
        new Dictionary<string, byte[]>(0, StringComparer.OrdinalIgnoreCase);
}
