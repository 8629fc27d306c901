namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Outcome of validating a snapshot.
/// </summary>
public sealed record SnapshotValidationResult(bool IsValid, string? Reason)
{
    /// <summary>A passing result.</summary>
    public static SnapshotValidationResult Valid { get; } = new(true, null);

    /// <summary>A rejecting result carrying a reason.</summary>
    public static SnapshotValidationResult Invalid(string reason) => new(false, reason);
}
