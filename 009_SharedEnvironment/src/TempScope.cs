namespace Shared.Environment;

/// <summary>The two permitted temporary directory trees.</summary>
public enum TempScope
{
    /// <summary>Workspace-scoped data under the workspace's root beneath <c>WeltaVio</c>.</summary>
    Workspace,

    /// <summary>Machine-scoped data directly under <c>WeltaVio</c>.</summary>
    Machine,
    Service = Machine
}
