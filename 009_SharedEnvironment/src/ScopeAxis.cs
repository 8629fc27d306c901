namespace Shared.Environment;

/// <summary>One independent axis a workspace scope names.</summary>
public enum ScopeAxis
{
    /// <summary>The on-disk footprint.</summary>
    Storage,

    /// <summary>Which database a workspace reads and writes.</summary>
    Database,

    /// <summary>Where a workspace's listening address is allocated.</summary>
    Port,
}
