using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Classifies free disk space into levels and tracks the current level.
/// </summary>
public interface IDiskSpaceLevelEvaluator
{
    /// <summary>
    /// Level from the last evaluation.
    /// </summary>
    DiskSpaceLevel CurrentLevel { get; }

    /// <summary>
    /// Pure classification of a byte count into a level, without touching the disk.
    /// </summary>
    DiskSpaceLevel Classify(long freeBytes);

    /// <summary>
    /// Free bytes under <paramref name="path"/>, or <c>null</c> when the volume can't be probed.
    /// </summary>
    long? TryProbeFreeBytes(string path);

    /// <summary>
    /// Probes the volume under path and updates CurrentLevel.
    /// </summary>
    Task EvaluateAsync(string path, CancellationToken cancellationToken = default);
}
