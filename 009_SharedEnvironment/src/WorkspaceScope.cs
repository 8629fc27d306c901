namespace Shared.Environment;

using System;

/// <summary>One name per independent axis a workspace can be given.</summary>
/// <remarks>
/// The axes are deliberately not derived from one another, so <c>WORKSPACE_STORAGE</c>,
/// <c>WORKSPACE_PORT</c> and <c>WORKSPACE_DATABASE</c> each stay usable on their own.
/// </remarks>
/// <param name="Storage">Which on-disk footprint this workspace uses.</param>
/// <param name="Database">Which database this workspace reads and writes.</param>
/// <param name="Port">Where this workspace's listening address is allocated.</param>
public readonly record struct WorkspaceScope(string Storage, string Database, string Port)
{
    /// <summary>Every axis set to one name.</summary>
    public static WorkspaceScope Uniform(string workspace) => new(workspace, workspace, workspace);

    /// <summary>Returns the name carried by one named axis.</summary>
    public string For(ScopeAxis axis) => axis switch
    {
        ScopeAxis.Storage => Storage,
        ScopeAxis.Database => Database,
        ScopeAxis.Port => Port,
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    /// <summary>True when an axis resolves to the default workspace.</summary>
    public bool IsMachineScoped(ScopeAxis axis) => For(axis) == EnvironmentalTruth.NoWorkspace;
}
