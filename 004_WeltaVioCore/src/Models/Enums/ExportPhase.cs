#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ExportPhase
{
    /// <summary>
    /// Export steps in the order they run, used for progress reporting.
    /// </summary>
    Rendering,
    ComputingHash,
    WritingManifest,
    PackagingArchive
}
