namespace WeltaVio.Core.Models;

/// <summary>
/// Free-space severity for the device's drive. Normal: comfortable. Warning: below the warning threshold but above critical. Critical: below the critical threshold, still allowed to proceed. Block: below the free-space floor — operation refused.
/// </summary>
public enum DiskSpaceLevel
{
    /// <summary>
    /// Only Block refuses an operation; Warning and Critical still let it go ahead.
    /// </summary>
    Normal,
    Warning,
    Critical,
    Block,
    Ok = Normal
}
