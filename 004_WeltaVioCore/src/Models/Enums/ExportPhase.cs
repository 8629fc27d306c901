/*
 * Five phases, Rendering = 0 to Complete = 4; the trailing names are aliases, so Executing equals
 * ComputingHash.
 */
#nullable enable

namespace WeltaVio.Core.Models.Enums;

public enum ExportPhase
{
    Rendering,
    ComputingHash,
    WritingManifest,
    PackagingArchive,
    Complete,
    DataLoad = Rendering, Hashing = ComputingHash, Executing = ComputingHash,
    Manifest = WritingManifest, Finalizing = WritingManifest,
    Packaging = PackagingArchive, Clone = PackagingArchive
}
